/*
 * SNewOrder carries one order request. APTrader ties an account, a broker symbol and a strategy
 * together, keeps its AP orders by ID, and forwards place and cancel requests to the trading
 * center. APOrder tracks one request's fills, cancels and status from the broker order events it
 * receives as an IBrokerOrderOwner, and relays each event to the trading center's OnOrder methods.
 * A price change runs in two steps: ChgPri sends a cancel and sets a flag, and the matching
 * Canceled event resends the cancelled quantity at the new price instead of being reported as a
 * cancel.
 */
using System;
using System.Collections.Generic;

namespace Fenvivia
{
    /// <summary>新委託的內容</summary>
    [Serializable]
    public struct SNewOrder
    {
        public OrderEType EType_;
        public int FromEntryAPOrderID_;
        public OrderPType PType_;
        public double Price_;
        public double StopLimitPrice_;
        public int Quantity_;
        public OrderSide Side_;
        public string APSymbolID_;
        /// <summary>洗價機觸價後送出的委託 (直接送券商)</summary>
        public bool WashOrderFlag;
    }

    /// <summary>
    /// AP 交易員: 一個帳號、一個商品、一個交易模組; 保存自己的 AP 委託
    /// </summary>
    public class APTrader
    {
        readonly BaseTradingCenter TradingCenter_;
        /// <summary>
        /// Keyed and ordered by APOrderID.
        /// </summary>
        readonly SortedList<int, APOrder> APOrders_ = new SortedList<int, APOrder>();

        public int APTraderID { get; private set; }
        /// <summary>MC 商品名稱</summary>
        public string APSymbolID { get; private set; }
        /// <summary>券商商品代號</summary>
        public string SymbolKey_;
        public string StrategyName { get; private set; }
        public AccRec AccRec { get; private set; }
        public BrokerSymbol BrokerSymbol { get; private set; }
        public SymbolMarket SymbolMarket { get; private set; }
        /// <summary>MC 是否要求以市價送出 (每次下單前設定)</summary>
        public bool IsMCSet2MktOrder { get; set; }

        public APTrader(BaseTradingCenter tradingCenter, int apTraderID, AccRec accRec, BrokerSymbol bsymb, string apSymbolID, string strategyName)
        {
            TradingCenter_ = tradingCenter;
            APTraderID = apTraderID;
            AccRec = accRec;
            BrokerSymbol = bsymb;
            // SymbolKey and SymbolMarket are copied from the broker symbol once, at construction.
            SymbolKey_ = bsymb.SymbolKey;
            SymbolMarket = bsymb.SymbolMarket;
            APSymbolID = apSymbolID;
            StrategyName = strategyName;
            IsMCSet2MktOrder = true;
        }

        /// <summary>
        /// apOrder is left untouched when the ID is not found.
        /// </summary>
        public bool TryGetAPOrder(int apOrderID, ref APOrder apOrder)
        {
            APOrder o;
            if (!APOrders_.TryGetValue(apOrderID, out o))
                return false;
            apOrder = o;
            return true;
        }

        internal void AddAPOrder(APOrder apOrder)
        {
            // The indexer replaces an order that has the same ID instead of throwing.
            APOrders_[apOrder.APOrderID] = apOrder;
        }

        internal IList<APOrder> APOrders
        {
            // SortedList.Values is a live view in ID order, not a copy.
            get { return APOrders_.Values; }
        }

        public int PlaceOrder(ref SNewOrder order, ref APOrder apOrder, ref string msgReject)
        {
            // The center assigns apOrder only when the order is kept or sent; on rejection it
            // fills msgReject and still returns the consumed ID.
            return TradingCenter_.PlaceOrder(this, ref order, ref apOrder, ref msgReject);
        }

        public BrokerCancelState CancelOrder(int apOrderID)
        {
            return TradingCenter_.CancelOrder(this, apOrderID);
        }
    }

