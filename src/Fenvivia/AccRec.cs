/*
 * Holds one process-wide record per broker, account and sub-account key, created on the first
 * fetch and updated on each later fetch. Each record also keeps its own list of today's broker
 * orders. The static registry and each order list are locked separately, so they can be reached
 * from several threads. Also defines plain symbol and market holders and a reader for account
 * group names in the registry.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Fenvivia
{
    /// <summary>
    /// 下單帳號, AccKey = 券商代號-帳號-子帳號; 同一帳號只有一筆 (FetchAccRec)
    /// </summary>
    public class AccRec
    {
        /// <summary>
        /// Keyed by AccKey and guarded by locking on the list itself.
        /// </summary>
        static readonly SortedList<string, AccRec> AccRecs_ = new SortedList<string, AccRec>();

        readonly List<BrokerOrder> BrokerOrders_ = new List<BrokerOrder>();

        public string AccKey { get; private set; }
        public string BrokerNo { get; private set; }
        public string AccNo { get; private set; }
        public string SubAccNo { get; private set; }
        public string AccName { get; private set; }
        public AccMarket AccMarket { get; private set; }
        public BrokerConnection BrokerConnection { get; set; }
        public BrokerOrderCreaters OrderCreaters { get; set; }

        AccRec(string brokerNo, string accNo, string subAccNo)
        {
            BrokerNo = brokerNo;
            AccNo = accNo;
            SubAccNo = subAccNo;
            // For example, MakeAccKey("B", "A1", "S") gives "B-A1-S"; an empty sub account leaves
            // a trailing dash.
            AccKey = MakeAccKey(brokerNo, accNo, subAccNo);
        }

        public static string MakeAccKey(string brokerNo, string accNo, string subAccNo)
        {
            return string.Format("{0}-{1}-{2}", brokerNo, accNo, subAccNo);
        }

        /// <summary>取得帳號, 沒有就建立</summary>
        public static AccRec FetchAccRec(AccMarket market, string brokerNo, string accNo, string subAccNo, string accName)
        {
            lock (AccRecs_)
            {
                AccRec acc;
                string key = MakeAccKey(brokerNo, accNo, subAccNo);
                // An existing record is reused, so every caller shares the same instance for a
                // key.
                if (!AccRecs_.TryGetValue(key, out acc))
                {
                    acc = new AccRec(brokerNo, accNo, subAccNo);
                    AccRecs_.Add(key, acc);
                }
                // Market and name are overwritten on every fetch, so the latest caller's values
                // win.
                acc.AccMarket = market;
                acc.AccName = accName;
                return acc;
            }
        }

        public static AccRec TryGetAccRec(string brokerNo, string accNo, string subAccNo)
        {
            lock (AccRecs_)
            {
                AccRec acc;
                // Returns null when no record with that key has been fetched.
                AccRecs_.TryGetValue(MakeAccKey(brokerNo, accNo, subAccNo), out acc);
                return acc;
            }
        }

        /// <summary>此帳號今日的券商委託</summary>
        internal void AddBrokerOrder(BrokerOrder border)
        {
            lock (BrokerOrders_)
            {
                // Contains uses the order's equality, so adding the same order twice keeps one
                // entry.
                if (!BrokerOrders_.Contains(border))
                    BrokerOrders_.Add(border);
            }
        }

        /// <summary>交易中心結束: 委託的擁有者已不在, 之後由今日委託檔還原</summary>
        internal void ClearBrokerOrders()
        {
            lock (BrokerOrders_)
            {
                BrokerOrders_.Clear();
            }
        }

        public BrokerOrder TryGetBrokerOrder(int ownerId, string ordNo)
        {
            lock (BrokerOrders_)
            {
                // Returns the first order matching both owner id and order number, or null.
                return BrokerOrders_.Find(o => o.OwnerID == ownerId && o.OrderNo == ordNo);
            }
        }
    }

    /// <summary>
    /// A plain list in insertion order; the type itself does not prevent duplicates.
    /// </summary>
    public class AccRecs : List<AccRec>
    {
    }

    /// <summary>券商商品, SymbolKey 為商品代號 (如台指期 TXF)</summary>
    public class BrokerSymbol
    {
        public string SymbolKey { get; private set; }
        public SymbolMarket SymbolMarket { get; set; }

        public BrokerSymbol(string key)
        {
            SymbolKey = key;
        }
    }

    /// <summary>商品市場, 名稱如 "台灣期貨"</summary>
    public class SymbolMarket
    {
        public string Name { get; private set; }

        public SymbolMarket(string name)
        {
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>帳號群組 (HKEY_CURRENT_USER\CommonRegKey\AccGroups 下的子機碼名稱)</summary>
    public class AccGroupMods
    {
        readonly List<string> ModNames_ = new List<string>();

        public IEnumerable<string> ModNames
        {
            get { return ModNames_; }
        }

        public void Load(string regKey)
        {
            // Cleared first so a reload shows only the current subkeys; a missing AccGroups key
            // leaves the list empty.
            ModNames_.Clear();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regKey + "\\AccGroups"))
            {
                if (key != null)
                    ModNames_.AddRange(key.GetSubKeyNames());
            }
        }
    }
}
