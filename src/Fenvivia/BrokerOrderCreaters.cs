/*
 * Declares the contracts a broker module implements and the per-market order factories it
 * registers. BrokerOrderCreaters keeps the factories in insertion order and picks one by the
 * symbol's market. BrokerApiSendingOrders holds orders between sending and the broker's reply,
 * keyed by whatever value the reply is matched on.
 */
using System;
using System.Collections.Generic;

namespace Fenvivia
{
    /// <summary>券商模組 (由主程式載入): 載入市場設定, 向交易中心註冊券商連線</summary>
    public interface IBrokerCreater
    {
        void LoadMarketConfig();
        void Initialize(BrokerConnectionsTradingCenter tradingCenter);
    }

    /// <summary>建立券商連線, 以券商名稱註冊在交易中心</summary>
    public interface IBrokerConnectionCreater
    {
        void Initialize(BaseTradingCenter tradingCenter);
        BrokerConnection CreateBrokerConnection(BrokerConnectionParam param, BaseTradingCenter tradingCenter);
    }

    /// <summary>屬性視窗的連線/斷線按鈕</summary>
    public interface IConnectForAccs
    {
        bool IsConnected { get; }
        void Connect();
        void Disconnect();
    }

    /// <summary>產生某一市場商品的券商委託</summary>
    public abstract class BrokerOrderCreater
    {
        readonly SymbolMarket SymbolMarket_;

        protected BrokerOrderCreater(SymbolMarket market)
        {
            SymbolMarket_ = market;
        }

        public SymbolMarket SymbolMarket
        {
            get { return SymbolMarket_; }
        }

        public abstract BrokerOrder CreateBrokerOrder(IBrokerOrderOwner owner, AccRec accRec, BrokerSymbol bsymb, OrderPType ptype, double pri, int qty,
            OrderEType etype, out CreateBrokerOrderResult result);

        public abstract BrokerOrder CreateRollOverOrder(IBrokerOrderOwner owner, AccRec accRec, BrokerSymbol bsymb, int newDeliveryYYYYMM, int qtyInventory,
            InventoryRollOverMethod method, OrderEType etype);
    }

    /// <summary>券商的委託產生器, 依商品市場選用</summary>
    public class BrokerOrderCreaters
    {
        readonly List<BrokerOrderCreater> Creaters_ = new List<BrokerOrderCreater>();

        protected void AddOrderCreater(BrokerOrderCreater creater)
        {
            Creaters_.Add(creater);
        }

        /// <summary>帳號可用的委託產生器</summary>
        public BrokerOrderCreaters CreateAccCreaters(AccMarket accMarket)
        {
            BrokerOrderCreaters creaters = new BrokerOrderCreaters();
            // The copy is shallow: both collections share the same creater objects, but later
            // additions to one list do not change the other.
            creaters.Creaters_.AddRange(Creaters_);
            return creaters;
        }

        public BrokerOrderCreater TryGetCreater(SymbolMarket market)
        {
            // Returns the first creater whose market equals the argument, or null when none
            // matches.
            return Creaters_.Find(c => c.SymbolMarket == market);
        }
    }

    /// <summary>送出中、等待券商回覆的委託 (以送出的序號)</summary>
    public class BrokerApiSendingOrders<TKey, TOrder> where TOrder : BrokerOrder
    {
        readonly Dictionary<TKey, TOrder> Orders_ = new Dictionary<TKey, TOrder>();

        public void Clear()
        {
            Orders_.Clear();
        }

        public void AddBrokerOrder(TKey key, TOrder order)
        {
            // A duplicate key replaces the earlier order.
            Orders_[key] = order;
        }

        public TOrder TryGetBrokerOrderAndRemove(TKey key)
        {
            TOrder order;
            // Removing on lookup means a second reply for the same key gets default, which is null
            // for these order types.
            if (Orders_.TryGetValue(key, out order))
                Orders_.Remove(key);
            return order;
        }
    }
}
