/*
 * Keeps the bookkeeping that ties platform order IDs to internal trader entries and tracks
 * positions. An MCTrader owns ApTraderInfo entries whose IDs come from one static counter shared
 * by every MCTrader instance. The usual order of calls is: tryGetAPTraderID with account, strategy
 * and symbol reuses or registers an entry, SaveAPOrder links an order ID to it, and chgMCOrderID
 * moves that link to another order ID. The lookup methods resolve a trader ID or an account from
 * an order ID. PositionInfo derives average price and open profit or loss from quantity,
 * accumulated amount and big point value.
 */
using System;
using System.Collections.Generic;
using Kway = Fenvivia;

namespace MCTP
{
    public class MCTrader
    {
        /// <summary>
        /// Keyed by internal trader ID; each entry's key equals its APTrderID.
        /// </summary>
        public readonly SortedList<int, ApTraderInfo> APTraderInfos = new SortedList<int, ApTraderInfo>();

        private int MCTraderID_ = 0;
        public int MCTraderID
        {
            get { return MCTraderID_; }
        }

        /// <summary>
        /// Maps order IDs to keys of APTraderInfos; SaveAPOrder adds entries and chgMCOrderID
        /// rekeys them.
        /// </summary>
        public SortedList<int,int> MCOrderID2APTrderIDs = new SortedList<int,int>();

        /// <summary>
        /// Static, so IDs are unique across all MCTrader instances in the process; the first ID
        /// issued is 1.
        /// </summary>
        private static int APTraderID = 0;

        public bool isWorking = false;

        public MCTrader(int mcTraderID)
        {
            MCTraderID_ = mcTraderID;
        }

        /// <summary>
        /// Returns 0 for an unknown order, a value the counter does not issue because it starts at
        /// 1.
        /// </summary>
        public int GetAPTraderIDbyOrderID(int orderID)
        {
            try
            {
                int apTradeID = 0;

                if (MCOrderID2APTrderIDs.TryGetValue(orderID, out apTradeID))
                {
                    return apTradeID;
                }

                return 0;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Resolves in two steps, order to trader ID to entry, and returns null if either map lacks
        /// the key.
        /// </summary>
        public string GetAccountbyOrderID(int orderID)
        {
            ApTraderInfo tradeInfo = null;
            int apTradeID = 0;
            if (MCOrderID2APTrderIDs.TryGetValue(orderID, out apTradeID))
            {
                if (APTraderInfos.TryGetValue(apTradeID, out tradeInfo))
                {
                    return tradeInfo.Account;
                }              
            }

            return null;
        }

        /// <summary>
        /// Advances the shared counter without registering an entry, so the next registered trader
        /// skips the returned ID.
        /// </summary>
        public static int tryGetAPTraderID()
        {
            return APTraderID = APTraderID + 1;
        }

        /// <summary>
        /// A linear scan reuses an entry matching all three values; otherwise a new ID is issued.
        /// On a fresh counter, ("A","S","X") gets 1, a repeat returns 1, and ("A","S","Y") gets 2.
        /// </summary>
        public int tryGetAPTraderID(string account, string strategyName, string symboID)
        {
            // Returns 0 if any argument is null or empty, and registers nothing.
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(strategyName) || string.IsNullOrEmpty(symboID))
            {
                return 0;
            }

            int result = 0;
            foreach (ApTraderInfo info in APTraderInfos.Values)
            {
                if (info.Account == account && info.StrategyName == strategyName && info.ApSymboID == symboID)
                {
                    return info.APTrderID;
                }
            }

            result = APTraderID = APTraderID + 1;
            APTraderInfos.Add(result, new ApTraderInfo(account, MCTraderID_, result, strategyName));
            // The symbol ID is set after construction because the ApTraderInfo constructor does
            // not take it.
            APTraderInfos[result].ApSymboID = symboID;

            return result;
        }

        /// <summary>
        /// An order's first trader mapping and first broker symbol are kept on repeat calls, but
        /// the symbol ID and key are overwritten each time. If the trader ID is unregistered, the
        /// order is still mapped and no symbol is recorded.
        /// </summary>
        public void SaveAPOrder(int APTraderID, int newMCOrderId, string brokerSymbol, string apSymboID, string apSymbolKey)
        {
            ApTraderInfo info = null;
            if (APTraderInfos.TryGetValue(APTraderID, out info))
            {
                if (!info.MCOrderIDstoSymbol.ContainsKey(newMCOrderId))
                {
                    info.MCOrderIDstoSymbol.Add(newMCOrderId, brokerSymbol);
                }

                info.ApSymboID = apSymboID;
                info.ApSymbolKey = apSymbolKey;
            }
            if (!MCOrderID2APTrderIDs.ContainsKey(newMCOrderId))
            {
                MCOrderID2APTrderIDs.Add(newMCOrderId, APTraderID);
            }
        }

        /// <summary>
        /// Moves every link of newMCOrderID onto OrigMCOrderID and does nothing if newMCOrderID is
        /// unmapped. For example, with order 10 mapped to trader 3, calling chgMCOrderID(10, 7)
        /// maps 7 to 3, moves 10's symbol to 7, and removes 10 from both maps.
        /// </summary>
        public void chgMCOrderID(int newMCOrderID, int OrigMCOrderID)
        {
            int apTradeID = -1;
            ApTraderInfo info = null;
            if (MCOrderID2APTrderIDs.TryGetValue(newMCOrderID, out apTradeID))
            {
                if (APTraderInfos.TryGetValue(apTradeID, out info))
                {
                    string brokerSymbol = string.Empty;
                    if (info.MCOrderIDstoSymbol.TryGetValue(newMCOrderID, out brokerSymbol))
                    {
                        // A symbol already stored for OrigMCOrderID is kept, while newMCOrderID's
                        // symbol is still removed.
                        if (!info.MCOrderIDstoSymbol.ContainsKey(OrigMCOrderID))
                        {
                            info.MCOrderIDstoSymbol.Add(OrigMCOrderID, brokerSymbol);
                        }
                        info.MCOrderIDstoSymbol.Remove(newMCOrderID);
                    }
                }
                if (!MCOrderID2APTrderIDs.ContainsKey(OrigMCOrderID))
                {
                    MCOrderID2APTrderIDs.Add(OrigMCOrderID, apTradeID);
                }
                else
                {
                    // An existing mapping for OrigMCOrderID is replaced by the trader of
                    // newMCOrderID.
                    MCOrderID2APTrderIDs.Remove(OrigMCOrderID);
                    MCOrderID2APTrderIDs.Add(OrigMCOrderID, apTradeID);
                }
                MCOrderID2APTrderIDs.Remove(newMCOrderID);
            }
        }

        /// <summary>
        /// Asks the trading center to delete each registered trader ID; the local maps are left as
        /// they are.
        /// </summary>
        public void DeleteTrader(Kway.BaseTradingCenter TC)
        {
            foreach (ApTraderInfo info in APTraderInfos.Values)
            {
                TC.DeleteTrader(info.APTrderID);
            }
        }
    }

