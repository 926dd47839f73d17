/*
 * The base class for one broker link: subclasses implement sending, cancelling and the query
 * hooks, and call SetAccReady after login. It moves through the connection states, logs each
 * change and forwards it to the trading center. LinkError starts a one-shot reconnect timer while
 * the center still wants a connection. On account ready, previously working orders are parked,
 * queries are counted through AdjQueryingRequestsCount, and when the count drains, the unconfirmed
 * orders are resolved and the state becomes Connected.
 */
using System;
using System.Collections.Generic;

namespace Fenvivia
{
    /// <summary>
    /// 一個券商連線: 連線狀態回報交易中心, 斷線後自動重新連線, 帳號就緒後查詢委託與庫存
    /// </summary>
    public abstract class BrokerConnection : IDisposable
    {
        /// <summary>斷線後重新連線前的等待 (毫秒)</summary>
        public const int ReconnectInterval = 3000;

        readonly BrokerConnectionsTradingCenter TradingCenter_;
        /// <summary>
        /// A WinForms timer, so Tick runs on the thread that pumps its message loop.
        /// </summary>
        readonly System.Windows.Forms.Timer ReconnectTimer_ = new System.Windows.Forms.Timer();
        BrokerConnectionParam ConnectionParam_;
        string ApiLogPath_;
        /// <summary>
        /// The number of outstanding query requests; IsQuerying_ makes the completion step run once
        /// per SetAccReady.
        /// </summary>
        int QueryingRequestsCount_;
        bool IsQuerying_;

        /// <summary>工作中的委託 (以委託書號)</summary>
        protected readonly WorkingBrokerOrders WorkingOrders_ = new WorkingBrokerOrders();
        /// <summary>查詢回報的今日委託</summary>
        protected readonly AccTDayOrderKeys AccTDayOrderKeys_ = new AccTDayOrderKeys();
        /// <summary>重新連線前工作中、等待查詢確認的今日委託</summary>
        protected readonly TDayWorkingOrders TDayUnchangeWorkingOrders_ = new TDayWorkingOrders();

        protected BrokerConnection(BrokerConnectionParam param, BaseTradingCenter tradingCenter)
        {
            ConnectionParam_ = param;
            // The cast throws when the center is not a BrokerConnectionsTradingCenter.
            TradingCenter_ = (BrokerConnectionsTradingCenter)tradingCenter;
            State = BrokerConnectionState.Disconnected;
            ReconnectTimer_.Interval = ReconnectInterval;
            ReconnectTimer_.Tick += delegate
            {
                // Stopped first so the timer fires only once per LinkError.
                ReconnectTimer_.Stop();
                Reconnect();
            };
        }

        public virtual void Dispose()
        {
            ReconnectTimer_.Dispose();
        }

        #region 屬性
        public BrokerConnectionParam ConnectionParam
        {
            get { return ConnectionParam_; }
            internal set { ConnectionParam_ = value; }
        }

        public BrokerConnectionsTradingCenter TradingCenter
        {
            get { return TradingCenter_; }
        }

        public BrokerConnectionState State { get; private set; }

        /// <summary>連線記錄的明細等級 (依交易中心的 LogDetailFlag)</summary>
        public MessageLevel LogDetailFlag
        {
            get
            {
                LogDetailFlags f = TradingCenter_.CommonSettings.LogDetailFlag;
                // Detail or above maps to eMsgDtl, Debug up to Detail maps to eMsgDbg, and
                // anything lower maps to eMsgMsg, following the enum's ordering.
                return f >= LogDetailFlags.Detail ? MessageLevel.eMsgDtl : f >= LogDetailFlags.Debug ? MessageLevel.eMsgDbg : MessageLevel.eMsgMsg;
            }
        }

        /// <summary>連線參數的 Host = address:port</summary>
        public void Host2IpPort(out string host, out int port)
        {
            string h = ConnectionParam_.Host ?? string.Empty;
            // Only the last colon splits. Example: "broker:7000" gives host broker and port 7000;
            // "broker" or "broker:x" gives port 0.
            int i = h.LastIndexOf(':');
            host = i < 0 ? h : h.Substring(0, i);
            if (i < 0 || !int.TryParse(h.Substring(i + 1), out port))
                port = 0;
        }
        #endregion

        public void WriteLogMsg(MessageLevel level, string text)
        {
            TradingCenter_.WriteLogMsg(level, string.Format("[{0}] {1}", ConnectionParam_.BrokerName, text));
        }

        #region 連線
        public virtual bool ConnectToBroker(string apiLogPath)
        {
            ApiLogPath_ = apiLogPath;
            // During a reconnect the Reconnecting state is kept instead of being reported as
            // Connecting.
            if (State != BrokerConnectionState.Reconnecting)
                SetConnectionState(BrokerConnectionState.Connecting, "Connecting...");
            return true;
        }

        public virtual bool DisconnectToBroker()
        {
            // Stops any pending reconnect, so a requested disconnect is not undone.
            ReconnectTimer_.Stop();
            SetConnectionState(BrokerConnectionState.Disconnected, "Disconnected");
            return true;
        }

        /// <summary>斷線後 (ReconnectInterval 之後) 重新連線</summary>
        protected virtual void Reconnect()
        {
            SetConnectionState(BrokerConnectionState.Reconnecting, "Reconnecting...");
            ConnectToBroker(ApiLogPath_);
        }

        public void SetConnectionState(BrokerConnectionState state, string msg)
        {
            State = state;
            WriteLogMsg(MessageLevel.Log, string.Format("連線狀態: {0} {1}", state, msg));
            // Only LinkError schedules a retry, and only while the center wants a connection.
            if (state == BrokerConnectionState.LinkError && TradingCenter_.IsConnectRequested)
                ReconnectTimer_.Start();
            TradingCenter_.OnBrokerConnectionState(this, state, msg);
        }
        #endregion