    /// <summary>
    /// AP 委託: 交易中心保留的 (TX2X) 或送到券商的 (TX1); 券商委託的事件轉成交易中心的 OnOrderXXX
    /// </summary>
    public class APOrder : IBrokerOrderOwner
    {
        readonly BaseTradingCenter TradingCenter_;
        /// <summary>
        /// The running sum of fill amounts, used for the average price.
        /// </summary>
        double FilledAmount_;
        /// <summary>
        /// True from ChgPri's cancel until its Canceled or CancelFailed report arrives.
        /// </summary>
        bool IsChgPriPending_;

        public int APOrderID { get; private set; }
        public APTrader Owner { get; private set; }
        public string APSymbolID { get; private set; }
        public APOrderType APOrderType { get; internal set; }
        public APOrderStatus OrderStatus { get; private set; }
        public SNewOrder OrigOrder { get; private set; }
        public OrderPType OrigPType { get { return OrigOrder.PType_; } }
        public int OrigQuantity { get { return OrigOrder.Quantity_; } }
        public double StopLimitPrice { get; private set; }
        public int APFilledQuantity { get; private set; }
        public double AvgFillPrice { get; private set; }
        public double LastFillPrice { get; private set; }
        public int CanceledQuantity { get; private set; }
        public string LastMessage { get; private set; }
        /// <summary>刪單已送出, 等待券商回報</summary>
        public bool isRptSubmitted;
        /// <summary>改單: 刪單回報後以此重新下單</summary>
        public SNewOrder AfterChgSOrder;
        public int AfterChgQty;
        /// <summary>目前在券商的委託</summary>
        public BrokerOrder BrokerOrder { get; internal set; }

        public APOrder(BaseTradingCenter tradingCenter, int apOrderID, APTrader owner, SNewOrder order)
        {
            TradingCenter_ = tradingCenter;
            APOrderID = apOrderID;
            Owner = owner;
            APSymbolID = owner.APSymbolID;
            OrigOrder = order;
            StopLimitPrice = order.StopLimitPrice_;
            LastMessage = string.Empty;
        }

        public int WorkLeavesQty
        {
            // Example: original 10, filled 3, cancelled 7 gives 0. The value is clamped, so it
            // never goes negative.
            get { return Math.Max(0, OrigQuantity - APFilledQuantity - CanceledQuantity); }
        }

        int IBrokerOrderOwner.BrokerOrderOwnerID
        {
            get { return APOrderID; }
        }

        /// <summary>改單 (刪單後由呼叫者以 AfterChgSOrder 重新下單)</summary>
        public void ChgOrder(SNewOrder order, int qty)
        {
            AfterChgSOrder = order;
            AfterChgQty = qty;
        }

        /// <summary>改價: 刪除券商委託, 刪單回報後以新價格送出剩餘量 (CreateChgPriOrder)</summary>
        public void ChgPri(SNewOrder order)
        {
            AfterChgSOrder = order;
            // The new order and stop-limit price are stored even when no cancel is sent below.
            StopLimitPrice = order.StopLimitPrice_;
            BrokerConnection conn = BrokerOrder == null ? null : BrokerOrder.AccRec.BrokerConnection;
            // Nothing is sent without a broker order, a Connected connection, and a broker order
            // that is still working.
            if (conn == null || conn.State != BrokerConnectionState.Connected || !BrokerOrder.IsWorkingOrder)
                return;
            // Set before sending, so the Canceled report is routed to SendChgPriOrder.
            IsChgPriPending_ = true;
            conn.SendCancel(BrokerOrder);
        }

        /// <summary>交易中心保留的委託直接刪除, 傳回刪除數量</summary>
        internal int CancelHeld()
        {
            // Example: original 5 with nothing filled returns 5 and moves all of it into the
            // cancelled quantity.
            int qty = WorkLeavesQty;
            CanceledQuantity += qty;
            OrderStatus = APOrderStatus.Canceled;
            return qty;
        }

