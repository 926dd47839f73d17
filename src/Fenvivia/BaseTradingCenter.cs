/*
 * The trading center holds common settings, daily log writing, registered broker symbols, traders,
 * and the AP order lifecycle. PlaceOrder either keeps an order held in the center (TX2X) or builds
 * a broker order through the account's creater and sends it with SendBrokerOrder, which records it
 * on the account and appends it to the trading-day order file. CancelOrder cancels a held order at
 * once, or sends a broker cancel whose report returns through APOrder. The virtual OnOrder
 * handlers log each event and can be overridden.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Fenvivia
{
    /// <summary>
    /// 交易中心: 設定、記錄、AP 交易員與 AP 委託 (保留或送到券商), 委託事件 OnOrderXXX 在 UI 執行緒發出
    /// </summary>
    public class BaseTradingCenter
    {
        /// <summary>
        /// Static, so IDs are unique across every trading center in the process;
        /// Interlocked.Increment makes the first ID 1.
        /// </summary>
        static int APOrderID_;

        readonly string CommonRegKey_;
        readonly string LogPath_;
        readonly string LogPreFileName_;
        readonly object LogLock_ = new object();
        /// <summary>
        /// The handle is created in the constructor, which binds the control to the thread that
        /// built the center for Invoke and BeginInvoke.
        /// </summary>
        readonly Control InvokerControl_ = new InvokerControlImpl();
        readonly SortedList<int, APTrader> Traders_ = new SortedList<int, APTrader>();
        readonly SortedList<string, BrokerSymbol> BrokerSymbols_ = new SortedList<string, BrokerSymbol>();

        protected readonly CommonSettings CommonSettings_ = new CommonSettings();

        protected BaseTradingCenter(string commonRegKey, string defaultLogPath, string logPreFileName)
        {
            CommonRegKey_ = commonRegKey;
            LogPreFileName_ = logPreFileName;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(commonRegKey))
            {
                LogPath_ = LocalPath(RegValue.Get(key, "LogPath", defaultLogPath));
            }
        }

        /// <summary>非 Windows 系統: "C:\X\Log\" 放在使用者目錄下的 X/Log/</summary>
        static string LocalPath(string path)
        {
            // Example on a non-Windows system: "C:\X\Log\" becomes "X/Log/" under the user
            // profile. Windows paths and paths without a drive letter are returned unchanged.
            if (Path.DirectorySeparatorChar == '\\' || path.Length < 2 || path[1] != ':')
                return path;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path.Substring(2).Replace('\\', '/').TrimStart('/'));
        }

        #region 屬性
        public string CommonRegKey { get { return CommonRegKey_; } }
        public string LogPath { get { return LogPath_; } }
        public CommonSettings CommonSettings { get { return CommonSettings_; } }
        public Control InvokerControl { get { return InvokerControl_; } }

        class InvokerControlImpl : Control
        {
            public InvokerControlImpl()
            {
                CreateHandle();
            }
        }
        #endregion

        #region 記錄
        public virtual void WriteLogMsg(MessageLevel messageLevel, string Text)
        {
            // One log file per local calendar day: prefix_yyyyMMdd.log.
            AppendLine(string.Format("{0}_{1:yyyyMMdd}.log", LogPreFileName_, DateTime.Today),
                string.Format("{0:HH:mm:ss.fff} [{1}] {2}", DateTime.Now, messageLevel, Text));
        }

        /// <summary>記錄路徑下的檔案加一行</summary>
        void AppendLine(string fileName, string line)
        {
            // Serializes writers within the process. Only IOException is swallowed, so a failed
            // write is lost without an error.
            lock (LogLock_)
            {
                try
                {
                    Directory.CreateDirectory(LogPath_);
                    File.AppendAllText(Path.Combine(LogPath_, fileName), line + Environment.NewLine, Encoding.UTF8);
                }
                catch (IOException)
                {
                }
            }
        }

        public void WriteErrLogMsg(string text)
        {
            WriteLogMsg(MessageLevel.Error, text);
        }
        #endregion

        #region 商品
        /// <summary>市場模組登記的券商商品</summary>
        public void AddBrokerSymbol(BrokerSymbol bsymb)
        {
            lock (BrokerSymbols_)
            {
                // Registering the same SymbolKey again replaces the earlier symbol.
                BrokerSymbols_[bsymb.SymbolKey] = bsymb;
            }
        }

        public BrokerSymbol TryGetBrokerSymbol(string symbolKey)
        {
            lock (BrokerSymbols_)
            {
                BrokerSymbol bsymb;
                // A null key is mapped to an empty string, because SortedList rejects null keys.
                BrokerSymbols_.TryGetValue(symbolKey ?? string.Empty, out bsymb);
                return bsymb;
            }
        }
        #endregion

        #region 交易員
        internal void AddTrader(APTrader trader)
        {
            // Adding a trader with the same ID replaces the earlier one; Traders_ is not locked.
            Traders_[trader.APTraderID] = trader;
        }

        public bool TryGetTrader(int apTraderID, out APTrader trader)
        {
            return Traders_.TryGetValue(apTraderID, out trader);
        }

        public void DeleteTrader(int apTraderID)
        {
            Traders_.Remove(apTraderID);
        }

        protected IList<APTrader> Traders
        {
            get { return Traders_.Values; }
        }
        #endregion

        #region 委託
        /// <summary>新的 AP 委託編號 (也是 MC 的委託編號)</summary>
        public int FetchAPOrderID()
        {
            return Interlocked.Increment(ref APOrderID_);
        }

        /// <summary>
        /// 下單, 傳回新的委託編號; 拒絕時 rejectMsg 為原因.
        /// 限價、停損、停損限價單在 OrderReplacing 時由交易中心保留 (TX2X), 等洗價機觸價; 其餘直接送券商 (TX1)
        /// </summary>
        public int PlaceOrder(APTrader trader, ref SNewOrder order, ref APOrder apOrder, ref string rejectMsg)
        {
            int apOrderID = FetchAPOrderID();
            APOrder ao = new APOrder(this, apOrderID, trader, order);
            // Wash orders and market orders always go to the broker; any other order is held only
            // while OrderReplacing is on.
            if (!order.WashOrderFlag && order.PType_ != OrderPType.Market && CommonSettings_.OrderReplacing)
            {
                ao.APOrderType = APOrderType.TX2X;
                // The held order is registered and returned without any broker order.
                trader.AddAPOrder(ao);
                apOrder = ao;
                WriteLogMsg(MessageLevel.Log, PlaceOrderNotifyMessage(trader, apOrderID, ref order) + "交易中心保留");
                return apOrderID;
            }

            ao.APOrderType = order.PType_ == OrderPType.Market ? APOrderType.TX1 | APOrderType.MarketPriceOrder : APOrderType.TX1;
            // The creater is chosen by the symbol's market; an account without creaters, or
            // without one for that market, cannot trade it.
            BrokerOrderCreater creater = trader.AccRec.OrderCreaters == null ? null : trader.AccRec.OrderCreaters.TryGetCreater(trader.SymbolMarket);
            if (creater == null)
            {
                rejectMsg = string.Format("帳號[{0}]不能下單商品[{1}]", trader.AccRec.AccKey, trader.SymbolKey_);
                // On rejection the ID is still consumed and returned, but the order is not
                // registered with the trader and apOrder is unchanged.
                return apOrderID;
            }
            CreateBrokerOrderResult result;
            // The quantity is signed: a sell of 3 becomes -3.
            int qty = order.Side_ == OrderSide.Buy ? order.Quantity_ : -order.Quantity_;
            BrokerOrder border = creater.CreateBrokerOrder(ao, trader.AccRec, trader.BrokerSymbol, order.PType_, order.Price_, qty, order.EType_, out result);
            string msg = result.ToString();
            // msg starts as the create result's text; SendBrokerOrder overwrites it only when it
            // is called, that is, only after a successful create.
            if (border == null || result != CreateBrokerOrderResult.Successful || !SendBrokerOrder(ao, border, out msg))
            {
                rejectMsg = msg;
                return apOrderID;
            }
            trader.AddAPOrder(ao);
            apOrder = ao;
            WriteLogMsg(MessageLevel.Log, PlaceOrderNotifyMessage(trader, apOrderID, ref order) + "送出 " + border.OrderNo);
            return apOrderID;
        }

        /// <summary>送出 AP 委託的券商委託, 記入帳號與今日委託檔</summary>
        internal bool SendBrokerOrder(APOrder apOrder, BrokerOrder border, out string msg)
        {
            BrokerConnection conn = border.AccRec.BrokerConnection;
            // The connection's State is not checked here, unlike in CancelOrder.
            if (conn == null)
            {
                msg = "帳號未連線";
                return false;
            }
            if (!conn.SendNewOrder(border, out msg))
                return false;
            // The broker order is attached, recorded on the account and appended to the day file
            // only after a successful send.
            apOrder.BrokerOrder = border;
            border.AccRec.AddBrokerOrder(border);
            SaveBrokerOrder(border);
            return true;
        }

        /// <summary>刪單: 保留的委託立即刪除, 已送出的送刪單到券商 (刪單回報後 OnOrderCanceled); 帳號未連線時不送</summary>
        public BrokerCancelState CancelOrder(APTrader trader, int apOrderID)
        {
            APOrder ao = null;
            if (!trader.TryGetAPOrder(apOrderID, ref ao))
                return BrokerCancelState.NotFound;
            if (ao.APOrderType == APOrderType.TX2X)
            {
                // A held order can be cancelled only while it is Pending, so a second cancel
                // returns NotWorking.
                if (ao.OrderStatus != APOrderStatus.Pending)
                    return BrokerCancelState.NotWorking;
                // The broker order is null because a held order never had one.
                OnOrderCanceled(trader, true, ao, null, ao.CancelHeld());
                return BrokerCancelState.Canceled;
            }
            BrokerOrder border = ao.BrokerOrder;
            if (border == null || !border.IsWorkingOrder)
                return BrokerCancelState.NotWorking;
            BrokerConnection conn = border.AccRec.BrokerConnection;
            if (conn == null || conn.State != BrokerConnectionState.Connected)
                return BrokerCancelState.NotConnected;
            // Set before sending; APOrder clears it on the Canceled or CancelFailed report.
            ao.isRptSubmitted = true;
            conn.SendCancel(border);
            return BrokerCancelState.CancelSending;
        }

        public string PlaceOrderNotifyMessage(APTrader trader, int orderId, ref SNewOrder order)
        {
            return PlaceOrderNotifyMessage(trader.APTraderID, trader.StrategyName, orderId, ref order);
        }

        public string PlaceOrderNotifyMessage(int traderId, string strategyName, int orderId, ref SNewOrder order)
        {
            // Labels are picked by the numeric value of PType_. Example: strategy S, trader 3,
            // order 17, buy limit at 100 for 2 gives "[S][3:17]買進 限價 100 x2 " with a trailing
            // space so callers can append text.
            return string.Format("[{0}][{1}:{2}]{3} {4} {5}{6} x{7} ", strategyName, traderId, orderId,
                order.Side_ == OrderSide.Buy ? "買進" : "賣出", new string[] { "市價", "限價", "停損", "停損限價" }[(int)order.PType_], order.Price_,
                order.PType_ == OrderPType.StopLimit ? "/" + order.StopLimitPrice_ : string.Empty, order.Quantity_);
        }
        #endregion

        #region 今日委託檔
        /// <summary>今日委託檔 (每次送出與異動寫一行, 還原時同一委託以最後一行為準)</summary>
        string TDayOrdersFileName
        {
            // Named by BrokerOrder.TradingDay, not by the calendar date used for logs.
            get { return string.Format("{0}_TDayOrders_{1:yyyyMMdd}.txt", LogPreFileName_, BrokerOrder.TradingDay); }
        }

        protected string TDayOrdersFile
        {
            get { return Path.Combine(LogPath_, TDayOrdersFileName); }
        }

        internal void SaveBrokerOrder(BrokerOrder border)
        {
            // Orders without an order number are not written; lines are only ever appended.
            if (!string.IsNullOrEmpty(border.OrderNo))
                AppendLine(TDayOrdersFileName, border.ToPersistentString());
        }
        #endregion

        #region 委託事件 (UI 執行緒)
        public virtual bool ChkForWM(int MCOrderID)
        {
            return true;
        }

        public virtual void OnOrderSubmitted(APTrader trader, bool isAPOrderChanged, APOrder apOrder, BrokerOrder border)
        {
            LogOrderEvent("委託成功", trader, apOrder, border);
        }

        public virtual void OnOrderReject(APTrader trader, bool isAPOrderChanged, APOrder apOrder, BrokerOrder border)
        {
            LogOrderEvent("委託失敗", trader, apOrder, border);
        }

        public virtual void OnOrderFilled(APTrader trader, bool isAPOrderChanged, APOrder apOrder, BrokerOrder border, int thisFilled, double thisFilledAmount)
        {
            LogOrderEvent(string.Format("成交 x{0} 累計 x{1} 均價 {2}", thisFilled, apOrder.APFilledQuantity, apOrder.AvgFillPrice), trader, apOrder, border);
        }

        public virtual void OnOrderCanceled(APTrader trader, bool isAPOrderChanged, APOrder apOrder, BrokerOrder border, int thisCanceled)
        {
            LogOrderEvent(string.Format("刪單 x{0}", thisCanceled), trader, apOrder, border);
        }

        public virtual void OnOrderTDayChanged(APTrader trader, bool isAPOrderChanged, APOrder apOrder, BrokerOrder border, int thisWorkingQty)
        {
            LogOrderEvent(string.Format("交易日已換, 剩餘 x{0} 失效", thisWorkingQty), trader, apOrder, border);
        }

        void LogOrderEvent(string what, APTrader trader, APOrder apOrder, BrokerOrder border)
        {
            // The order number is empty when there is no broker order; the AP order's last broker
            // message is appended.
            WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]{2} {3} {4}", trader.APTraderID, apOrder.APOrderID, what,
                border == null ? string.Empty : border.OrderNo, apOrder.LastMessage));
        }
        #endregion
    }
}