        #region 帳號、查詢
        /// <summary>登入成功, 帳號就緒: 交易中心登記帳號後查詢委託與庫存, 查詢完成即連線完成</summary>
        public void SetAccReady(AccRecs accRecs)
        {
            // Orders that were working before the reconnect are parked until the queries confirm
            // them; Add skips duplicates.
            foreach (BrokerOrder border in WorkingOrders_.Orders)
                TDayUnchangeWorkingOrders_.Add(border);
            WorkingOrders_.Clear();
            AccTDayOrderKeys_.Clear();

            // The center registers the accounts before any query is sent.
            TradingCenter_.SetAccReady(this, accRecs);

            // The count and flag are set before the queries start; the final Adj(0) completes at
            // once when no query raised the count, as with the empty base hooks.
            QueryingRequestsCount_ = 0;
            IsQuerying_ = true;
            foreach (AccRec accRec in accRecs)
            {
                QueryOrders(accRec);
                QueryInventory(accRec);
            }
            AdjQueryingRequestsCount(0);
        }

        /// <summary>交易中心還原的今日工作中委託, 等待查詢確認</summary>
        internal void AddTDayWorkingOrder(BrokerOrder border)
        {
            TDayUnchangeWorkingOrders_.Add(border);
        }

        public void AdjQueryingRequestsCount(int delta)
        {
            QueryingRequestsCount_ += delta;
            // Returns while queries are outstanding or no query round is active.
            if (!IsQuerying_ || QueryingRequestsCount_ > 0)
                return;
            QueryingRequestsCount_ = 0;
            IsQuerying_ = false;

            // 查詢沒有回報的: 交易日已換的不再工作, 今日的仍是工作中委託
            foreach (BrokerOrder border in TDayUnchangeWorkingOrders_.TakeAll())
            {
                // Parked orders no query claimed are resolved here: a different trading day marks
                // them changed, and same-day working orders go back into WorkingOrders_.
                if (border.TDay != BrokerOrder.TradingDay)
                    border.SetTDayChanged();
                else if (border.IsWorkingOrder)
                    WorkingOrders_.AddBrokerOrder(border);
            }
            SetConnectionState(BrokerConnectionState.Connected, "Connected");
        }

        protected virtual void QueryOrders(AccRec accRec)
        {
        }

        protected virtual void QueryInventory(AccRec accRec)
        {
        }
        #endregion

        #region 委託
        protected abstract bool SendNewBrokerOrder(BrokerOrder order, out string sendResult);

        protected abstract void SendCancelOrder(BrokerOrder border);

        protected virtual void SendingOrdersFinished()
        {
        }

        internal bool SendNewOrder(BrokerOrder order, out string sendResult)
        {
            bool ok = SendNewBrokerOrder(order, out sendResult);
            SendingOrdersFinished();
            return ok;
        }

        internal void SendCancel(BrokerOrder border)
        {
            SendCancelOrder(border);
        }
        #endregion
    }

    /// <summary>工作中的券商委託, 以委託書號查詢</summary>
    public class WorkingBrokerOrders
    {
        readonly Dictionary<string, BrokerOrder> Orders_ = new Dictionary<string, BrokerOrder>();

        public void AddBrokerOrder(BrokerOrder border)
        {
            // The same order number replaces the earlier entry.
            Orders_[border.OrderNo] = border;
        }

        public void RemoveBrokerOrder(BrokerOrder border)
        {
            Orders_.Remove(border.OrderNo);
        }

        public BrokerOrder TryGetBrokerOrder(string orderNo)
        {
            BrokerOrder border;
            Orders_.TryGetValue(orderNo, out border);
            return border;
        }

        public List<BrokerOrder> Orders
        {
            // Returns a copy, so callers such as SetAccReady can clear the map after iterating.
            get { return new List<BrokerOrder>(Orders_.Values); }
        }

        public void Clear()
        {
            Orders_.Clear();
        }
    }

    /// <summary>查詢回報的今日委託鍵值 (帳號, 擁有者, 委託書號)</summary>
    public class AccTDayOrderKeys
    {
        readonly HashSet<string> Keys_ = new HashSet<string>();

        public void AddOrderKey(AccRec accRec, int ownerId, string ordNo)
        {
            // The key joins account, owner and order number with '|'.
            Keys_.Add(accRec.AccKey + "|" + ownerId + "|" + ordNo);
        }

        public void Clear()
        {
            Keys_.Clear();
        }
    }

    /// <summary>等待查詢確認的今日工作中委託</summary>
    public class TDayWorkingOrders
    {
        readonly List<BrokerOrder> Orders_ = new List<BrokerOrder>();

        public void Add(BrokerOrder border)
        {
            // Duplicates are checked by a linear Contains.
            if (!Orders_.Contains(border))
                Orders_.Add(border);
        }

        public BrokerOrder TryGetAndRemove(int ownerId, string ordNo)
        {
            // The first match on owner ID and order number is removed.
            BrokerOrder border = Orders_.Find(o => o.OwnerID == ownerId && o.OrderNo == ordNo);
            if (border != null)
                Orders_.Remove(border);
            return border;
        }

        public List<BrokerOrder> TakeAll()
        {
            // A snapshot is taken, then the list is emptied, so each parked order is handed out
            // once.
            List<BrokerOrder> all = new List<BrokerOrder>(Orders_);
            Orders_.Clear();
            return all;
        }
    }
}