        public void OnBrokerOrderChanged(BrokerOrder border, BrokerOrderEvent e, int qty, double amount)
        {
            LastMessage = border.LastMessage;
            switch (e)
            {
                case BrokerOrderEvent.Submitted:
                    // Only a Pending order moves to Working; the flag tells the center whether the
                    // AP status changed, so a repeated Submitted passes false.
                    bool changed = OrderStatus == APOrderStatus.Pending;
                    if (changed)
                        OrderStatus = APOrderStatus.Working;
                    TradingCenter_.OnOrderSubmitted(Owner, changed, this, border);
                    break;
                case BrokerOrderEvent.Rejected:
                    OrderStatus = APOrderStatus.Rejected;
                    TradingCenter_.OnOrderReject(Owner, true, this, border);
                    break;
                case BrokerOrderEvent.Filled:
                    APFilledQuantity += qty;
                    FilledAmount_ += amount;
                    // Example: a fill of 2 for amount 201.0 gives a last price of 100.5; the
                    // average is the total amount divided by the total quantity filled.
                    LastFillPrice = amount / qty;
                    AvgFillPrice = FilledAmount_ / APFilledQuantity;
                    // The order is Completed only when no working quantity is left.
                    OrderStatus = WorkLeavesQty == 0 ? APOrderStatus.Completed : APOrderStatus.PartialFilled;
                    TradingCenter_.OnOrderFilled(Owner, true, this, border, qty, amount);
                    break;
                case BrokerOrderEvent.Canceled:
                    // During a price change, a cancel of the current broker order is absorbed when
                    // the resend succeeds: no cancelled quantity is counted and OnOrderCanceled is
                    // not raised. If the resend fails, the report falls through as an ordinary
                    // cancel.
                    if (IsChgPriPending_ && border == BrokerOrder && SendChgPriOrder(border, qty))
                        break;
                    isRptSubmitted = false;
                    CanceledQuantity += qty;
                    if (WorkLeavesQty == 0)
                        OrderStatus = APOrderStatus.Canceled;
                    TradingCenter_.OnOrderCanceled(Owner, true, this, border, qty);
                    break;
                case BrokerOrderEvent.CancelFailed:
                    isRptSubmitted = false;
                    // Clearing the flag keeps a later Canceled from being treated as a price
                    // change.
                    IsChgPriPending_ = false;
                    TradingCenter_.WriteLogMsg(MessageLevel.Warn, string.Format("[{0}:{1}]刪單失敗 {2}", Owner.APTraderID, APOrderID, LastMessage));
                    break;
                case BrokerOrderEvent.TDayChanged:
                    // On a trading-day change, the quantity reported in the event counts as
                    // cancelled and the order ends Canceled.
                    CanceledQuantity += qty;
                    OrderStatus = APOrderStatus.Canceled;
                    TradingCenter_.OnOrderTDayChanged(Owner, true, this, border, qty);
                    break;
            }
        }

        /// <summary>改價的刪單完成: 以新價格送出刪掉的數量</summary>
        bool SendChgPriOrder(BrokerOrder border, int qty)
        {
            // Cleared first, so a failed resend is not tried again on a later cancel.
            IsChgPriPending_ = false;
            BrokerOrder newOrder = border.CreateChgPriOrder((uint)qty, AfterChgSOrder.PType_, AfterChgSOrder.Price_);
            string msg;
            // On success, SendBrokerOrder replaces BrokerOrder with the new order, so later
            // cancels target it.
            if (TradingCenter_.SendBrokerOrder(this, newOrder, out msg))
            {
                TradingCenter_.WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]改價 {2} x{3}", Owner.APTraderID, APOrderID, AfterChgSOrder.Price_, qty));
                return true;
            }
            TradingCenter_.WriteLogMsg(MessageLevel.Warn, string.Format("[{0}:{1}]改價失敗 {2}", Owner.APTraderID, APOrderID, msg));
            return false;
        }
    }
}
