/*
 * Runs broker connections for a trading center. Connect reads the connection settings from the
 * registry, picks a registered factory by broker name and keeps one connection per broker. Broker
 * state reports are mapped onto a single center state that is announced only when it changes. When
 * a connection reports its accounts ready, they are merged into the center's list, and today's
 * orders are rebuilt from the orders file and handed back to that connection. It also creates AP
 * traders once the account, symbol and strategy are all found, and loads strategies from the
 * registry along with two built-in defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Fenvivia
{
    /// <summary>
    /// 以券商連線交易的交易中心: 連線與重新連線、帳號、交易模組、行情訂閱執行緒、今日委託還原
    /// </summary>
    public class BrokerConnectionsTradingCenter : BaseTradingCenter
    {
        /// <summary>
        /// These two names are guaranteed by LoadStrategy even when the registry has no Strategies
        /// key.
        /// </summary>
        public const string ProfessionalStrategy = "專業版預設交易模組";
        public const string PublicStrategy = "大眾版預設交易模組";

        /// <summary>
        /// Keyed by broker name; the broker name in the registry connection settings selects the
        /// factory in Connect.
        /// </summary>
        readonly SortedList<string, IBrokerConnectionCreater> Creaters_ = new SortedList<string, IBrokerConnectionCreater>();
        /// <summary>
        /// At most one per broker name, because Connect reuses a match instead of adding another.
        /// </summary>
        readonly List<BrokerConnection> Connections_ = new List<BrokerConnection>();
        readonly AccRecs AccRecs_ = new AccRecs();
        readonly SortedList<string, TraderStrategy> Strategies_ = new SortedList<string, TraderStrategy>();
        readonly bool CheckWebVer_;
        /// <summary>
        /// Changed only through ChangeState, so SetConnectionState fires once per real change.
        /// </summary>
        BrokerConnectionState State_ = BrokerConnectionState.Disconnected;
        /// <summary>
        /// Separates a link error from a wanted disconnect: while it is set, LinkError means
        /// waiting to reconnect and a broker Disconnected report is ignored.
        /// </summary>
        bool IsConnectRequested_;
        bool IsProfessional_;

        /// <summary>預設帳號 (第一個登入的帳號)</summary>
        protected string DefAccount_;
        /// <summary>平倉/反轉確認與訊息視窗</summary>
        protected readonly CheckOrdersDlg checkOrdersDlg_;
        /// <summary>行情訂閱執行緒 (執行 dataFeedSubscribe)</summary>
        protected readonly BackgroundWorker datafeedBW_ = new BackgroundWorker();
        protected bool dataFeedThredIsAbort;

        /// <summary>
        /// DoWork runs dataFeedSubscribe on a thread-pool thread when the worker is started;
        /// cancellation support lets the worker be asked to stop.
        /// </summary>
        protected BrokerConnectionsTradingCenter(string commonRegKey, string defaultLogPath, string logPreFileName, Icon icon, string caption, bool checkWebVer)
            : base(commonRegKey, defaultLogPath, logPreFileName)
        {
            CheckWebVer_ = checkWebVer;
            checkOrdersDlg_ = new CheckOrdersDlg(caption, icon);
            datafeedBW_.WorkerSupportsCancellation = true;
            datafeedBW_.DoWork += delegate { dataFeedSubscribe(); };
        }

        #region 屬性
        public AccRecs AccRecs { get { return AccRecs_; } }
        public bool IsConnected { get { return State_ == BrokerConnectionState.Connected; } }
        /// <summary>已要求連線 (Connect 之後, Disconnect 或登入失敗之前)</summary>
        public bool IsConnectRequested { get { return IsConnectRequested_; } }
        public bool IsProfessional { get { return IsProfessional_; } }
        #endregion

        #region 初始化
        /// <summary>
        /// A second creater with the same name replaces the first; Initialize hands it this center.
        /// </summary>
        public void AddBrokerConnectionCreater(string name, IBrokerConnectionCreater creater)
        {
            Creaters_[name] = creater;
            creater.Initialize(this);
        }

        public void Initialize()
        {
            WriteLogMsg(MessageLevel.Log, "交易中心初始化");
            CommonSettings_.Load(CommonRegKey);
            if (CheckWebVer_)
                CheckWebVer();
        }

        /// <summary>
        /// Disconnect runs first, so the request flag is cleared and the state becomes Disconnected
        /// before connections are disposed. Clearing the list makes the next Connect create new
        /// connections. Account orders are dropped so they come back from the orders file.
        /// </summary>
        public void Uninitialize()
        {
            Disconnect();
            foreach (BrokerConnection conn in Connections_)
                conn.Dispose();
            Connections_.Clear();
            foreach (AccRec acc in AccRecs_)
                acc.ClearBrokerOrders();
            WriteLogMsg(MessageLevel.Log, "交易中心結束");
        }

        public void SetProfessional()
        {
            IsProfessional_ = true;
        }

        /// <summary>向版本伺服器確認版本; 這台機器連不到版本伺服器, 一律拒絕, 不授權</summary>
        public void CheckWebVer()
        {
            // Only writes a warning log entry.
            WriteLogMsg(MessageLevel.Warn, "版本確認失敗: 無法連線版本伺服器, 不授權");
        }
        #endregion

        #region 連線
        /// <summary>依登錄檔的連線參數連線 (每次連線都重新讀取)</summary>
        public virtual void Connect()
        {
            // Called off the InvokerControl thread, it re-enters itself there and waits, so
            // connection work starts on that thread.
            if (InvokerControl.InvokeRequired)
            {
                InvokerControl.Invoke((MethodInvoker)Connect);
                return;
            }
            // Settings are reloaded on every Connect, so registry edits made since the last
            // connect take effect.
            CommonSettings_.Load(CommonRegKey);
            BrokerConnectionParam param = BrokerConnectionParam.Load(CommonRegKey);
            IBrokerConnectionCreater creater;
            // A missing host is reported first, otherwise an unknown broker name; either way the
            // state becomes ConnectFail and no connection is created.
            if (string.IsNullOrEmpty(param.Host) || !Creaters_.TryGetValue(param.BrokerName, out creater))
            {
                SetConnectFail(string.IsNullOrEmpty(param.Host) ? "尚未設定連線主機" : "不支援的券商: " + param.BrokerName);
                ChangeState(BrokerConnectionState.ConnectFail);
                return;
            }
            BrokerConnection conn = Connections_.Find(c => c.ConnectionParam.BrokerName == param.BrokerName);
            if (conn == null)
            {
                conn = creater.CreateBrokerConnection(param, this);
                Connections_.Add(conn);
            }
            // A reused connection gets the freshly read parameters, such as a changed host or
            // user.
            conn.ConnectionParam = param;
            // Set before ConnectToBroker, so a LinkError reported during the attempt leads to
            // WaitingForReconnect rather than Disconnected.
            IsConnectRequested_ = true;
            WriteLogMsg(MessageLevel.Log, string.Format("連線 {0} {1} {2}", param.BrokerName, param.Host, param.UserID));
            ChangeState(BrokerConnectionState.Connecting);
            conn.ConnectToBroker(LogPath);
        }

        public void Disconnect()
        {
            // Cleared before disconnecting, so the connections' own Disconnected reports are
            // applied.
            IsConnectRequested_ = false;
            foreach (BrokerConnection conn in Connections_)
                conn.DisconnectToBroker();
            ChangeState(BrokerConnectionState.Disconnected);
        }

        /// <summary>券商連線狀態對應交易中心的狀態</summary>
        internal void OnBrokerConnectionState(BrokerConnection conn, BrokerConnectionState state, string msg)
        {
            // LinkError gives WaitingForReconnect while a connect is requested, otherwise
            // Disconnected. SignonFailed clears the request and gives ConnectFail. Disconnected is
            // ignored while a connect is requested, and any other state is copied as is.
            switch (state)
            {
                case BrokerConnectionState.LinkError:
                    ChangeState(IsConnectRequested_ ? BrokerConnectionState.WaitingForReconnect : BrokerConnectionState.Disconnected);
                    break;
                case BrokerConnectionState.SignonFailed:
                    IsConnectRequested_ = false;
                    SetConnectFail(msg);
                    ChangeState(BrokerConnectionState.ConnectFail);
                    break;
                case BrokerConnectionState.Disconnected:
                    if (!IsConnectRequested_)
                        ChangeState(state);
                    break;
                default:
                    ChangeState(state);
                    break;
            }
        }

        void ChangeState(BrokerConnectionState state)
        {
            // Repeated states are dropped, so two Connected reports in a row notify once.
            if (State_ == state)
                return;
            State_ = state;
            SetConnectionState(state);
        }

        /// <summary>交易中心連線狀態改變</summary>
        protected virtual void SetConnectionState(BrokerConnectionState newstat)
        {
            WriteLogMsg(MessageLevel.Log, "交易中心狀態: " + newstat);
        }

        protected virtual void SetConnectFail(string errmsg)
        {
            WriteLogMsg(MessageLevel.Error, "連線失敗: " + errmsg);
        }

        protected virtual void OnAfterDisconnectClick()
        {
        }

        /// <summary>帳號就緒: 登記帳號, 還原今日委託 (交給連線的查詢確認)</summary>
        internal void SetAccReady(BrokerConnection conn, AccRecs accRecs)
        {
            // Accounts already in the list are not added again, so repeated readiness reports keep
            // one entry each.
            foreach (AccRec acc in accRecs)
            {
                if (!AccRecs_.Contains(acc))
                    AccRecs_.Add(acc);
            }
            // The default account is set once, to the first account in the list, and kept
            // afterwards.
            if (string.IsNullOrEmpty(DefAccount_) && AccRecs_.Count > 0)
                DefAccount_ = AccRecs_[0].AccKey;
            // Only the accounts reported by this call are restored, so each connection receives
            // just its own accounts' orders.
            RestoreTDayOrders(conn, accRecs);
        }

        /// <summary>由今日委託檔還原記憶體中沒有的委託 (重新啟動後)</summary>
        void RestoreTDayOrders(BrokerConnection conn, AccRecs accRecs)
        {
            if (!File.Exists(TDayOrdersFile))
                return;
            // The key is the first five tab-separated fields plus the eleventh, and a later line
            // replaces an earlier one with the same key. Only the last record of each order is
            // restored, and lines with fewer than eleven fields are skipped.
            Dictionary<string, string> lines = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(TDayOrdersFile, Encoding.UTF8))
            {
                string[] f = line.Split('\t');
                if (f.Length > 10)
                    lines[string.Join("\t", f, 0, 5) + "\t" + f[10]] = line;
            }
            foreach (string line in lines.Values)
            {
                // Fields are read in this order: restorer name, owner id, broker, account, sub
                // account, symbol key; the rest stays in ps for the restorer.
                PersistentSplitter ps = new PersistentSplitter(line);
                BrokerOrderRestoreHandler restorer = BrokerOrder.TryGetRestorer(ps.FetchStr());
                int ownerID = int.Parse(ps.FetchStr());
                AccRec acc = AccRec.TryGetAccRec(ps.FetchStr(), ps.FetchStr(), ps.FetchStr());
                string symbolKey = ps.FetchStr();
                // Skipped when the restorer name is unknown, the account was never fetched, or the
                // account belongs to another connection.
                if (restorer == null || acc == null || !accRecs.Contains(acc))
                    continue;
                // A symbol not registered with this center gets a fresh BrokerSymbol with no
                // market.
                BrokerOrder border = restorer(new TDayOrderOwner(this, ownerID), acc, TryGetBrokerSymbol(symbolKey) ?? new BrokerSymbol(symbolKey), ps);
                // An order already in memory for the same owner and order number is left alone, so
                // restoring twice adds nothing.
                if (acc.TryGetBrokerOrder(ownerID, border.OrderNo) != null)
                    continue;
                acc.AddBrokerOrder(border);
                WriteLogMsg(MessageLevel.Log, string.Format("還原今日委託 {0} {1} {2} x{3} 剩餘 x{4}", acc.AccKey, border.OrderNo, border.StrOrigBS, border.OrigQuantity, border.LeavesQty));
                // Only orders still working are handed to the connection to follow.
                if (border.IsWorkingOrder)
                    conn.AddTDayWorkingOrder(border);
            }
        }

        /// <summary>重新啟動前的委託 (沒有 AP 委託), 事件只記錄</summary>
        class TDayOrderOwner : IBrokerOrderOwner
        {
            readonly BaseTradingCenter TradingCenter_;
            readonly int OwnerID_;

            public TDayOrderOwner(BaseTradingCenter tradingCenter, int ownerID)
            {
                TradingCenter_ = tradingCenter;
                OwnerID_ = ownerID;
            }

            public int BrokerOrderOwnerID { get { return OwnerID_; } }

            /// <summary>
            /// Each event is only logged. The unit price is amount / qty when qty is positive and
            /// amount is nonzero, so 36000 over 2 gives 18000; otherwise it is left empty.
            /// </summary>
            public void OnBrokerOrderChanged(BrokerOrder border, BrokerOrderEvent e, int qty, double amount)
            {
                TradingCenter_.WriteLogMsg(MessageLevel.Log, string.Format("今日委託 {0} {1} x{2} {3} 剩餘 x{4}", border.OrderNo, e, qty,
                    qty > 0 && amount != 0 ? (amount / qty).ToString() : string.Empty, border.LeavesQty));
            }
        }

        /// <summary>斷線前檢查未完成的委託</summary>
        public void checkOrders()
        {
            // Counts AP orders with quantity still working across all traders, excluding rejected
            // ones; it only logs a warning and blocks nothing.
            int working = 0;
            foreach (APTrader trader in Traders)
            {
                foreach (APOrder ao in trader.APOrders)
                {
                    if (ao.WorkLeavesQty > 0 && ao.OrderStatus != APOrderStatus.Rejected)
                        working++;
                }
            }
            if (working > 0)
                WriteLogMsg(MessageLevel.Warn, string.Format("尚有 {0} 筆委託未完成", working));
        }
        #endregion

        #region 交易員、交易模組
        /// <summary>建立 AP 交易員: 帳號、商品與交易模組都要存在, 否則傳回 null 並說明原因</summary>
        public APTrader CreateTrader(int apTraderID, TraderAdditionalParams param, string symbolName, ref string msgReject)
        {
            // The account is looked up in this center's list, which SetAccReady fills, not in the
            // static AccRec registry, so the account must have been reported ready.
            string accKey = AccRec.MakeAccKey(param.BranchID, param.AcNo, param.SubAcNo);
            AccRec acc = AccRecs_.Find(a => a.AccKey == accKey);
            BrokerSymbol bsymb = TryGetBrokerSymbol(symbolName);
            TraderStrategy strategy = default(TraderStrategy);
            // Checks run in the order account, symbol, strategy; the first failure sets msgReject
            // and later ones are not checked.
            if (acc == null)
                msgReject = string.Format("帳號[{0}]不存在", accKey);
            else if (bsymb == null)
                msgReject = string.Format("商品[{0}]不存在", symbolName);
            else if (!TryGetStrategy(param.StrategyName, ref strategy))
                msgReject = string.Format("交易模組[{0}]不存在", param.StrategyName);
            else
            {
                APTrader trader = new APTrader(this, apTraderID, acc, bsymb, symbolName, param.StrategyName);
                // Registered with the center before it is returned.
                AddTrader(trader);
                return trader;
            }
            WriteLogMsg(MessageLevel.Warn, string.Format("[{0}]建立交易員失敗: {1}", apTraderID, msgReject));
            return null;
        }

        /// <summary>交易模組 (HKEY_CURRENT_USER\CommonRegKey\Strategies\名稱), 兩個預設模組一定存在</summary>
        public void LoadStrategy()
        {
            // Cleared first so removed registry subkeys disappear; any flag missing under a
            // strategy key reads as false.
            Strategies_.Clear();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(CommonRegKey + "\\Strategies"))
            {
                foreach (string name in key == null ? new string[0] : key.GetSubKeyNames())
                {
                    using (RegistryKey k = key.OpenSubKey(name))
                    {
                        TraderStrategy s = new TraderStrategy();
                        s.Name = name;
                        s.IsSMSOrderSend = RegValue.Get(k, "IsSMSOrderSend", false);
                        s.IsSMSOrderRpt = RegValue.Get(k, "IsSMSOrderRpt", false);
                        s.IsMSNOrderSend = RegValue.Get(k, "IsMSNOrderSend", false);
                        s.IsMSNOrderRpt = RegValue.Get(k, "IsMSNOrderRpt", false);
                        s.IsAPPOrderSend = RegValue.Get(k, "IsAPPOrderSend", false);
                        s.IsAPPOrderRpt = RegValue.Get(k, "IsAPPOrderRpt", false);
                        Strategies_[name] = s;
                    }
                }
            }
            // Defaults are added only when missing, so a registry entry with the same name keeps
            // its own flags.
            foreach (string name in new string[] { ProfessionalStrategy, PublicStrategy })
            {
                if (!Strategies_.ContainsKey(name))
                {
                    TraderStrategy s = new TraderStrategy();
                    s.Name = name;
                    Strategies_.Add(name, s);
                }
            }
        }

        public bool TryGetStrategy(string name, ref TraderStrategy strategy)
        {
            TraderStrategy s;
            // A null or unknown name returns false and leaves strategy unchanged.
            if (name == null || !Strategies_.TryGetValue(name, out s))
                return false;
            strategy = s;
            return true;
        }

        public void StrategyLog(int apTraderID, string strategyName)
        {
            TraderStrategy s = default(TraderStrategy);
            TryGetStrategy(strategyName, ref s);
            WriteLogMsg(MessageLevel.Log, string.Format("[{0}]交易模組【{1}】 SMS:{2}/{3} MSN:{4}/{5} APP:{6}/{7}", apTraderID, strategyName,
                s.IsSMSOrderSend, s.IsSMSOrderRpt, s.IsMSNOrderSend, s.IsMSNOrderRpt, s.IsAPPOrderSend, s.IsAPPOrderRpt));
        }

        /// <summary>通知 (沒有簡訊/MSN/APP 閘道, 寫入記錄)</summary>
        public void SendNotifySMS(TraderStrategy strategy, string msg)
        {
            // Notifications are only written to the log.
            WriteLogMsg(MessageLevel.Log, string.Format("[通知SMS][{0}] {1}", strategy.Name, msg));
        }

        public void SendNotifyMSN(TraderStrategy strategy, string msg)
        {
            WriteLogMsg(MessageLevel.Log, string.Format("[通知MSN][{0}] {1}", strategy.Name, msg));
        }

        public void SendNotifyAPP(TraderStrategy strategy, string msg)
        {
            WriteLogMsg(MessageLevel.Log, string.Format("[通知APP][{0}] {1}", strategy.Name, msg));
        }
        #endregion

        #region 由衍生類別實作
        /// <summary>策略的出場價位、檔次與部位 (群組商品)</summary>
        public virtual bool GetGroupOPPrice(string GroupSymbolID, ref double ExitPrice, ref int EntryStep, ref int ExitrStep, ref int ExitPosition)
        {
            // The default reports no data and leaves every ref argument unchanged.
            return false;
        }

        /// <summary>庫存轉倉 (本版沒有轉倉功能)</summary>
        public virtual void InventoryChange(AccRec accRec, BrokerSymbol oldbsym, BrokerSymbol newbsym, int quantity)
        {
        }

        /// <summary>
        /// Empty by default; it runs on the datafeedBW_ worker thread through DoWork.
        /// </summary>
        protected virtual void dataFeedSubscribe()
        {
        }

        public virtual double getSymbolMarketPrice(string Exchange, string Symbol)
        {
            // The default price is 0 for any exchange and symbol.
            return 0;
        }

        public virtual void DataFeedThreadAbort()
        {
        }

        public virtual void DataFeedThreadStart()
        {
        }

        public virtual void CleanWashMachineDisableOrders()
        {
        }

        public virtual void CleanWashMachineDisableOrders(string strMarket)
        {
        }
        #endregion
    }
}