    public class ApTraderInfo
    {
        public string Account;
        public int MCTraderID;
        public int APTrderID;

        public bool isOCOGruper = false;
        public bool isChgOrders = false;
        public double AccountOpenPL = 0.0f;
        private string StrategyName_;

        public string ApSymboID;
        public string ApSymbolKey;

        public string StrategyName
        {
            get { return StrategyName_; }
            set { StrategyName_ = value; }
        }

        /// <summary>
        /// Order ID to broker symbol, filled by SaveAPOrder and rekeyed by chgMCOrderID.
        /// </summary>
        public SortedList<int, string> MCOrderIDstoSymbol = new SortedList<int, string>();
        public SortedList<string, PositionInfo> PositionInfos = new SortedList<string, PositionInfo>();

        public ApTraderInfo(string account, int mcTraderID, int apTraderID, string strategAName)
        {
            Account = account;
            MCTraderID = mcTraderID;
            APTrderID = apTraderID;
            StrategyName_ = strategAName;
        }
    }

    public class PositionInfo
    {
        public string BrokerSymbolName;

        private int Position_;
        private double BigPointValue_;
        private double CurrentPrice_;

        /// <summary>
        /// Running cost of the position; AvgPrice divides it by Position, and OpenPL subtracts it
        /// from the current market value.
        /// </summary>
        public double totalAmount_ = 0;

        public double CurrentPrice
        {
            get { return CurrentPrice_; }
            set { CurrentPrice_ = value; }
        }

        public double BigPointValue
        {
            get 
            {
                // A zero value triggers a symbol lookup by BrokerSymbolName and caches the result;
                // a lookup that also yields zero is repeated on every read.
                if (BigPointValue_ == 0)
                {
                    ATPluginInterface.MTPA_MCSymbolInfo2 mcSymbolInfo = new ATPluginInterface.MTPA_MCSymbolInfo2();
                    MCTP.MCTPTools.MakeMCSymbolInfo2(ref mcSymbolInfo, BrokerSymbolName);
                    BigPointValue_ = mcSymbolInfo.BigPointValue;
                    return mcSymbolInfo.BigPointValue;
                }
                return BigPointValue_; 
            }
            set { BigPointValue_ = value; }
        }

        public int Position
        {
            get { return Position_; }
            set { Position_ = value; }
        }

        public double AvgPrice
        {
            get 
            {
                // For a total amount of 300 and a position of 3, the result is 100; if either
                // value is zero, the current price is returned instead.
                if (totalAmount_ != 0 && Position_ !=0)
                {                    
                    return totalAmount_ / Position_;
                }
                return CurrentPrice_; 
            }
        }

        public double OpenPL
        {
            // For a current price of 105, a position of 3, a total amount of 300 and a big point
            // value of 50: (315 − 300) × 50 = 750.
            get { return (CurrentPrice * Position - totalAmount_) * BigPointValue; }
        }

        public PositionInfo()
        {
        }
    }
}
