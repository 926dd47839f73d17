using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Text;
using Cube.KFCLib;
using ATPluginInterface;
using Fenvivia;

namespace MCTP
{
    [ComVisible(true)]
    public abstract class BaseImplMCTP : Fenvivia.BrokerConnectionsTradingCenter,
       MTPA_ITradingPluginInfo, MTPA_ITradingPlugin,
       MTPA_ITradingPlugin3, MTPA_ITPSerializable, MTPA_ITradingPluginInfo2,
       MTPA_ITradingPluginSymbology, MTPA_ITradingPluginSymbology2,MTPA_ITradingPluginSymbology3,MTPA_ITradingPluginOrdersModify,
       MTPA_ITradingPluginOrders3Modify, MTPA_ITraderPropertiesInfo
    {
        #region [ 啟動自動交易插件UI參數 ]

        public abstract string PropertyWindowCLSID { get; }

        #endregion

        #region [ global parameters ]
        // indicate whether the trading center's connected
        bool MCIsConnected_;
        // MC訊息視窗
        APMessageForm MCNotifyMessageForm_ = new APMessageForm();

        // MC Log檔名字首
        string logPreFileName_ = "";

        protected System.Threading.Timer m_timer = null;

        protected MTPA_HOST_ITradingPluginEvents Adviser_;
        protected MTPA_HOST_ITradingPluginEvents3 Adviser3_;

        bool isMCConnectChgCall;
        bool isCheckedVer;
        bool IsQueueOpen;
        bool ocoChang;

        Control m_InvokeControl = new Control();        
        SortedList<int, MCTrader> MCTraderList = new SortedList<int, MCTrader>();
        // key:AP交易員ID,value:MC交易員ID
        // 每一個MC交易員下面對應著不同的AP交易員；根據交易策略和帳號來決定每個AP交易員的內容
        SortedList<int, int> APTrder2MCTrader = new SortedList<int, int>();

        static readonly SortedList<string, MTPA_SOrder3> m_orders = new SortedList<string, MTPA_SOrder3>();

        // key:委託書編號(MCOrderID)；value:true(Modify改價修改成功)
        SortedList<int, bool> ModifyOrderState = new SortedList<int,bool>();

        AccGroupMods AccGroupMods_ = new AccGroupMods();
        bool isLoadGroupAccount = true;

        protected readonly Dictionary<string, string> m_rt_symbols = new Dictionary<string, string>();
        protected readonly List<byte[]> m_rt_symbols_pending = new List<byte[]>();
        int _transaction_id = 10000;
        readonly Dictionary<string, MTPA_MCSymbolInfo2> m_sym_cache = new Dictionary<string, MTPA_MCSymbolInfo2>();

        SortedList<int, int> MCOrder2APOrder = new SortedList<int, int>();
        SortedList<int, int> APOrder2MCOrder = new SortedList<int, int>();
        
        // 洗價機：Order、BrokerSymbolName、MC_TraderID、state(Connected,Rejected,Filled etc)
        // 接收WM訊息時本來就要讀下單參數已知是哪一檔的委託單，因此SOrder及TraderID在這裡就可以合併
        WashMachine WM;

        // OCO單
        OCOGroupOrders ocoGroupOrders;

        bool SMARTOCOGroupOpen
        {
            get { return CommonSettings_.IsSMART_OCO; }
        }
        
        //SMART_OCO
        private static readonly Dictionary<int, int> OCOGroup_IDs = new Dictionary<int, int>(); //綁在一起的MC單

        #endregion

        #region [ 建構元 ]
        public BaseImplMCTP(string commonRegKey,
            string defaultLogPath, string logPreFileName,
            Icon icon, string caption, bool checkWebVer)
            : base(commonRegKey, defaultLogPath, logPreFileName, icon, caption, checkWebVer)
        {
            MCNotifyMessageForm_.Icon = icon;
            m_InvokeControl.CreateControl();
            logPreFileName_ = logPreFileName;

            // 洗價機
            WM = new WashMachine(this);

            //OCO單
            ocoGroupOrders = new OCOGroupOrders(this);

            VerionLog();
        }

        Cube.KFCLib.CCycleQueueSM _queuesubscription;
        Cube.KFCLib.CCycleQueueSM _queuequote;

        string _qsubscripname = "KWAYMCS";
        string _qquotename = "KWAYMCQ";

        protected void setQueueName(string qsubscripname_,string qquotename_)
        {
            _qsubscripname = qsubscripname_;
            _qquotename = qquotename_;
        }

        #endregion

        public override void WriteLogMsg(MessageLevel messageLevel, string Text)
        {
            base.WriteLogMsg(messageLevel, Text);

            // show to investorReport
            if ((messageLevel & MessageLevel.Report) == MessageLevel.Report)
            {
                Adviser_.OnMessage(
                    messageLevel == (MessageLevel.Report | MessageLevel.Error) ? MTPA_MessageType.Error :
                    (messageLevel == (MessageLevel.Report | MessageLevel.Warn) ? MTPA_MessageType.Warning :
                    MTPA_MessageType.Notify), MTPA_ErrorCodes.NoError, Text);
                return;
            }

            // send to the client
            if ((messageLevel & MessageLevel.MessageBox) == MessageLevel.MessageBox)
            {
                switch (messageLevel)
                {
                    case MessageLevel.MessageBox: Adviser_.OnMessage(MTPA_MessageType.Notify, MTPA_ErrorCodes.NoError, Text); break;
                    case MessageLevel.MessageBox | MessageLevel.Warn: Adviser_.OnMessage(MTPA_MessageType.Error, MTPA_ErrorCodes.FailToConnect, Text); break;
                    case MessageLevel.MessageBox | MessageLevel.Error: Adviser_.OnMessage(MTPA_MessageType.Error, MTPA_ErrorCodes.InvalidOrder, Text); break;
                    case MessageLevel.MessageBox | MessageLevel.Warn | MessageLevel.Error: Adviser_.OnMessage(MTPA_MessageType.Error, MTPA_ErrorCodes.NoError, Text); break;
                    default: break;
                }
            }
        }

        #region [ method ]
        protected void VerionLog()
        {
            System.Reflection.AssemblyName assemblyInfo = System.Reflection.Assembly.GetExecutingAssembly().GetName();
            System.Version ver = assemblyInfo.Version;
            DateTime verDate = new DateTime(2000, 1, 1);

            WriteLogMsg(MessageLevel.Log,
                String.Format(
                    "版本: {0} {1} {2} Build @ {3}",
                    assemblyInfo.Name, ver,
#if DEBUG
                    "Debug",
#else
 			        "Release",
#endif
                    verDate.AddDays(ver.Build).AddSeconds(ver.Revision * 2)));
        }
        #endregion
        #region [ implement of BrokerConnectionsTradingCenter ]
        public override bool GetGroupOPPrice(string GroupSymbolID, ref double ExitPrice, ref int EntryStep, ref int ExitrStep, ref int ExitPosition)
        {
            string sKey = string.Empty;
            double dPrice = 0;
            int iStep = 0;
            int iExitStep = 0;
            int iPosition = 0;
            if (UseGvData.GetStrategyPosition(GroupSymbolID, ref sKey, ref dPrice, ref iStep, ref iExitStep, ref iPosition))
            {
                WriteLogMsg(MessageLevel.Log, string.Format("從MC策略【{0}】取得資料：出場價位【{1}】 進場檔次調整【{2}】 出場檔次調整【{3}】出場部位【{4}】",
                    sKey, dPrice, iStep, iExitStep, iPosition));
                ExitPrice = dPrice;
                EntryStep = iStep;
                ExitrStep = iExitStep;
                ExitPosition = iPosition;
                return true;
            }
            else
                WriteLogMsg(MessageLevel.Warn, "GV查無資料：" + sKey);

            ExitPrice = 0;
            EntryStep = 0;
            ExitrStep = 0;
            ExitPosition = 0;
            return false;
        }
        #endregion

        protected override void OnAfterDisconnectClick()
        {
            DeleteAPTraders();
            MCIsConnected_ = false;
            base.OnAfterDisconnectClick();
        }
        #region [ implement of Trading Center's event handler ]
        public override void InventoryChange(AccRec accRec, BrokerSymbol oldbsym, BrokerSymbol newbsym, int quantity)
        {
            List<string> symlist = new List<string>();
            foreach (MCTrader trader in MCTraderList.Values)
            {
                foreach (ApTraderInfo apTrader in trader.APTraderInfos.Values)
                {
                    if (apTrader.ApSymbolKey == oldbsym.SymbolKey && apTrader.Account == accRec.AccKey)
                    {
                        foreach (PositionInfo pInfo in apTrader.PositionInfos.Values)
                        {
                            if (pInfo.Position != 0)
                            {
                                pInfo.Position = 0;
                                pInfo.totalAmount_ = 0;
                                symlist.Add(pInfo.BrokerSymbolName);
                            }
                        }
                    }
                }
            }
            foreach (string BrokerSymbolName in symlist)
            {
                PositionUpdata(BrokerSymbolName);
            }
            AccoutUpdata();
        }
        #endregion

        #region [ implement of  ITradingPluginInfo ]
        MTPA_OrdrsProcessingBasis ATPluginInterface.MTPA_ITradingPluginInfo.OrdresProcessingBasis {
            get { return MTPA_OrdrsProcessingBasis.TransactionID; }
        }
        #endregion

        #region [ implement of MTPA_ITradingPlugin ]
        //----------------------------------------MTPA_ITradingPlugin----------------------------------------
        /// <summary>
        /// Host handles gui
        /// Optionally, plugin creates its own gui.
        /// </summary>
        void MTPA_ITradingPlugin.Initialize(MTPA_HOST_ITradingPluginEvents Host)
        {
            Adviser_ = Host;
            Adviser3_ = (MTPA_HOST_ITradingPluginEvents3)Adviser_;

            WriteLogMsg(MessageLevel.Log,
                "MTPA Plugin Initialize() 插件建立中...:" + System.Threading.Thread.CurrentThread.ManagedThreadId);

            base.Initialize();

            Thread thread = new Thread(new ThreadStart(()=>
            {
                CheckQueue();
            }));
            thread.Start();
        }

        /// <summary>
        /// Broker plugin shutdown
        /// </summary>
        /// <remarks>
        /// Optional gui terminated by host.
        /// If plugin's gui, plugin is responsible for self termination.
        /// </remarks>
        void MTPA_ITradingPlugin.Uninitialize()
        {
            WriteLogMsg(MessageLevel.Log, "MTPA Plugin Uninitialize() 插件結束中...");
            this.DataFeedThreadAbort();
            base.Uninitialize();

            // important: must free the COM reference of Plugin object to the XQ host
            object adviser = Adviser_;
            object adviser3 = Adviser3_;
            if (m_timer != null)
            {
                m_timer.Dispose();
            }

            Adviser_ = null;
            Adviser3_ = null;

            // release the COM object
            if (adviser != null && adviser.GetType().IsCOMObject)
                Marshal.ReleaseComObject(adviser);
            if (adviser3 != null && adviser3.GetType().IsCOMObject)
                Marshal.ReleaseComObject(adviser3);

            m_orders.Clear();
            OCOGroup_IDs.Clear();
            MCTraderList.Clear();
            APTrder2MCTrader.Clear();
            m_InvokeControl.Dispose();
        }
        /// <summary>
        /// 建立MC交易員
        /// </summary>
        void MTPA_ITradingPlugin.CreateTrader(string BrokerSymbolName, int TraderID)
        {
            try
            {
                this.SubscribeData(BrokerSymbolName);
            }catch(Exception ex)
            {
                WriteLogMsg(MessageLevel.Log, "CreaterTrader 訂閱行情Excetion：" + ex.Message);
            }

            MCTrader mcTrader;
            if (!MCTraderList.TryGetValue(TraderID, out mcTrader))
            {
                mcTrader = new MCTrader(TraderID);
                MCTraderList.Add(TraderID, mcTrader);
            }
            mcTrader.isWorking = true;
        }
        /// <summary>
        /// 刪除MC交易員
        /// </summary>
        void MTPA_ITradingPlugin.DeleteTrader(int TraderID)
        {
            WriteLogMsg(MessageLevel.Log, "DeleteTrader:" + TraderID);

            MCTrader mcTrader;
            if (MCTraderList.TryGetValue(TraderID, out mcTrader))
            {
                mcTrader.isWorking = false;
                foreach (KeyValuePair<int, int> item in mcTrader.MCOrderID2APTrderIDs)
                {
                    WM.RemoveOrder(item.Key);
                }
            }
        }
        /// <summary>
        /// 委託單處理
        /// </summary>
        int MTPA_ITradingPlugin.PlaceOrder(int TraderID, string BrokerSymbolName, object AdditionalParams, MTPA_SOrder Order)
        {
            return 0;
        }
        /// <summary>
        /// 刪單處理
        /// </summary>
        void MTPA_ITradingPlugin.CancelOrder(int TraderID, int OrderID)
        {
            WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]CancelOrder傳送中...", TraderID, OrderID));
            if (SMARTOCOGroupOpen)
            {
                OCOOrder _order = null;
                if (ocoGroupOrders.KeepOrders.TryGetValue(OrderID, out _order))
                {
                    _order.setState(SMARTOCO_OrderState.Canceled);

                    int OCOID = 0;
                    OCOGroup_IDs.TryGetValue(OrderID, out OCOID);
                    m_InvokeControl.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        OCOVirtualOnOrderState(OCOID, OrderID, _order, MTPA_OrdrsStatus.Canceled);
                    }));

                    return;
                }
                else if (ocoGroupOrders.SendedOrders.TryGetValue(OrderID, out _order))
                {
                    if (_order.SOrder3.Category == MTPA_OrdrCtgry.Market && !checkIsMTrade(TraderID))
                    {
                        WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]委託(SMART_OCO)為市價單無法取消", TraderID, OrderID));
                        return;
                    }
                }
            }

            WashOrderStatus wosState;
            WM.chkDisableOrderState(OrderID, out wosState);
            bool isTriggeredPRICE = wosState >= WashOrderStatus.TriggeredPRICE;

            if (isTriggeredPRICE && !checkIsMTrade(TraderID))
            {
                WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]委託(不預掛)已觸價無法取消", TraderID, OrderID));
                return;
            }

            APTrader trader;
            int APTraderID = 0;
            int APOrderID = 0;
            MCTrader _mcTrader = null;
            if (MCTraderList.TryGetValue(TraderID, out _mcTrader))
            {
                APTraderID = _mcTrader.GetAPTraderIDbyOrderID(OrderID);
            }
            if (APTraderID == 0)
            {
                foreach (MCTrader item in MCTraderList.Values)
                {
                    APTraderID = item.GetAPTraderIDbyOrderID(OrderID);
                    if (APTraderID != 0)
                    {
                        _mcTrader = item;
                        break;
                    }
                }
            }
            if (!MCOrder2APOrder.TryGetValue(OrderID, out APOrderID))
            {
                APOrderID = OrderID;
            }

            if (this.TryGetTrader(APTraderID, out trader))
            {
                ModifyStateChange(APTraderID, OrderID, false);
                APOrder aporder = null;
                if (trader.TryGetAPOrder(APOrderID, ref aporder))
                {
                    if (aporder.isRptSubmitted)
                    {
                        return;
                    }
                }
                else
                    WriteLogMsg(MessageLevel.Log, string.Format("Debug OrderID:{0},取序號不到令新刪除失敗", OrderID));
                this.CancelOrder(trader, APOrderID);

            }
            else
            {
                WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]CancelOrder() APTraderID not found!", TraderID, OrderID));
            }
            WM.RemoveOrder(OrderID);
        }

        /// <summary>
        /// Invoking thread
        /// </summary>
        /// <param name="ConnectionParams"></param>
        void MTPA_ITradingPlugin.Connect(object ConnectionParams)
        {
            this.LoadStrategy();
            try
            {
                DataFeedThreadStart();
            }catch(Exception ex)
            {
                WriteLogMsg(MessageLevel.Log, "啟動行情訂閱Thread Exception : " + ex.Message);
            }

            isMCConnectChgCall = true;

            if (IsConnected)
            {
                //已經連上TC後連線到MC，通知MC連線
                m_InvokeControl.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    Adviser3_.OnConnectionState(MTPA_ConnectionState.Connected, "已連線");
                    MCIsConnected_ = true;
                    this.isMCConnectChgCall = false;
                }));
            }
            else
            {
                // 因為TC也是非同步連線，因此連線時可能本身就要花很久時間
                try
                {
                    base.Connect();
                }
                catch (Exception ex)
                {
                    WriteLogMsg(MessageLevel.Log, "TC連線Exception:" + ex.ToString());
                }
            }
        }

        protected override void dataFeedSubscribe()
        {
            try
            {
                WriteLogMsg(MessageLevel.Log, "開始訂閱行情");
                while (!IsQueueOpen)
                {
                    Thread.Sleep(2000);
                }

                int _exit_c = 0;
                while (!this.IsConnected)
                {
                    _exit_c++;
                    Thread.Sleep(1000);
                    if (_exit_c >= 60)
                    {
                        return;
                    }
                }
                _exit_c = 0;

                SubscribeData("4|TAISE|TWSE|1900/01/01|1");

                while (true)
                {
                    if (dataFeedThredIsAbort)
                    {
                        WriteLogMsg(MessageLevel.Log, string.Format("dataFeedThredIsAbort:{0}", dataFeedThredIsAbort));
                        break;
                    }
                    try
                    {
                        byte[] quote = _queuequote.Peek();
                        if (quote != null && Adviser_ != null)
                        {
                            string[] _s = System.Text.Encoding.Default.GetString(quote).Split('|');
                            string _symsText;
                            double _price = 0;
                            RTLog(string.Format("{0}_{1}_{2}_START", _s[0], _s[1], _s[2]));
                            if (_s.Length > 2 && TryGetRtSymbols(_s[0], out _symsText))
                            {
                                RTLog(string.Format("{0}_{1}_{2}_UPDATESTART", _s[0], _s[1], _s[2]));
                                if (_s[1] == "T" && Double.TryParse(_s[2], out _price))
                                {
                                    string[] _syms = _symsText.Split(',');
                                    foreach (string sym in _syms)
                                    {
                                        RTLog(string.Format("Adviser_.OnRealTime {0}商品更新,價格{1}", sym, _price));
                                        Adviser_.OnRealTime(sym, MTPA_RTPriceType.TradePrice, _price);
                                    }

                                    Thread thread = new Thread(new ThreadStart(() =>
                                    {
                                        m_InvokeControl.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                                        {
                                            RTLog(string.Format("{0}_{1}_{2}_MCUPDATESTART", _s[0], _s[1], _s[2]));
                                            foreach (string sym in _syms)
                                            {
                                                RTLog(string.Format("RTUpdate {0}商品更新,價格{1}", sym, _price));
                                                RTUpdate(sym, _price);
                                            }
                                            WM.setCorrentPrice(_syms[0], _price);
                                            AccoutUpdata();
                                            RTLog(string.Format("{0}_{1}_{2}_MCUPDATEEND", _s[0], _s[1], _s[2]));
                                        }));
                                    }));
                                    thread.Start();
                                }
                                else if (_s[1] == "B")
                                {
                                    if (Double.TryParse(_s[2], out _price))
                                    {
                                        Adviser_.OnRealTime(_symsText, MTPA_RTPriceType.BuyPrice, _price);
                                    }
                                }
                                else if (_s[1] == "A")
                                {
                                    if (Double.TryParse(_s[2], out _price))
                                    {
                                        Adviser_.OnRealTime(_symsText, MTPA_RTPriceType.SellPrice, _price);
                                    }
                                }
                            }
                            RTLog(string.Format("{0}_{1}_{2}_UPDATEEND", _s[0], _s[1], _s[2]));
                            RTLog(string.Format("{0}_{1}_{2}_END", _s[0], _s[1], _s[2]));
                        }
                    }
                    catch (Exception ex)
                    {
                        RTLog("取得報價exception" + ex.Message);
                    }
                }
                WriteLogMsg(MessageLevel.Log, string.Format("行情訂閱結束:{0}", MCIsConnected_));
            }
            catch (Exception ex)
            {
                WriteLogMsg(MessageLevel.Log, "建立行情訂閱Exception" + ex.Message);
            }
        }

        public override double getSymbolMarketPrice(string Exchange, string Symbol)
        {
            if (WM != null)
                return WM.getMarketPriceByExchangeSymbol(Exchange, Symbol);
            return 0;
        }

        public override void DataFeedThreadAbort()
        {
            this.dataFeedThredIsAbort = true;
            if (datafeedBW_.IsBusy)
                datafeedBW_.CancelAsync();
        }

        public override void DataFeedThreadStart()
        {
            this.dataFeedThredIsAbort = false;

            if (!this.datafeedBW_.IsBusy)
                datafeedBW_.RunWorkerAsync();
        }

        void CheckQueue()
        {
            try
            {
                this._queuequote = null;
                this._queuesubscription = null;

                while (this._queuesubscription == null)
                {
                    try
                    {
                        this._queuesubscription = Cube.KFCLib.CCycleQueueSM.Open(_qsubscripname);
                        Thread.Sleep(2000);
                    }
                    catch
                    { }
                }

                foreach (byte[] item in this.m_rt_symbols_pending)
                {
                    this._queuesubscription.Add(item);
                }

                while (this._queuequote == null)
                {
                    try
                    {
                        this._queuequote = Cube.KFCLib.CCycleQueueSM.Open(_qquotename);
                        Thread.Sleep(2000);
                    }
                    catch
                    { }
                }

                if (!IsProfessional)
                {
                    WriteLogMsg(MessageLevel.Log, "設定為專業版");
                    this.SetProfessional();
                    isCheckedVer = true;
                }

                IsQueueOpen = true;
            }
            catch (Exception ex)
            {
                WriteLogMsg(MessageLevel.Log, "開啟行情Queue Exception" + ex.Message);
            }
        }

        public override void Connect()
        {
            if (!IsProfessional && !isCheckedVer)
            {
                CheckWebVer();
            }

            base.Connect();
        }
        void RTLog(string message)
        {
            if (this.CommonSettings.LogDetailFlag >= LogDetailFlags.RT)
            {
                WriteLogMsg(MessageLevel.Log, message);
            }
        }

        /// <summary>
        /// All traders by the adviser must be deleted.
        /// If now busy, return implicitly
        /// </summary>
        void MTPA_ITradingPlugin.Disconnect()
        {
            try
            {
                base.checkOrders();
                DeleteAPTraders();
                this.Disconnect();

                if (CommonSettings_.IsDisconnectDeny)
                {
                    Adviser3_.OnConnectionState(MTPA_ConnectionState.Disconnected, "MC斷線");
                }
                MCIsConnected_ = false;
                
            }
            catch (Exception ex)
            {
                WriteLogMsg(MessageLevel.Warn, "DisconnectException:" + ex.Message);
                MCIsConnected_ = false;
            }
        }

        /// <summary>
        /// If plugin moved to cache,false
        /// </summary>
        bool MTPA_ITradingPlugin.IsConnected
        {
            get
            {
                return MCIsConnected_ && this.IsConnected;
            }
        }
        /// <summary>
        /// 刪除APTrader資料
        /// </summary>
        private void DeleteAPTraders()
        {
            CleanWashMachineDisableOrders();
            foreach (KeyValuePair<int, MCTrader> mcTraderItem in MCTraderList)
            {
                foreach (KeyValuePair<int, ApTraderInfo> apTraderItem in mcTraderItem.Value.APTraderInfos)
                {
                    if (APTrder2MCTrader.ContainsKey(apTraderItem.Value.APTrderID))
                    {
                        APTrder2MCTrader.Remove(apTraderItem.Value.APTrderID);
                        base.DeleteTrader(apTraderItem.Value.APTrderID);
                    }
                }
            }
        }
        /// <summary>
        /// 連線失敗處理
        /// </summary>
        protected override void SetConnectFail(string errmsg)
        {
            Adviser3_.OnConnectionState(MTPA_ConnectionState.Disconnected, errmsg);
            base.SetConnectFail(errmsg);
        }

        /// <summary>
        /// 連線狀態改變訊息
        /// </summary>
        protected override void SetConnectionState(BrokerConnectionState newstat)
        {
            InvokerControl.BeginInvoke(
                new System.Windows.Forms.MethodInvoker(() =>
                {
                    MTPA_ConnectionState lastState = MTPA_ConnectionState.Disconnected;
                    string msg = "";

                    this.WriteLogMsg(MessageLevel.Log, "isMCConnectChgCall:" + isMCConnectChgCall.ToString());

                    if (isMCConnectChgCall)
                    {
                        switch (newstat)
                        {
                            //MC已經有連上了
                            case BrokerConnectionState.Connected: //MC連線完成
                                lastState = MTPA_ConnectionState.Connected;
                                msg = "連線完成、可以下單了";
                                MCIsConnected_ = true;
                                this.isMCConnectChgCall = false;
                                try
                                {
                                    DataFeedThreadStart();
                                }
                                catch (Exception ex)
                                {
                                    WriteLogMsg(MessageLevel.Log, "連線成功,訂閱行情exception:" + ex.Message);
                                }
                                break;

                            case BrokerConnectionState.Connecting://MC連線中
                                lastState = MTPA_ConnectionState.Connecting;
                                msg = "連線建立中";
                                break;
                            case BrokerConnectionState.Disconnected: //MC連線被中斷了
                                lastState = MTPA_ConnectionState.Connecting;
                                List<string> AccountOnLogin = new List<string>();
                                foreach (AccRec acc in this.AccRecs)
                                {
                                    AccountOnLogin.Add(acc.AccKey);
                                }

                                if (isLoadGroupAccount)
                                {
                                    AccGroupMods_.Load(this.CommonRegKey);
                                    foreach (string GroupName in AccGroupMods_.ModNames)
                                    {
                                        AccountOnLogin.Add(string.Format("[-{0}-]", GroupName));
                                    }
                                }

                                Adviser3_.OnAccountListChanged(AccountOnLogin.ToArray());

                                foreach (string ac in AccountOnLogin)
                                {
                                    Adviser3_.OnAccountUpdates(ac, MTPA_AccountAttribites.CashLedger, 0);
                                    Adviser3_.OnAccountUpdates(ac, MTPA_AccountAttribites.EquityWithLoan, 0);
                                    Adviser3_.OnAccountUpdates(ac, MTPA_AccountAttribites.TotalProfitLoss, 0);
                                }
                                break;
                            case BrokerConnectionState.Reconnecting: //MC連線中斷等待重新連線
                                lastState = MTPA_ConnectionState.Disconnected;
                                msg = "連線中斷,等待重新連線中";
                                break;
                            case BrokerConnectionState.WaitingForReconnect:
                                lastState = MTPA_ConnectionState.Connecting;
                                msg = "重新連線中";
                                break;
                            case BrokerConnectionState.WaitingForDisconnect:
                                lastState = MTPA_ConnectionState.Connecting;
                                msg = "等待中斷連線中";
                                break;
                            case BrokerConnectionState.Error:
                            case BrokerConnectionState.ConnectFail:
                            case BrokerConnectionState.ReconnectFail:
                                lastState = MTPA_ConnectionState.Disconnected;
                                msg = "連線中斷";
                                this.isMCConnectChgCall = false;
                                break;
                            default:
                                break;
                        }
                        Adviser3_.OnConnectionState(lastState, msg);

                    }
                    else
                    {
                        if (newstat == BrokerConnectionState.Error || newstat == BrokerConnectionState.ConnectFail || newstat == BrokerConnectionState.ReconnectFail)
                        {
                            lastState = MTPA_ConnectionState.Disconnected;
                            msg = "連線中斷";
                            isMCConnectChgCall = false;
                            Adviser3_.OnConnectionState(lastState, msg);
                            MCIsConnected_ = false;
                        }
                    }
                }));

            base.SetConnectionState(newstat);
        }
        #endregion

        #region [ implement of MTPA_ITradingPlugin3 ]
        //----------------------------------------MTPA_ITradingPlugin3----------------------------------------
        int MTPA_ITradingPlugin3.PlaceOrder(int TraderId, string BrokerSymbolName, string Account, object AdditionalParams, MTPA_SOrder3 Order)
        {
            #region [ 過濾CLOSE、REVERSE ]
            if (checkIsMTrade(TraderId) && CommonSettings_.IsCheckCloseOrder 
                && Order.Category == MTPA_OrdrCtgry.Market
                )
            {
                int ret = checkIsClose(BrokerSymbolName, Account, Order.Action == MTPA_OrdrActn.Buy ? Order.Quantity : -Order.Quantity);
                bool isClose = false;
                string title = string.Empty;
                string mess = Order.Action == MTPA_OrdrActn.Buy ? "買進" : "賣出";

                switch (ret)
                {
                    case 0: 
                        WriteLogMsg(MessageLevel.Log, "一般單委託");
                        title = "一般單";
                        break;
                    case 1:
                        WriteLogMsg(MessageLevel.Log, "平倉單委託");
                        title = "平倉單";
                        isClose = true;
                        break;
                    case 2:
                        WriteLogMsg(MessageLevel.Log, "反轉單委託");
                        title = "反轉單";
                        isClose = true;
                        break;
                }

                if (isClose)  //平倉單、反轉單 彈出提醒視窗
                {
                    if (!checkOrdersDlg_.ExcuteCloseOrder(Account, mess, title, Order.Quantity))
                    {
                        int MCOrderID = FetchAPOrderID();
                        string LogStr = string.Format("[{0}:{1}]使用者取消委託", TraderId, MCOrderID);
                        WriteLogMsg(MessageLevel.Log, LogStr);
                        Adviser3_.OnMessage(TraderId, MTPA_MessageType.Warning, MTPA_ErrorCodes.FailToConnect, LogStr);
                        Adviser3_.OnOrderState(BrokerSymbolName, Account, MCOrderID, Order, MTPA_OrdrsStatus.Rejected, 0, 0, 0, string.Empty, LogStr);
                        return MCOrderID;
                    }
                }
            }
            #endregion

            #region [--- 市價單時，檢查目前是否有報價行情 ---]
            MTPA_MCSymbolInfo2 mcSymbolInfo2 = new MTPA_MCSymbolInfo2();
            MCTPTools.MakeMCSymbolInfo2(ref mcSymbolInfo2, BrokerSymbolName);
            WashMachine.SymbolPrice symPrice = null;
            bool _curPriceIsSet = WM.GetCurrentPrice(BrokerSymbolName, out symPrice);

            if (CommonSettings_.IsOrderWaitDataFeed && !_curPriceIsSet && checkIsMTrade(TraderId))
            {
                int MCOrderID = FetchAPOrderID();
                string reject = string.Format("[{0}:{1}]委託拒絕，尚未收到商品({2})行情資料", TraderId, MCOrderID, mcSymbolInfo2.SymbolName);
                WriteLogMsg(MessageLevel.Log, reject);
                checkOrdersDlg_.ExcuteShowMessage(reject);
                Adviser3_.OnMessage(TraderId, MTPA_MessageType.Warning, MTPA_ErrorCodes.InvalidOrder, reject);
                Adviser3_.OnOrderState(BrokerSymbolName, Account, MCOrderID, Order, MTPA_OrdrsStatus.Rejected, 0, 0, 0, string.Empty, reject);
                return MCOrderID;
            }

            double _curPrice = 0;
            if (_curPriceIsSet)
            {
                _curPrice = symPrice.Price;
            }

            WriteLogMsg(MessageLevel.Log, string.Format("[{0}] 市價:{1}", TraderId, _curPrice));
            #endregion

            SNewOrder order = new SNewOrder();
            order.EType_ = (Order.Type == MTPA_OrdrType.OpenPosition) ? OrderEType.NewOpen : OrderEType.Close;
            order.FromEntryAPOrderID_ = Order.FromEntryID;

            bool isMarket = false;
            #region [-- 市價單、限價單、停損單、停損限價單--]
            switch (Order.Category)
            {
                case MTPA_OrdrCtgry.Market:
                    #region [ 市價單 ]
                    WriteLogMsg(MessageLevel.Log, string.Format("[{0}]MC_SOrderPrice(Stop//Limit//Tag):{1}//{2}//{3}", TraderId, Order.StopPrice, Order.LimitPrice, Order.tag));
                    order.PType_ = OrderPType.Market;
                    if (Order.tag > 0 && Order.StopPrice != 0)
                    {
                        order.Price_ = Order.StopPrice;
                        if (Order.LimitPrice != 0)
                        {
                            isMarket = true;
                            order.Price_ = Order.LimitPrice;
                        } 
                    }
                    else if (Order.tag > 0 && Order.LimitPrice != 0)
                    {
                        isMarket = true;
                        order.Price_ = Order.LimitPrice;
                    }
                    else if (_curPriceIsSet)
                    {
                        order.Price_ = _curPrice;
                    }
                    else
                    {
                        WriteLogMsg(MessageLevel.Log, "市價單委託無法取得參考價");
                        order.Price_ = Order.LimitPrice;
                    }
                    WriteLogMsg(MessageLevel.Log, string.Format("[{0}]市價單委託參考價:{1}", TraderId, order.Price_));
                    break;
                    #endregion
                case MTPA_OrdrCtgry.Stop:
                    #region [ 停損單 ]
                    isMarket = true;
                    order.PType_ = OrderPType.StopMarket;
                    order.Price_ = Order.StopPrice;
                    break;
                    #endregion
                case MTPA_OrdrCtgry.StopLimit:
                    #region [ 停損限價單 ]
                    isMarket = true;
                    order.PType_ = OrderPType.StopLimit;
                    order.Price_ = Order.StopPrice;
                    order.StopLimitPrice_ = Order.LimitPrice;
                    break;
                #endregion
                case MTPA_OrdrCtgry.Limit:
                    #region [ 限價單 ]
                    order.PType_ = OrderPType.LimitMarket;
                    order.Price_ = Order.LimitPrice;
                    order.StopLimitPrice_ = Order.StopPrice;
                    break;
                    #endregion
            }
            #endregion
            order.Quantity_ = Order.Quantity;
            order.Side_ = (Order.Action == MTPA_OrdrActn.Buy) ? OrderSide.Buy : OrderSide.Sell;
            //MCSocketCenter中的Account是[營業員-客戶號碼-子帳號]
            int aptraderID = 0;
            if (!string.IsNullOrEmpty(Account))
            {
                TraderAdditionalParams tParam = AdditionalParams as TraderAdditionalParams;
                string[] tmp = Account.Split('-');
                if (tmp.Length >= 3)
                {
                    tParam.BranchID = tmp[0];
                    tParam.AcNo = tmp[1];
                    tParam.SubAcNo = tmp[2];
                }
            }
            else
            {
                TraderAdditionalParams tParam = AdditionalParams as TraderAdditionalParams;
                Account = string.Format("{0}-{1}-{2}", tParam.BranchID, tParam.AcNo, tParam.SubAcNo);
            }

            MCTrader mcTrader;
            if (!MCTraderList.TryGetValue(TraderId, out mcTrader))
            {
                mcTrader = new MCTrader(TraderId);
                MCTraderList.Add(TraderId, mcTrader);
            }

            TraderAdditionalParams taParams = AdditionalParams as TraderAdditionalParams;
            if (string.IsNullOrEmpty(taParams.StrategyName))
            {
                if (this.IsProfessional)
                {
                    taParams.StrategyName = "專業版預設交易模組";
                }
                else
                {
                    taParams.StrategyName = "大眾版預設交易模組";
                }
            }

            aptraderID = mcTrader.tryGetAPTraderID(Account, taParams.StrategyName, mcSymbolInfo2.SymbolName);
            if (!APTrder2MCTrader.ContainsKey(aptraderID) && aptraderID != 0)
            {
                this.Add2Traders(aptraderID, Account, TraderId, this.Acccout2Traders);
                this.Add2Traders(aptraderID, BrokerSymbolName, TraderId, this.BrokerSymbol2Traders);
                APTrder2MCTrader.Add(aptraderID, TraderId);
            }

            string msgReject = string.Empty;
            APTrader trader;
            if (!this.TryGetTrader(aptraderID, out trader))
            {
                trader = this.CreateTrader(aptraderID, taParams, mcSymbolInfo2.SymbolName, ref msgReject);
                if (trader == null)
                {
                    MCNotifyMessageForm_.Execute(
                        msgReject + "\n\n自動交易建立失敗! 此自動交易的委託都將被拒!",
                        "CreateTrader", false);
                    int newMCOrderID = FetchAPOrderID();
                    //從Order中取出序號
                    string _id2 = PlaceOrderNotifyMessage(TraderId, taParams.StrategyName, newMCOrderID, ref order);
                    string mess2 = _id2 + "交易模組參數錯誤: " + msgReject;
                    this.WriteLogMsg(MessageLevel.Debug | MessageLevel.Report, mess2);
                    Adviser3_.OnMessage(TraderId, MTPA_MessageType.Warning, MTPA_ErrorCodes.InvalidOrder, msgReject);
                    Adviser3_.OnOrderState(BrokerSymbolName, Account, newMCOrderID, Order, MTPA_OrdrsStatus.Rejected, 0, 0, 0,
                      string.Empty, msgReject);
                    //通知
                    TraderStrategy descipt = default(TraderStrategy);
                    if (this.TryGetStrategy(taParams.StrategyName, ref descipt))
                    {
                        if (descipt.IsSMSOrderSend || descipt.IsSMSOrderRpt)
                        {
                            this.SendNotifySMS(descipt, mess2);
                        }
                        if (descipt.IsMSNOrderSend || descipt.IsMSNOrderRpt)
                        {
                            this.SendNotifyMSN(descipt, mess2);
                        }
                        if (descipt.IsAPPOrderSend || descipt.IsAPPOrderRpt)
                        {
                            this.SendNotifyAPP(descipt, mess2);
                        }
                    }
                    //拒絕委託
                    return newMCOrderID;
                }
                this.StrategyLog(aptraderID, taParams.StrategyName);
            }

            order.APSymbolID_ = trader.APSymbolID;
            if (trader != null) trader.IsMCSet2MktOrder = isMarket;

            APOrder PlaceOrderAPOrder = null;
            int MCOrderID2 = base.PlaceOrder(trader, ref order, ref PlaceOrderAPOrder, ref msgReject);

            if (!string.IsNullOrEmpty(msgReject))
            {
                Thread thread = new Thread(new ThreadStart(() =>
                {
                    m_InvokeControl.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        Adviser3_.OnOrderState(BrokerSymbolName, Account, MCOrderID2, Order, MTPA_OrdrsStatus.Rejected, 0, 0, 0, string.Empty, msgReject);
                    }));
                }));
                thread.Start();
                string _id = PlaceOrderNotifyMessage(trader,MCOrderID2, ref order);
                WriteErrLogMsg(_id + "Reject: " + msgReject);
            }
            //wash machine for none market price order
            else if (PlaceOrderAPOrder.APOrderType == APOrderType.TX2X)
            {
                if (order.PType_ == OrderPType.StopMarket || order.PType_ == OrderPType.StopLimit || order.PType_ == OrderPType.LimitMarket)
                {
                    if (CommonSettings_.OrderReplacing)
                    {
                        WashOrder m_order = new WashOrder(TraderId, trader.APTraderID, MCOrderID2, MCOrderID2,
                            order, BrokerSymbolName, Account);
                        WM.AddOrders(m_order);
                    }

                    //自動管理OCOGroup
                    //連續修改OCO時會OCO群中有重複單號,會造成誤砍
                    //設定旗標來解開這個問題
                    if (!ocoChang)
                    {
                        m_InvokeControl.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                        {
                            WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]不預掛單回報MC委託成功", aptraderID, MCOrderID2));

                            OnOrderState(trader, BrokerSymbolName, Account, MCOrderID2, MTPA_OrdrsStatus.Connected,
                                PlaceOrderAPOrder.APFilledQuantity, PlaceOrderAPOrder.AvgFillPrice,
                                PlaceOrderAPOrder.LastFillPrice,
                                "",
                                PlaceOrderAPOrder.LastMessage);
                        })
                        );
                    }
                }
            }

            mcTrader.SaveAPOrder(aptraderID, MCOrderID2, BrokerSymbolName, trader.APSymbolID, trader.SymbolKey_);

            m_orders.Add(PlaceOrderAPOrder == null ? MCOrderID2.ToString() : PlaceOrderAPOrder.APOrderID.ToString(), Order);
            APOrder2MCOrder.Add(MCOrderID2, MCOrderID2);
            MCOrder2APOrder.Add(MCOrderID2, MCOrderID2);
            WriteLogMsg(MessageLevel.Log, string.Format("[{1}:{2}]NewOrder： MCTraderId[{0}], APTraderID[{1}], MCOrderID[{2}]", TraderId, aptraderID, MCOrderID2));

            if (trader != null) trader.IsMCSet2MktOrder = true;
            return MCOrderID2;
        }

        void MTPA_ITradingPlugin3.RequestUpdates(MTPA_UpdatableItems _update_cat)
        {
            switch (_update_cat)
            {
                case MTPA_UpdatableItems.OpenPositionUpdates:
                    {
                        foreach (AccRec accrec in AccRecs)
                        {
                            Adviser3_.OnAccountUpdates(accrec.AccKey, MTPA_AccountAttribites.CashLedger, 0);
                            Adviser3_.OnAccountUpdates(accrec.AccKey, MTPA_AccountAttribites.EquityWithLoan, 0);
                            Adviser3_.OnAccountUpdates(accrec.AccKey, MTPA_AccountAttribites.TotalProfitLoss, 0);
                        }

                        if (isLoadGroupAccount)
                        {
                            foreach (string GroupName in AccGroupMods_.ModNames)
                            {
                                string groupKey = string.Format("[-{0}-]", GroupName);
                                Adviser3_.OnAccountUpdates(groupKey, MTPA_AccountAttribites.CashLedger, 0);
                                Adviser3_.OnAccountUpdates(groupKey, MTPA_AccountAttribites.EquityWithLoan, 0);
                                Adviser3_.OnAccountUpdates(groupKey, MTPA_AccountAttribites.TotalProfitLoss, 0);
                            }
                        }
                    }
                    break;
                case MTPA_UpdatableItems.PendingOrderUpdates:
                    {
                        PositionUpdata();
                    }                    
                    break;
            }
        }

        private int checkIsClose(string _sym, string account, int orderQty)
        {
            try
            {
                SortedList<string, PositionInfo> positions = new SortedList<string, PositionInfo>();
                List<string> traderTags = null;
                BrokerSymbol2Traders.TryGetValue(_sym, out traderTags);
                if (traderTags != null)
                {
                    foreach (string IDs in traderTags)
                    {
                        string[] idParts = IDs.Split('|');
                        MCTrader _mt = null;
                        if (MCTraderList.TryGetValue(int.Parse(idParts[0]), out _mt))
                        {
                            ApTraderInfo apinfo = null;
                            if (_mt.APTraderInfos.TryGetValue(int.Parse(idParts[1]), out apinfo))
                            {
                                PositionInfo p = null;
                                if (apinfo.Account == account && apinfo.PositionInfos.TryGetValue(_sym, out p))
                                {
                                    string positionKey = string.Format("{0},{1}", apinfo.Account, _sym);
                                    PositionInfo sumPosition = null;
                                    if (!positions.TryGetValue(positionKey, out sumPosition))
                                    {
                                        sumPosition = new PositionInfo();
                                        sumPosition.BrokerSymbolName = _sym;
                                        sumPosition.BigPointValue = p.BigPointValue;
                                        positions.Add(positionKey, sumPosition);
                                    }
                                    sumPosition.Position += p.Position;
                                    sumPosition.totalAmount_ += p.totalAmount_;
                                    sumPosition.CurrentPrice = p.CurrentPrice;
                                }
                            }
                        }
                    }
                }
                PositionInfo accountPosition = null;
                if (positions.TryGetValue(string.Format("{0},{1}", account, _sym), out accountPosition))
                {
                    if (accountPosition.Position != 0)
                    {
                        if (Math.Sign(orderQty) != Math.Sign(accountPosition.Position))
                        {
                            if (Math.Abs((double)orderQty / accountPosition.Position) == 1)
                            {
                                return 1;
                            }
                            else if (Math.Abs((double)orderQty / accountPosition.Position) == 2)
                            {
                                return 2;
                            }
                        }
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                WriteLogMsg(MessageLevel.Log, string.Format("平倉單檢查Exception：{0}", ex.Message));
            }
            return 0;
        }


        private bool checkIsMTrade(int MCTraderID)
        {
            if (MCTraderID > -100 && MCTraderID <= -1)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 重洗行情機
        /// </summary>
        public override void CleanWashMachineDisableOrders()
        {
            CleanWashMachineDisableOrders("All");
        }
        /// <summary>
        /// 重洗行情機 可先選擇要刪除的--市場類別
        /// </summary>
        public override void CleanWashMachineDisableOrders(string strMarket)
        {
            WriteLogMsg(MessageLevel.Log, "清除洗價機委託(MCTP_)" + strMarket);
            if (WM != null)
                WM.CleanDisableOrders(strMarket);
        }
        MTPA_SOrder3 getOrder(string id)
        {
            MTPA_SOrder3 retorder;
            m_orders.TryGetValue(id, out retorder);
            return retorder;
        }

        public SNewOrder SOrder3ConventToSNewOrder(MTPA_SOrder3 Order,string BrokerSymbolName)
        {
            SNewOrder order = new SNewOrder();
            order.EType_ = (Order.Type == MTPA_OrdrType.OpenPosition) ? OrderEType.NewOpen : OrderEType.Close;
            order.FromEntryAPOrderID_ = Order.FromEntryID;
            
            MTPA_MCSymbolInfo2 mcSymbolInfo2 = new MTPA_MCSymbolInfo2();
            MCTPTools.MakeMCSymbolInfo2(ref mcSymbolInfo2, BrokerSymbolName);
            WashMachine.SymbolPrice symPrice = null;

            bool _curPriceIsSet = WM.GetCurrentPrice(BrokerSymbolName, out symPrice);

            double _curPrice = 0;
            if (_curPriceIsSet)
            {
                _curPrice = symPrice.Price;
            }

            WriteLogMsg(MessageLevel.Log, string.Format("市價:{0}", _curPrice));

            switch (Order.Category)
            {
                case MTPA_OrdrCtgry.Market:
                    order.PType_ = OrderPType.Market;
                    if (Order.StopPrice != 0)
                    {
                        order.Price_ = Order.StopPrice;
                    }
                    else if (Order.LimitPrice != 0)
                    {
                        order.Price_ = Order.LimitPrice;
                    }
                    else if (_curPriceIsSet)
                    {
                        order.Price_ = _curPrice;
                    }
                    else
                    {
                        WriteLogMsg(MessageLevel.Log, "市價單委託無法取得參考價");
                        order.Price_ = Order.LimitPrice;
                    }
                    WriteLogMsg(MessageLevel.Log, string.Format("市價單委託參考價:{0}", order.Price_));
                    break;
                case MTPA_OrdrCtgry.Stop:
                    order.PType_ = OrderPType.StopMarket;
                    order.Price_ = Order.StopPrice;
                    break;
                case MTPA_OrdrCtgry.StopLimit:
                    order.PType_ = OrderPType.StopLimit;
                    order.Price_ = Order.StopPrice;
                    order.StopLimitPrice_ = Order.LimitPrice;
                    break;
                case MTPA_OrdrCtgry.MarketIfTouched:
                    order.PType_ = OrderPType.Market;
                    order.Price_ = Order.LimitPrice;
                    order.StopLimitPrice_ = Order.StopPrice;
                    break;
                case MTPA_OrdrCtgry.Limit:
                default:
                    order.PType_ = OrderPType.LimitMarket;
                    order.Price_ = Order.LimitPrice;
                    break;
            }
            order.Quantity_ = Order.Quantity;

            return order;
        }

        public void AccoutUpdata()
        {
            if (Adviser3_ == null)
            {
                return;
            }
            foreach (AccRec accrec in AccRecs)
            {
                Adviser3_.OnAccountUpdates(accrec.AccKey, MTPA_AccountAttribites.CashLedger, 0);
                Adviser3_.OnAccountUpdates(accrec.AccKey, MTPA_AccountAttribites.EquityWithLoan, 0);
                double openPL_ = 0;
                List<string> traderTags = null;
                Acccout2Traders.TryGetValue(accrec.AccKey, out traderTags);
                if (traderTags != null)
                {
                    foreach (string IDs in traderTags)
                    {
                        string[] idParts = IDs.Split('|');
                        MCTrader _mt = null;
                        if (MCTraderList.TryGetValue(int.Parse(idParts[0]), out _mt))
                        {
                            ApTraderInfo apinfo = null;
                            if (_mt.APTraderInfos.TryGetValue(int.Parse(idParts[1]), out apinfo))
                            {
                                foreach (PositionInfo p in apinfo.PositionInfos.Values)
                                {
                                    openPL_ += p.OpenPL;
                                }
                            }
                        }
                    }
                }
                Adviser3_.OnAccountUpdates(accrec.AccKey, MTPA_AccountAttribites.TotalProfitLoss, openPL_);
            }
        }

        public void PositionUpdata()
        {
            SortedList<string, PositionInfo> positions = new SortedList<string, PositionInfo>();

            foreach (MCTrader mtrader in MCTraderList.Values)
            {
                foreach (ApTraderInfo apinfo in mtrader.APTraderInfos.Values)
                {
                    foreach (KeyValuePair<string, PositionInfo> position in apinfo.PositionInfos)
                    {
                        string positionKey = string.Format("{0},{1}", apinfo.Account, position.Key);
                        PositionInfo sumPosition = null;
                        if (!positions.TryGetValue(positionKey, out sumPosition))
                        {
                            sumPosition = new PositionInfo();
                            sumPosition.BrokerSymbolName = position.Key;
                            sumPosition.BigPointValue = position.Value.BigPointValue;
                            positions.Add(positionKey, sumPosition);
                        }
                        sumPosition.Position += position.Value.Position;
                        sumPosition.totalAmount_ += position.Value.totalAmount_;
                        sumPosition.CurrentPrice = position.Value.CurrentPrice;
                    }
                }
            }
            
            foreach (KeyValuePair<string, PositionInfo> p in positions)
            {
                string[] strs = p.Key.Split(',');
                if (strs.Length >= 2)
                {
                    Adviser3_.OnMarketPosition(strs[1], strs[0], p.Value.Position, p.Value.AvgPrice);
                    Adviser3_.OnPositionUpdates(strs[1], strs[0], MTPA_PositionAttribites.OpenPL, p.Value.OpenPL);
                }
            }

        }
        public void PositionUpdata(string _sym)
        {
            SortedList<string, PositionInfo> positions = new SortedList<string, PositionInfo>();
            List<string> traderTags = null;
            BrokerSymbol2Traders.TryGetValue(_sym, out traderTags);
            if (traderTags != null)
            {
                foreach (string IDs in traderTags)
                {
                    string[] idParts = IDs.Split('|');
                    MCTrader _mt = null;
                    if (MCTraderList.TryGetValue(int.Parse(idParts[0]), out _mt))
                    {
                        ApTraderInfo apinfo = null;
                        if (_mt.APTraderInfos.TryGetValue(int.Parse(idParts[1]), out apinfo))
                        {
                            PositionInfo p = null;
                            if (apinfo.PositionInfos.TryGetValue(_sym, out p))
                            {
                                string positionKey = string.Format("{0},{1}", apinfo.Account, _sym);
                                PositionInfo sumPosition = null;
                                if (!positions.TryGetValue(positionKey, out sumPosition))
                                {
                                    sumPosition = new PositionInfo();
                                    sumPosition.BrokerSymbolName = _sym;
                                    sumPosition.BigPointValue = p.BigPointValue;
                                    positions.Add(positionKey, sumPosition);
                                }
                                sumPosition.Position += p.Position;
                                sumPosition.totalAmount_ += p.totalAmount_;
                                sumPosition.CurrentPrice = p.CurrentPrice;
                            }
                        }
                    }
                }
                foreach (KeyValuePair<string, PositionInfo> p in positions)
                {
                    string[] strs = p.Key.Split(',');
                    if (strs.Length >= 2)
                    {
                        Adviser3_.OnMarketPosition(strs[1], strs[0], p.Value.Position, p.Value.AvgPrice);
                        Adviser3_.OnPositionUpdates(strs[1], strs[0], MTPA_PositionAttribites.OpenPL, p.Value.OpenPL);
                        WriteLogMsg(MessageLevel.Log, string.Format("PositionUpdataSym:{0}_{1}_Position={2}_AvgPrice={3}_OpenPL={4}_CurrPrice={5}",
                        strs[1], strs[0], p.Value.Position, p.Value.AvgPrice, p.Value.OpenPL, p.Value.CurrentPrice));
                    }
                }
            }
        }

        public void RTUpdate(string _sym, double _price)
        {
            if (Adviser3_ == null)
            {
                return;
            }
            SortedList<string, PositionInfo> positions = new SortedList<string, PositionInfo>();

            List<string> traderTags = null;
            BrokerSymbol2Traders.TryGetValue(_sym, out traderTags);
            if (traderTags != null)
            {
                foreach (string IDs in traderTags)
                {
                    string[] idParts = IDs.Split('|');
                    MCTrader _mt = null;
                    if (MCTraderList.TryGetValue(int.Parse(idParts[0]), out _mt))
                    {
                        ApTraderInfo apinfo = null;
                        if (_mt.APTraderInfos.TryGetValue(int.Parse(idParts[1]), out apinfo))
                        {
                            PositionInfo p = null;
                            if (apinfo.PositionInfos.TryGetValue(_sym, out p))
                            {
                                p.CurrentPrice = _price;
                                string positionKey = string.Format("{0},{1}", apinfo.Account, _sym);
                                PositionInfo sumPosition = null;
                                if (!positions.TryGetValue(positionKey, out sumPosition))
                                {
                                    sumPosition = new PositionInfo();
                                    sumPosition.BrokerSymbolName = _sym;
                                    sumPosition.BigPointValue = p.BigPointValue;
                                    positions.Add(positionKey, sumPosition);
                                }
                                sumPosition.Position += p.Position;
                                sumPosition.totalAmount_ += p.totalAmount_;
                                sumPosition.CurrentPrice = p.CurrentPrice;
                                apinfo.AccountOpenPL += p.OpenPL;
                            }
                        }
                    }
                }
                foreach (KeyValuePair<string, PositionInfo> p in positions)
                {
                    string[] strs = p.Key.Split(',');
                    if (strs.Length >= 2)
                    {
                        Adviser3_.OnMarketPosition(strs[1], strs[0], p.Value.Position, p.Value.AvgPrice);
                        Adviser3_.OnPositionUpdates(strs[1], strs[0], MTPA_PositionAttribites.OpenPL, p.Value.OpenPL);
                    }
                }
            }
        }

        public override void OnOrderReject(APTrader trader, bool isAPOrderChanged, APOrder apOrder, BrokerOrder border)
        {
            bool isModify = chkIsChgOrder(apOrder.APOrderID);
            if ((isAPOrderChanged) || isModify)
            {
                this.OnOrderState(trader, apOrder.APSymbolID, border.AccRec.AccKey, apOrder.APOrderID, MTPA_OrdrsStatus.Rejected,
                    apOrder.APFilledQuantity, apOrder.AvgFillPrice, apOrder.LastFillPrice, border.OrderNo + "-" + border.AmendOrderKey, border.LastMessage);
            }
            base.OnOrderReject(trader, isAPOrderChanged, apOrder, border);
        }
        public override void OnOrderSubmitted(APTrader trader, bool isAPOrderChanged, APOrder apOrder, BrokerOrder border)
        {
            try
            {
                WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]OnOrderSubmited", trader.APTraderID, apOrder.APOrderID));
                bool isModify = chkIsChgOrder(apOrder.APOrderID);
                if ((isAPOrderChanged) || isModify)
                {
                    this.OnOrderState(trader, apOrder.APSymbolID, border.AccRec.AccKey, apOrder.APOrderID, MTPA_OrdrsStatus.Connected,
                        apOrder.APFilledQuantity, apOrder.AvgFillPrice, apOrder.LastFillPrice, border.OrderNo + "-" + border.AmendOrderKey, border.LastMessage);
                }
                int MCOrderID2 = 0;
                APOrder2MCOrder.TryGetValue(apOrder.APOrderID, out MCOrderID2);
                WM.setkDisableOrderState(MCOrderID2, WashOrderStatus.Submitted);

                base.OnOrderSubmitted(trader, isAPOrderChanged, apOrder, border);
            }
            catch (Exception ex)
            {
                WriteLogMsg(MessageLevel.Log,
                    string.Format("[{0}:{1}]OnOrderSubmitted Exception={2}",
                    trader.APTraderID, apOrder.APOrderID, ex.Message));
            }
        }
        public override void OnOrderCanceled(APTrader trader, bool isAPOrderChanged, APOrder apOrder, BrokerOrder border,
            int thisCanceled)
        {
            int APOrderID = apOrder.APOrderID;
            int MCOrderID2 = 0;
            bool isModify = false;
            APOrder2MCOrder.TryGetValue(APOrderID, out MCOrderID2);
            ModifyOrderState.TryGetValue(MCOrderID2, out isModify);
            WashOrderStatus wcState;
            WM.chkDisableOrderState(MCOrderID2, out wcState);
            bool isNotfillOrder = wcState < WashOrderStatus.TriggeredPRICE;
            WriteLogMsg(MessageLevel.Log,
                string.Format("[{0}:{1}]Is ModifyOrder={2} | DisableOrderState={3} ",
                trader.APTraderID, apOrder.APOrderID, isModify, wcState.ToString()));

            if (isAPOrderChanged && !isModify)
            {
                if (isNotfillOrder)
                {
                    OnOrderState(trader, apOrder.APSymbolID, (border == null) ? "" : border.AccRec.AccKey, apOrder.APOrderID, apOrder.APFilledQuantity != 0 ? MTPA_OrdrsStatus.PartialFilled : MTPA_OrdrsStatus.Canceled,
                        apOrder.APFilledQuantity, apOrder.AvgFillPrice,
                        apOrder.LastFillPrice, (border == null) ? "" : border.OrderNo + "-" + border.AmendOrderKey, (border == null) ? "" : border.LastMessage);
                }
            }
            WM.setkDisableOrderState(MCOrderID2, WashOrderStatus.Canceled);

            base.OnOrderCanceled(trader, isAPOrderChanged, apOrder, border, thisCanceled);
            WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}] isAPOrderChanged:{2} | this Canceled x{3} | APOrder WorkedLeaveQty x{4} | ",
                apOrder.Owner.APTraderID, MCOrderID2, isAPOrderChanged.ToString(), thisCanceled, apOrder.WorkLeavesQty));

            if (MCOrder2APOrder.ContainsKey(MCOrderID2) == true
                && isModify !=false
                && wcState < WashOrderStatus.TriggeredTIME
                && isAPOrderChanged != false
                )
            {
                if (apOrder.WorkLeavesQty > 0 && apOrder.APOrderType != APOrderType.APOrderType_Trigger)
                    return;
                APOrder Orig_aporder = apOrder;
                SNewOrder Orig_order = apOrder.AfterChgSOrder;
                if (apOrder.AfterChgQty > 0)
                    Orig_order.Quantity_ = apOrder.AfterChgQty;

                string msgReject = "";
                int newAPOrderID = trader.PlaceOrder(ref Orig_order, ref apOrder, ref msgReject);
                WriteLogMsg(MessageLevel.Log,
                    string.Format("[{0}:{1}][{2}]ModifyOrder SendNewOrder:MCOrderID={3},OldAPOrderID={2},newAPOrderID={1}",
                        trader.APTraderID, newAPOrderID, APOrderID, MCOrderID2));

                if (string.IsNullOrEmpty(msgReject))
                {
                    if (MCOrderID2 != 0)
                    {
                        APOrder2MCOrder.Add(newAPOrderID, MCOrderID2);
                        int _tmp;
                        if (MCOrder2APOrder.TryGetValue(MCOrderID2, out _tmp))
                        {
                            MCOrder2APOrder.Remove(MCOrderID2);
                            MCOrder2APOrder.Add(MCOrderID2, newAPOrderID);
                        }
                        else
                        {
                            MCOrder2APOrder.Add(MCOrderID2, newAPOrderID);
                        }
                    }
                    else
                    {
                        APOrder2MCOrder.Add(newAPOrderID, newAPOrderID);
                    }
                }
                else
                {
                    Thread thread = new Thread(new ThreadStart(() =>
                    {
                        m_InvokeControl.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                        {
                            OnOrderState(trader, Orig_aporder.APSymbolID, (border == null) ? "" : border.AccRec.AccKey, Orig_aporder.APOrderID,
                                Orig_aporder.APFilledQuantity != 0 ? MTPA_OrdrsStatus.PartialFilled : MTPA_OrdrsStatus.Canceled,
                                Orig_aporder.APFilledQuantity, Orig_aporder.AvgFillPrice,
                                Orig_aporder.LastFillPrice, (border == null) ? "" : border.OrderNo + "-" + border.AmendOrderKey, (border == null) ? "" : border.LastMessage);
                        }));
                    }));
                    thread.Start();
                }

                ModifyStateChange(trader.APTraderID, MCOrderID2, false);
            }
            else if (wcState == WashOrderStatus.Submitted)
            {
                if (!isModify)
                {
                    OnOrderState(trader, apOrder.APSymbolID, (border == null) ? "" : border.AccRec.AccKey, apOrder.APOrderID, apOrder.APFilledQuantity != 0 ? MTPA_OrdrsStatus.PartialFilled : MTPA_OrdrsStatus.Canceled,
                             apOrder.APFilledQuantity, apOrder.AvgFillPrice,
                             apOrder.LastFillPrice, (border == null) ? "" : border.OrderNo + "-" + border.AmendOrderKey, (border == null) ? "" : border.LastMessage);
                }
                if (isModify)
                {
                    ModifyStateChange(trader.APTraderID, MCOrderID2, false);
                }
            }
            WriteLogMsg(MessageLevel.Log, string.Format("洗價機中的委託： {0}", WM.getCurrentOrders()));
        }
        public override void OnOrderFilled(APTrader trader, bool isAPOrderChanged, APOrder apOrder, BrokerOrder border,
            int thisFilled, double thisFilledAmount)
        {
            int MCOrderID = 0;
            bool isModify = chkIsModifyChgOrder(apOrder.APOrderID, out MCOrderID);
            string symbol = "";

            double lastPrice = thisFilledAmount;
            // 如果洗價機有收到就不行要再收, 但是否要刪除就不一定了
            // 刪除有兩個地方: completed + cancelled

            WM.setkDisableOrderState(MCOrderID, apOrder.OrderStatus==APOrderStatus.Completed?WashOrderStatus.Filled: WashOrderStatus.PartialFill);

            double LastFillPrice = 0;
            double AvgFillPrice = 0;
            if (apOrder.LastFillPrice == 0 || (apOrder.AvgFillPrice == 0 && apOrder.APOrderType == APOrderType.TX1) )
            {
                WashMachine.SymbolPrice symbolprice = null;
                
                string ss = "";
                if (TryGetRtSymbols(apOrder.APSymbolID, out ss))
                {
                    string[] s = ss.Split(',');
                    if (WM.GetCurrentPrice(s[0], out symbolprice))
                    {
                        LastFillPrice = apOrder.LastFillPrice == 0 ? symbolprice.Price : apOrder.LastFillPrice;
                        AvgFillPrice = apOrder.AvgFillPrice == 0 ? symbolprice.Price : apOrder.AvgFillPrice;
                    }
                    else
                    {
                        LastFillPrice = apOrder.LastFillPrice;
                        AvgFillPrice = apOrder.AvgFillPrice;
                    }
                }
                else
                {
                    LastFillPrice = apOrder.LastFillPrice;
                    AvgFillPrice = apOrder.AvgFillPrice;
                }
            }
            else
            {
                LastFillPrice = apOrder.LastFillPrice;
                AvgFillPrice = apOrder.AvgFillPrice;
            }

            WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}] isAPOrderChanged:{2} | this Filledx{3} | APOrder WorkedLeaveQtyx{4} | ",
                apOrder.Owner.APTraderID, MCOrderID, isAPOrderChanged.ToString(), thisFilled, apOrder.WorkLeavesQty));

            if (isAPOrderChanged || isModify)
            {
                this.OnOrderState(trader, apOrder.APSymbolID, border.AccRec.AccKey, apOrder.APOrderID,
                        apOrder.APFilledQuantity < apOrder.OrigQuantity ? MTPA_OrdrsStatus.PartialFilled : MTPA_OrdrsStatus.Filled,
                        apOrder.APFilledQuantity, AvgFillPrice, LastFillPrice, border.OrderNo + "-" + border.AmendOrderKey, border.LastMessage);

                int tMCtraderID = 0;
                MCTrader _mt = null;
                APTrder2MCTrader.TryGetValue(trader.APTraderID, out tMCtraderID);
                try
                {
                    if (MCTraderList.TryGetValue(tMCtraderID, out _mt))
                    {
                        ApTraderInfo apinfo = null;
                        if (_mt.APTraderInfos.TryGetValue(trader.APTraderID, out apinfo))
                        {
                            if (apinfo.MCOrderIDstoSymbol.TryGetValue(MCOrderID, out symbol))
                            {
                                PositionInfo p = null;
                                if (!apinfo.PositionInfos.TryGetValue(symbol, out p))
                                {
                                    p = new PositionInfo();
                                    p.BrokerSymbolName = symbol;
                                    p.CurrentPrice = apOrder.AvgFillPrice == 0 ? AvgFillPrice : apOrder.AvgFillPrice;
                                    apinfo.PositionInfos.Add(symbol, p);
                                }
                                if (p != null)
                                {
                                    MTPA_SOrder3 Corder;
                                    m_orders.TryGetValue(MCOrderID.ToString(), out Corder);

                                    int prevPosition = p.Position;
                                    p.CurrentPrice = apOrder.AvgFillPrice == 0 ? AvgFillPrice : apOrder.AvgFillPrice;
                                    p.Position += (Corder.Action == MTPA_OrdrActn.Buy) ? thisFilled : -thisFilled;

                                    if (prevPosition * p.Position <= 0)
                                    {
                                        p.totalAmount_ = 0;
                                        thisFilledAmount = thisFilledAmount * System.Math.Abs(p.Position) / thisFilled;
                                    }

                                    p.totalAmount_ += (Corder.Action == MTPA_OrdrActn.Buy) ? thisFilledAmount : -thisFilledAmount;
                                }
                            }
                        }
                    }
                    else
                    {
                        string mess = string.Format("[{0}:{1}]MCTrader({2}) is Null:{3},",
                            trader.APTraderID, apOrder.APOrderID,
                            tMCtraderID, _mt == null);
                        this.WriteLogMsg(MessageLevel.Log, mess);
                    }
                    if (!string.IsNullOrEmpty(symbol))
                    {
                        WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}] OnOrderFill PositionUpdata", trader.APTraderID, apOrder.APOrderID));
                        PositionUpdata(symbol);
                        AccoutUpdata();
                    }
                    else
                    {
                        WriteLogMsg(MessageLevel.Log,
                            string.Format ("[{0}:{1}] OnOrderFill PositionUpdata fail,BrokerSymbolName is null",
                            trader.APTraderID, apOrder.APOrderID));
                    }
                }
                catch (Exception ex)
                {
                    WriteLogMsg(MessageLevel.Log, "OnOrderFilled excetion" + ex.Message);
                }
                OCOOrder _order = null;
                if (ocoGroupOrders.tryGetOCOOrder(MCOrderID, out _order) && (_order.State == SMARTOCO_OrderState.Filled && apOrder.OrderStatus == APOrderStatus.Completed))
                {
                    m_InvokeControl.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                        {
                            WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]OCO單成交，取消同組單", trader.APTraderID, apOrder.APOrderID));
                            List<OCOOrder> delList = ocoGroupOrders.GetCancelOrderList(MCOrderID);
                            if (delList != null)
                            {
                                foreach (OCOOrder item in delList)
                                {
                                    if (!item.isConnvertToMarket)
                                    {
                                        ((MTPA_ITradingPlugin)this).CancelOrder(item.MCTraderID, item.MCOrderID);
                                    }
                                }
                            }
                        }));
                }
            }

            base.OnOrderFilled(trader, isAPOrderChanged, apOrder, border, thisFilled, lastPrice);
        }

        public override void OnOrderTDayChanged(APTrader trader, bool isAPOrderChanged, APOrder apOrder, BrokerOrder border, int thisWorkingQty)
        {
            if (isAPOrderChanged && thisWorkingQty > 0)
            {
                OnOrderState(trader, apOrder.APSymbolID, border.AccRec.AccKey, apOrder.APOrderID, MTPA_OrdrsStatus.Canceled,
                    apOrder.APFilledQuantity, apOrder.AvgFillPrice, apOrder.LastFillPrice, border.OrderNo + "-" + border.AmendOrderKey, border.LastMessage);
            }
            base.OnOrderTDayChanged(trader, isAPOrderChanged, apOrder, border, thisWorkingQty);
        }
        /// <summary>
        /// 委託狀態更新
        /// </summary>
        /// <param name="trader"></param>
        /// <param name="BrokerSymbolName"></param>
        /// <param name="Account"></param>
        /// <param name="APOrderID"></param>
        /// <param name="Status"></param>
        /// <param name="FilledContracts"></param>
        /// <param name="AvgFillPrice"></param>
        /// <param name="LastFillPrice"></param>
        /// <param name="_broker_specific_order_id"></param>
        /// <param name="_error_msg"></param>
        public void OnOrderState(APTrader trader, string BrokerSymbolName,
            string Account, int APOrderID, MTPA_OrdrsStatus Status,
            int FilledContracts, double AvgFillPrice, double LastFillPrice,
            string _broker_specific_order_id, string _error_msg
            )
        {
            WriteLogMsg(MessageLevel.Log,
                string.Format("[{0}:{1}]回報MC委託狀態更新：{2}_ThreadID:{3}",
                trader.APTraderID, APOrderID, Status, System.Threading.Thread.CurrentThread.ManagedThreadId));

            int APTraderID = 0;
            int MCOrderID = 0;
            APOrder2MCOrder.TryGetValue(APOrderID, out MCOrderID);

            string _BrokerSymbolName = BrokerSymbolName;
            MTPA_SOrder3 Order;
            Order = new MTPA_SOrder3();
            m_orders.TryGetValue(MCOrderID.ToString(), out Order);
            string _Account = "";
            int MCTraderID = 0;
            MCTrader _mt = null;
            if (APTrder2MCTrader.TryGetValue(trader.APTraderID, out MCTraderID))
            {
                if (MCTraderList.TryGetValue(MCTraderID, out _mt))
                {
                    ApTraderInfo apinfo = null;
                    if (_mt.APTraderInfos.TryGetValue(trader.APTraderID, out apinfo))
                    {
                        if (apinfo.MCOrderIDstoSymbol.TryGetValue(MCOrderID, out _BrokerSymbolName))
                        {
                            _Account = apinfo.Account;
                        }
                    }
                }
            }
            _Account = string.IsNullOrEmpty(_Account) ? Account : _Account;

            SMARTOCO_OrderState tmpstate = default(SMARTOCO_OrderState);
            switch (Status)
            {
                case MTPA_OrdrsStatus.Connected:
                    tmpstate = SMARTOCO_OrderState.Connected;
                    break;
                case MTPA_OrdrsStatus.Rejected:
                    tmpstate = SMARTOCO_OrderState.Rejected;
                    break;
                case MTPA_OrdrsStatus.Canceled:
                    tmpstate = SMARTOCO_OrderState.Canceled;
                    break;
                case MTPA_OrdrsStatus.PartialFilled:
                    tmpstate = SMARTOCO_OrderState.PartialFilled;
                    break;
                case MTPA_OrdrsStatus.Filled:
                    tmpstate = SMARTOCO_OrderState.Filled;
                    break;
            }
            //修正SMARTOCO回報
            if (SMARTOCOGroupOpen)
            {
                if (OCOGroup_IDs.TryGetValue(MCOrderID, out APTraderID))
                {
                    OCOOrder _order = null;
                    if (ocoGroupOrders.chkOCOisModify(MCOrderID) && Status == MTPA_OrdrsStatus.Canceled)
                    {
                        WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]OCO單Modify取消不回報", trader.APTraderID, APOrderID));
                        return;
                    }
                    if (ocoGroupOrders.SendedOrders.TryGetValue(MCOrderID, out _order))
                    {
                        WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}][OCOSN:{2}] OCO Order StateChange is {3}", trader.APTraderID, APOrderID, _order.SN, tmpstate.ToString()));
                        _order.setState(tmpstate);
                    }
                    Adviser3_.OnOrderState2(_BrokerSymbolName, _Account, MCOrderID, Order, Status, FilledContracts, AvgFillPrice, LastFillPrice, _broker_specific_order_id, _error_msg, APTraderID.ToString());
                }
                else
                {
                    WriteLogMsg(MessageLevel.Log, string.Format("@{0}/{1}/{2}/{3}/{4}/{5}/{6}/{7}/{8}/{9}", _BrokerSymbolName, _Account, MCOrderID, Order.LimitPrice, Order.StopPrice,
                        Status, FilledContracts, AvgFillPrice, LastFillPrice, _broker_specific_order_id, _error_msg));
                    Adviser3_.OnOrderState(_BrokerSymbolName, _Account, MCOrderID, Order, Status, FilledContracts, AvgFillPrice, LastFillPrice, _broker_specific_order_id, _error_msg);
                    WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]回報MC結束", trader.APTraderID, APOrderID));
                }
            }
            else
            {
                WriteLogMsg(MessageLevel.Log, string.Format("@{0}/{1}/{2}/{3}/{4}/{5}/{6}/{7}/{8}/{9}",
                    _BrokerSymbolName, _Account, MCOrderID, Order.LimitPrice, Order.StopPrice, Status, FilledContracts, AvgFillPrice,
                        LastFillPrice, _broker_specific_order_id, _error_msg));
                Adviser3_.OnOrderState(_BrokerSymbolName, _Account, MCOrderID, Order, Status,
                 FilledContracts, AvgFillPrice, LastFillPrice, _broker_specific_order_id, _error_msg);
                WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]回報MC結束", trader.APTraderID, APOrderID));
            }

        }

        private void printOCOContent(int TraderID)
        {
            string uppercontent = "UpperOrders：";
            string lowercontent = "LowerOrders：";
            string pttUpperContent = "TradeThroughOrders_Upper：";
            string pttLowercontent = "TradeThroughOrders_Lower：";
            string sendOrderContent = "SendOrders：";

            foreach (OCOOrder item in ocoGroupOrders.UpperOrders_)
            {
                uppercontent += OCOGroupOrders.ocoContent(item);
            }
            foreach (OCOOrder item in ocoGroupOrders.LowerOrders_)
            {
                lowercontent += OCOGroupOrders.ocoContent(item);
            }
            foreach (OCOOrder item in ocoGroupOrders.UpperSendOrders)
            {
                pttUpperContent += OCOGroupOrders.ocoContent(item);
            }
            foreach (OCOOrder item in ocoGroupOrders.LowerSendOrders)
            {
                pttLowercontent += OCOGroupOrders.ocoContent(item);
            }
            foreach (OCOOrder item in ocoGroupOrders.SendOrders)
            {
                sendOrderContent += OCOGroupOrders.ocoContent(item);
            }
            WriteLogMsg(MessageLevel.Log, string.Format("[{0}]{1}", TraderID, uppercontent));
            WriteLogMsg(MessageLevel.Log, string.Format("[{0}]{1}", TraderID, lowercontent));
            WriteLogMsg(MessageLevel.Log, string.Format("[{0}]{1}", TraderID, pttUpperContent));
            WriteLogMsg(MessageLevel.Log, string.Format("[{0}]{1}", TraderID, pttLowercontent));
            WriteLogMsg(MessageLevel.Log, string.Format("[{0}]{1}", TraderID, sendOrderContent));
            ocoGroupOrders.cleanOrders();
        }

        private string SOrder3Content(MTPA_SOrder3 sorder)
        {
            string type = string.Empty;
            string price = "0";
            int Qty = sorder.Quantity;
            string EntryExit = sorder.Type == MTPA_OrdrType.OpenPosition ? "Entry" : "Exit";
            switch (sorder.Category)
            {
                case MTPA_OrdrCtgry.Market:
                    type = "Market";
                    price = "市價";
                    break;
                case MTPA_OrdrCtgry.Limit:
                    type = "限價";
                    price = sorder.LimitPrice.ToString();
                    break;
                case MTPA_OrdrCtgry.Stop:
                    type = "停止";
                    price = sorder.StopPrice.ToString();
                    break;
                case MTPA_OrdrCtgry.StopLimit:
                    type = "停止限價";
                    price = sorder.StopPrice.ToString() + "/" + sorder.LimitPrice.ToString();
                    break;
            }
            return string.Format(" {0} {1} {2}x{3}  {4}| ",
                (sorder.Action == MTPA_OrdrActn.Buy) ? "B" : "S",
                type, price, Qty, EntryExit);

        }
        private void OCOVirtualOnOrderState(int TraderID, int MCOrederID, OCOOrder ocoOrder, MTPA_OrdrsStatus state)
        {
            string type = string.Empty;
            string price = "0";
            int Qty = ocoOrder.SOrder3.Quantity;
            switch (ocoOrder.SOrder3.Category)
            {
                case MTPA_OrdrCtgry.Market:
                    type = "Market";
                    price = "市價";
                    break;
                case MTPA_OrdrCtgry.Limit:
                    type = "限價";
                    price = ocoOrder.SOrder3.LimitPrice.ToString();
                    break;
                case MTPA_OrdrCtgry.Stop:
                    type = "停止";
                    price = ocoOrder.SOrder3.StopPrice.ToString();
                    break;
                case MTPA_OrdrCtgry.StopLimit:
                    type = "停止限價";
                    price = ocoOrder.SOrder3.StopPrice.ToString() + "/" + ocoOrder.SOrder3.LimitPrice.ToString();
                    break;
            }

            string msg = string.Empty;
            MTPA_MCSymbolInfo2 symbol = new MTPA_MCSymbolInfo2();
            MCTPTools.MakeMCSymbolInfo2(ref symbol, ocoOrder.BrokerSymbolName_);

            if (state == MTPA_OrdrsStatus.Connected)
            {
                 msg = string.Format("[{0}:{1}][SN:{2}]PlaceOrder({3} ${4}{5}x{6} {7}  OCO單虛擬回報委託成功", TraderID, MCOrederID,
                 ocoOrder.SN,
          ocoOrder.SOrder3.Action == MTPA_OrdrActn.Buy ? "B" : "S", price, type, Qty, ocoOrder.SOrder3.Type == MTPA_OrdrType.OpenPosition ? "Entry" : "Exit");
                ocoOrder.setState(SMARTOCO_OrderState.Submitted);
                Adviser3_.OnOrderState2(ocoOrder.BrokerSymbolName_, ocoOrder.Account, MCOrederID, ocoOrder.SOrder3, MTPA_OrdrsStatus.Connected, 0, 0, 0, ""
                    , "OCO虛擬回報委託成功", TraderID.ToString());
            }
            else
            {
                msg = string.Format("MC Canceled: [{0}:{1}][SN:{2}][{3}/{4}/{5}]委託刪單{6}  OCO單虛擬回報已刪單", TraderID, MCOrederID,
                    ocoOrder.SN, ocoOrder.Account, symbol.SymbolName, ocoOrder.SOrder3.Action == MTPA_OrdrActn.Buy ? "B" : "S", Qty);
                Adviser3_.OnOrderState2(ocoOrder.BrokerSymbolName_, ocoOrder.Account, MCOrederID, ocoOrder.SOrder3, MTPA_OrdrsStatus.Canceled, 0, 0, 0, "", "OCO虛擬回報已取消", TraderID.ToString());
                ocoOrder.setState(SMARTOCO_OrderState.Canceled);
                ocoGroupOrders.KeepOrders.Remove(MCOrederID);
            }
            WriteLogMsg(MessageLevel.Log, msg);
        }
        #endregion

        #region [ ConnectivityParameters ]
        //----------------------------------------ConnectivityParameters----------------------------------------
        public virtual byte[] SerializeConnectionParams(object Val)
        {
            if (Val != null)
                return Tools.SerializeImpl<BrokerConnectionParam>((BrokerConnectionParam)Val);
            return null;
        }

        public virtual object DeSerializeConnectionParams(byte[] Stream)
        {
            return Tools.DeSerializeImpl<BrokerConnectionParam>(Stream);
        }
        #endregion

        #region [ MTPA_ITPSerializable ]
        //----------------------------------------MTPA_ITPSerializable----------------------------------------
        byte[] MTPA_ITPSerializable.SerializeTraderAdditionalParams(object Val)
        {
            return Fenvivia.Tools.SerializeImpl<Fenvivia.TraderAdditionalParams>((Fenvivia.TraderAdditionalParams)Val);
        }

        object MTPA_ITPSerializable.DeSerializeTraderAdditionalParams(byte[] Stream)
        {
            return Fenvivia.Tools.DeSerializeImpl<Fenvivia.TraderAdditionalParams>(Stream);
        }
        #endregion
        #region [ implement of MTPA_ITradingPluginInfo2 ]
        string[] MTPA_ITradingPluginInfo2.AccountNames
        {
            get
            {
                List<string> list = new List<string>();
                foreach (AccRec accrec in this.AccRecs)
                {
                    if (!list.Contains(accrec.AccKey))
                    {
                        list.Add(accrec.AccKey);
                    }
                }

                if (isLoadGroupAccount)
                {
                    AccGroupMods_.Load(this.CommonRegKey);
                    foreach (string GroupName in AccGroupMods_.ModNames)
                    {
                        list.Add(string.Format("[-{0}-]", GroupName));
                    }
                }

                return list.ToArray();
            }
        }
        string[] MTPA_ITradingPluginInfo2.Accounts
        {
            get
            {
                List<string> list = new List<string>();
                foreach (AccRec accrec in this.AccRecs)
                {
                    if (!list.Contains(accrec.AccKey))
                    {
                        list.Add(accrec.AccKey);
                    }
                }

                if (isLoadGroupAccount)
                {
                    AccGroupMods_.Load(this.CommonRegKey);
                    foreach (string GroupName in AccGroupMods_.ModNames)
                    {
                        list.Add(string.Format("[-{0}-]", GroupName));
                    }
                }

                return list.ToArray();
            }
        }
        #endregion
        #region [ implement of  ITradingPluginSymbology2 ]
        MTPA_MCSymbolCategories MTPA_ITradingPluginSymbology2.get_SymbolCategory(string BrokerSymbolName)
        {
            MTPA_MCSymbolInfo2 MCSymbolInfo = new MTPA_MCSymbolInfo2();
            MCTPTools.MakeMCSymbolInfo2(ref MCSymbolInfo, BrokerSymbolName);

            return MCSymbolInfo.SymbolCategory;
        }
        #endregion

        #region [ implement of ITradingPluginSymbology ]
        string MTPA_ITradingPluginSymbology.get_BrokerSymbolName(MTPA_MCSymbolInfo MCSymbolInfo)
        {
            return MCTPTools.MakeMCSymbolID(ref MCSymbolInfo);
        }

      
        void MTPA_ITradingPluginSymbology.RequestMarketPosition(string BrokerSymbolName)
        {
            
        }
        void MTPA_ITradingPluginSymbology.SubscribeToRT(string BrokerSymbolName)
        {
            try
            {
                this.SubscribeData(BrokerSymbolName);
            }
            catch(Exception ex)
            {
                WriteLogMsg(MessageLevel.Log, "商品訂閱Exception："+ex.Message);
            }
        }
        void MTPA_ITradingPluginSymbology.UnsubscribeFromRT(string BrokerSymbolName)
        {
        }

        /// <summary>訂閱的商品 (與 SubscribeData 同一把鎖, 報價執行緒也會讀)</summary>
        bool TryGetRtSymbols(string SymbolName, out string BrokerSymbolNames)
        {
            lock (m_rt_symbols)
            {
                return m_rt_symbols.TryGetValue(SymbolName, out BrokerSymbolNames);
            }
        }

        void SubscribeData(string BrokerSymbolName)
        {
            lock (m_rt_symbols)
            {
                if (!string.IsNullOrEmpty(BrokerSymbolName))
                {
                    MTPA_MCSymbolInfo2 mcSymbolInfo2 = new MTPA_MCSymbolInfo2();
                    MCTPTools.MakeMCSymbolInfo2(ref mcSymbolInfo2, BrokerSymbolName);

                    string tmpstr = string.Empty;
                    if (!m_rt_symbols.TryGetValue(mcSymbolInfo2.SymbolName, out tmpstr))
                    {
                        m_rt_symbols.Add(mcSymbolInfo2.SymbolName, BrokerSymbolName);
                    }
                    _transaction_id += 1;
                    string id = string.Format("{0}|{1}|{2}", _transaction_id,
                        mcSymbolInfo2.SymbolName ?? string.Empty,
                        mcSymbolInfo2.SymbolExchange ?? string.Empty);
                    if (_queuesubscription != null)
                        _queuesubscription.Add(System.Text.Encoding.Default.GetBytes(id));
                    else m_rt_symbols_pending.Add(System.Text.Encoding.Default.GetBytes(id));
                    WriteLogMsg(MessageLevel.Log, string.Format("商品訂閱:BrokerSymbolName={0} / id={1} / SymbolName={2} / SymbolExchange={3}",
                        BrokerSymbolName, _transaction_id, mcSymbolInfo2.SymbolName, mcSymbolInfo2.SymbolExchange));
                }
            }
        }

        #endregion
        #region [ implement of MTPA_ITradingPluginSymbology3 ]
        string MTPA_ITradingPluginSymbology3.get_BrokerSymbolName(MTPA_MCSymbolInfo2 MCSymbolInfo)
        {
            return MCTPTools.MakeMCSymbolID(ref MCSymbolInfo);
        }
        MTPA_MCSymbolInfo2 MTPA_ITradingPluginSymbology3.get_MCSymbolInfo(string BrokerSymbolName)
        {
            MTPA_MCSymbolInfo2 MCSymbolInfo = new MTPA_MCSymbolInfo2();
            MCTPTools.MakeMCSymbolInfo2(ref MCSymbolInfo, BrokerSymbolName);
            return MCSymbolInfo;
        }
        #endregion

        #region [ implement of MTPA_ITradingPluginOrdersModify ]

        /// <summary>
        /// 委託單異動（1.0）
        /// </summary>
        MTPA_ModifiableOrderFields MTPA_ITradingPluginOrdersModify.ModifiableFields
        {
            get
            {
                return MTPA_ModifiableOrderFields.Quantity | MTPA_ModifiableOrderFields.LimitPrice;
            }
        }

        void MTPA_ITradingPluginOrdersModify.ModifyOrder(int TraderId, int OrderID, string BrokerSymbolName, string Account, object AdditionalParams, MTPA_SOrder Order, MTPA_ModifiableOrderFields fFields)
        {
            throw new NotSupportedException();
        }
        private void SetOrderID(int MCOrderID, int NewAPOrderID)
        {
            int APorderID = 0;
            if (MCOrder2APOrder.TryGetValue(MCOrderID, out APorderID))
            {
                MCOrder2APOrder.Remove(MCOrderID);
                MCOrder2APOrder.Add(MCOrderID, NewAPOrderID);
                if (APOrder2MCOrder.ContainsKey(NewAPOrderID))
                {
                    APOrder2MCOrder.Remove(NewAPOrderID);
                }
                APOrder2MCOrder.Add(NewAPOrderID, MCOrderID);
            }
            else
            {
                MCOrder2APOrder.Add(MCOrderID, NewAPOrderID);
                APOrder2MCOrder.Add(NewAPOrderID, MCOrderID);
            }
            WriteLogMsg(MessageLevel.Log, string.Format("APOrderID[{0}] to MCOrderID[{1}]", NewAPOrderID, MCOrderID));
        }

        /// <summary>
        /// 委託單異動（2.0）
        /// </summary>
        void MTPA_ITradingPluginOrders3Modify.ModifyOrder(int TraderId, int OrderID, string BrokerSymbolName, string Account, object AdditionalParams, MTPA_SOrder3 Order, MTPA_ModifiableOrderFields fFields)
        {
            int APTraderID = 0;
            int APOrderID = 0;

            MCTrader mcTrader;
            if (MCTraderList.TryGetValue(TraderId, out mcTrader))
            {
                APTraderID = mcTrader.GetAPTraderIDbyOrderID(OrderID);
            }

            double curpri = WM.GetCurrentPrice(BrokerSymbolName);
            WriteLogMsg(MessageLevel.Log,
                string.Format("[{0}:{1}]Modify Order 傳送中...市價{2}",
                APTraderID == 0 ? TraderId : APTraderID,
                MCOrder2APOrder.TryGetValue(OrderID, out APOrderID) ? APOrderID : OrderID, curpri));
            
            List<OCOOrder> orderlist = new List<OCOOrder>();
            OCOOrder _order = null;
            
            bool _isSendOrderModify = false;
            if (SMARTOCOGroupOpen && ocoGroupOrders.tryGetOCOOrder(OrderID, out _order))
            {
                _order.setModify(Order, fFields);
                if (_order.isLastOrderInGroup)
                {
                    _isSendOrderModify = false;
                    curpri = WM.GetCurrentPrice(BrokerSymbolName);
                    WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]MC送出OCO單修改...市價{2}", TraderId, OrderID, curpri));
                    List<OCOOrder> _sameGroup = ocoGroupOrders.GetSameGroupOrder(_order.MCOrderID);
                    if (_sameGroup.Count > 0)
                    {
                        string content = string.Format("[{0}]修改委託內容：", TraderId);
                        foreach (var item in _sameGroup)
                        {
                            content += OCOGroupOrders.ocoContent2(item);
                        }
                        WriteLogMsg(MessageLevel.Log, content);
                    }

                    orderlist = ocoGroupOrders.ModifyCheck(_order, curpri);
                    if (orderlist.Count > 0)
                    {
                        printOCOContent(TraderId);
                        foreach (OCOOrder item in orderlist)
                        {
                            if (item.MCOrderID == OrderID)
                            {
                                if (item.isRealSend && item.State == SMARTOCO_OrderState.Connected)
                                {
                                    WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]OCO正常單改單", item.MCTraderID, item.MCOrderID));
                                    _isSendOrderModify = true;
                                    Order = item.SOrder3;
                                }
                                else if (item.isRealSend && item.State == SMARTOCO_OrderState.Submitted)
                                {
                                    WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]OCO虛擬單改正常單", item.MCTraderID, item.MCOrderID));
                                    int _tmpapid = 0;
                                    ocoChang = true;
                                    _tmpapid = ((MTPA_ITradingPlugin3)this).PlaceOrder(item.MCTraderID, item.BrokerSymbolName_, item.Account, item.AddionalParams, item.SOrder3);
                                    ocoChang = false;
                                    MCTrader _mc = null;
                                    if (MCTraderList.TryGetValue(item.MCTraderID, out _mc))
                                    {
                                        _mc.chgMCOrderID(_tmpapid, item.MCOrderID);
                                    }
                                    //將ocoOrder改由sendOrder管理
                                    if (_tmpapid != 0)
                                    {
                                        SetOrderID(item.MCOrderID, _tmpapid);
                                    }
                                    ocoGroupOrders.KeepOrders.Remove(item.MCOrderID);
                                    ocoGroupOrders.SendedOrders.Add(item.MCOrderID, item);
                                    m_orders.Remove(_tmpapid.ToString());
                                    m_orders.Add(item.MCOrderID.ToString(), item.SOrder3);
                                    item.setState(SMARTOCO_OrderState.Pending);
                                    //洗價機修改序號
                                    if (WM.WashOrderList.ContainsKey(_tmpapid))
                                    {
                                        WM.chgMCOrderID(_tmpapid, item.MCOrderID);
                                        Adviser3_.OnOrderState2(BrokerSymbolName, Account, item.MCOrderID, item.SOrder3, MTPA_OrdrsStatus.Connected, 0, 0, 0, "", "", item.MCTraderID.ToString());
                                        item.setState(SMARTOCO_OrderState.Connected);
                                    }
                                }
                                else if (!item.isRealSend && item.State == SMARTOCO_OrderState.Connected)
                                {
                                    WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]OCO正常單改虛擬單", item.MCTraderID, item.MCOrderID));
                                    //前一個單已被刪除，立刻把這張放到虛擬單
                                    item.isModifyChg = true;
                                    ((MTPA_ITradingPlugin)this).CancelOrder(item.MCTraderID, item.MCOrderID);
                                    ocoGroupOrders.SendedOrders.Remove(item.MCOrderID);
                                    ocoGroupOrders.KeepOrders.Add(item.MCOrderID, item);
                                    WM.RemoveOrder(item.MCOrderID);
                                    //清掉modifys狀態
                                    ModifyOrderState.Remove(item.MCOrderID);

                                    m_InvokeControl.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                                    {
                                        OCOVirtualOnOrderState(item.MCTraderID, item.MCOrderID, item, MTPA_OrdrsStatus.Connected);
                                    }));
                                }
                                else if (!item.isRealSend && item.State == SMARTOCO_OrderState.Submitted)
                                {
                                    WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]OCO虛擬單改單", item.MCTraderID, item.MCOrderID));
                                    m_InvokeControl.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                                    {
                                        OCOVirtualOnOrderState(item.MCTraderID, item.MCOrderID, item, MTPA_OrdrsStatus.Connected);
                                    }));
                                    
                                }
                                else if (item.State == SMARTOCO_OrderState.Pending)//表示正式單已發送，等待回報
                                {
                                    if (WM.WashOrderList.ContainsKey(item.MCOrderID))
                                    {
                                        WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]OCO正常單改單(不預掛單)", item.MCTraderID, item.MCOrderID));
                                        item.setState(SMARTOCO_OrderState.Connected);
                                        ModifyOrder2(item.MCTraderID, item.MCOrderID, item.BrokerSymbolName,
                                            item.Account, item.AddionalParams, item.SOrder3, item.ModifyFields);
                                    }
                                    else
                                    {
                                        WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]OCO正常單等待回報中", item.MCTraderID, item.MCOrderID));
                                    }
                                }
                                else
                                {
                                    WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}][SN:{2}]OCO單狀態非預期可修改狀態,state:{3},",
                                       item.MCTraderID, item.MCOrderID, item.SN, item.State));
                                }
                            }
                            else if (item.isRealSend && item.State == SMARTOCO_OrderState.Submitted)
                            {
                                WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]OCO虛擬單改正常單", item.MCTraderID, item.MCOrderID));
                                int _tmpapid = 0;
                                ocoChang = true;
                                _tmpapid = ((MTPA_ITradingPlugin3)this).PlaceOrder(item.MCTraderID, item.BrokerSymbolName_, item.Account, item.AddionalParams, item.SOrder3);
                                ocoChang = false;
                                MCTrader _mc = null;
                                if (MCTraderList.TryGetValue(item.MCTraderID, out _mc))
                                {
                                    _mc.chgMCOrderID(_tmpapid, item.MCOrderID);
                                }
                                if (_tmpapid != 0)
                                {
                                    SetOrderID(item.MCOrderID, _tmpapid);
                                }
                                ocoGroupOrders.KeepOrders.Remove(item.MCOrderID);
                                ocoGroupOrders.SendedOrders.Add(item.MCOrderID, item);
                                item.setState(SMARTOCO_OrderState.Pending);
                                if (WM.WashOrderList.ContainsKey(_tmpapid))
                                {
                                    WM.chgMCOrderID(_tmpapid, item.MCOrderID);
                                    Adviser3_.OnOrderState2(BrokerSymbolName, Account, item.MCOrderID, item.SOrder3, MTPA_OrdrsStatus.Connected, 0, 0, 0, "", "", item.MCTraderID.ToString());
                                    item.setState(SMARTOCO_OrderState.Connected);
                                }
                            }
                            else if (!item.isRealSend && item.State == SMARTOCO_OrderState.Connected)
                            {
                                WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]OCO正常單改虛擬單", item.MCTraderID, item.MCOrderID));
                                //前一個單已被刪除，立刻把這張放到虛擬單
                                item.isModifyChg = true;
                                ((MTPA_ITradingPlugin)this).CancelOrder(item.MCTraderID, item.MCOrderID);
                                ocoGroupOrders.SendedOrders.Remove(item.MCOrderID);
                                ocoGroupOrders.KeepOrders.Add(item.MCOrderID, item);
                                WM.RemoveOrder(item.MCOrderID);
                                //清掉modifys狀態
                                ModifyOrderState.Remove(item.MCOrderID);
                                m_orders.Remove(item.MCOrderID.ToString());

                                m_InvokeControl.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                                {
                                    OCOVirtualOnOrderState(item.MCTraderID, item.MCOrderID, item, MTPA_OrdrsStatus.Connected);
                                }));
                            }
                            else if (!item.isRealSend && item.State == SMARTOCO_OrderState.Submitted)
                            {
                                WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]OCO虛擬單改單", item.MCTraderID, item.MCOrderID));
                                m_InvokeControl.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                                {
                                    OCOVirtualOnOrderState(item.MCTraderID, item.MCOrderID, item, MTPA_OrdrsStatus.Connected);
                                }));
                            }
                            else if (item.isRealSend && item.State == SMARTOCO_OrderState.Connected)
                            {
                                WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]OCO正常單改單", item.MCTraderID, item.MCOrderID));
                                ModifyOrder2(item.MCTraderID, item.MCOrderID, item.BrokerSymbolName,
                                    item.Account, item.AddionalParams, item.SOrder3, item.ModifyFields);
                            }
                            else if (item.State == SMARTOCO_OrderState.Pending)//表示正式單已發送，等待回報
                            {
                                if (WM.WashOrderList.ContainsKey(item.MCOrderID))
                                {
                                    WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]OCO正常單改單(不預掛單)", item.MCTraderID, item.MCOrderID));
                                    item.setState(SMARTOCO_OrderState.Connected);
                                    ModifyOrder2(item.MCTraderID, item.MCOrderID, item.BrokerSymbolName, item.Account, item.AddionalParams, item.SOrder3, item.ModifyFields);
                                }
                                else
                                {
                                    WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]OCO正常單等待回報中", item.MCTraderID, item.MCOrderID));
                                }
                            }
                            else
                            {
                                WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}][SN:{2}]OCO單狀態非預期可修改狀態,state:{3},",
                                   item.MCTraderID, item.MCOrderID, item.SN, item.State));
                            }
                        }
                    }
                    WriteLogMsg(MessageLevel.Log, WM.getCurrentOrders());
                }
                else
                {
                    return;
                }
                if (_isSendOrderModify == false)
                    return;
            }
            ModifyOrder2(TraderId, OrderID, BrokerSymbolName, Account, AdditionalParams, Order, fFields);
        }
        private void ModifyOrder2(int TraderId, int OrderID, string BrokerSymbolName, string Account, object AdditionalParams, MTPA_SOrder3 Order, MTPA_ModifiableOrderFields Fields)
        {
            if (string.IsNullOrEmpty(Enum.GetName(typeof(MTPA_ModifiableOrderFields), Fields)))
            {
                Fields = (MTPA_ModifiableOrderFields)Math.Abs((int)Fields);
            }

            m_orders.Remove(OrderID.ToString());
            m_orders.Add(OrderID.ToString(), Order);

            SNewOrder neworder;
            APOrder aporder = null;
            APTrader trader = null;
            OrderPType prevType;

            int APOrderID = 0;
            bool isExist = false;
            isExist = MCOrder2APOrder.TryGetValue(OrderID, out APOrderID);

            int tempAPTrderID = 0;
            MCTrader _miter = null;
            if (MCTraderList.TryGetValue(TraderId, out _miter))
            {
                tempAPTrderID = _miter.GetAPTraderIDbyOrderID(OrderID);
            }
            if (tempAPTrderID == 0)
            {
                foreach (MCTrader mcitem in MCTraderList.Values)
                {
                    foreach (ApTraderInfo apitem in mcitem.APTraderInfos.Values)
                    {
                        if (apitem.MCOrderIDstoSymbol.ContainsKey(OrderID))
                        {
                            tempAPTrderID = apitem.APTrderID;
                            break;
                        }
                    }
                }
            }
            if (TryGetTrader(tempAPTrderID, out trader))
            {
                if (!trader.TryGetAPOrder(APOrderID, ref aporder))
                    return;
                neworder = aporder.OrigOrder;
                prevType = aporder.OrigPType;

                string _pType = string.Empty;
                string _price = string.Empty;
                int _Qty = 0;
                switch (Order.Category)
                {
                    case MTPA_OrdrCtgry.Market:
                        neworder.PType_ = OrderPType.Market;
                        if (Order.StopPrice != 0)
                        {
                            neworder.Price_ = Order.StopPrice;
                        }
                        else
                        {
                            neworder.Price_ = Order.LimitPrice;
                        }
                        _pType = "Market";
                        _price = "市價";
                        break;
                    case MTPA_OrdrCtgry.Stop:
                        neworder.PType_ = OrderPType.StopMarket;
                        neworder.Price_ = Order.StopPrice;
                        _pType = "停止";
                        _price = Order.StopPrice.ToString();
                        break;
                    case MTPA_OrdrCtgry.StopLimit:
                        neworder.PType_ = OrderPType.StopLimit;
                        neworder.Price_ = neworder.PType_ == OrderPType.LimitMarket ? Order.LimitPrice : Order.StopPrice;
                        neworder.StopLimitPrice_ = Order.LimitPrice;
                        _pType = "停止限價";
                        _price = Order.StopPrice + "/" + Order.LimitPrice;
                        break;
                    default:
                        neworder.PType_ = OrderPType.LimitMarket;
                        neworder.Price_ = Order.LimitPrice;
                        neworder.StopLimitPrice_ = Order.StopPrice;
                        _pType = "限價";
                        _price = Order.LimitPrice.ToString();
                        break;
                }

                neworder.Quantity_ = Order.Quantity;
                if (aporder.OrderStatus == APOrderStatus.PartialFilled)
                {
                    _Qty = aporder.OrigQuantity - aporder.APFilledQuantity;
                }

                string mess = string.Format("[{0}:{1}]ModifyOrder({2}  ${4}{3}x{5} {6} ModifyFields:{7})", tempAPTrderID, APOrderID,
                     Order.Action == MTPA_OrdrActn.Buy ? "B" : "S", _price, _pType, Order.Quantity, Order.Type == MTPA_OrdrType.OpenPosition ? "Entry" : "Exit", (int)Fields);
                WriteLogMsg(MessageLevel.Log, mess);
                //清掉Disable狀態
                WM.ModifyDisableOrder(OrderID, neworder);
                if ((aporder.APOrderType == APOrderType.TX2X) && (neworder.PType_ != OrderPType.Market))
                {
                    WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]MC Modify Submitted ", tempAPTrderID, APOrderID));
                    OnOrderState(trader, BrokerSymbolName, Account, OrderID, MTPA_OrdrsStatus.Connected,
                        aporder.APFilledQuantity, aporder.AvgFillPrice, aporder.LastFillPrice,
                        "",
                        aporder.LastMessage);
                }
                else
                {
                    if (!isExist)
                    {
                        APOrderID = OrderID;
                        MCOrder2APOrder.Add(OrderID, OrderID);
                    }
                    WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}] 委託狀態:{2},prevType{3}", tempAPTrderID, APOrderID, aporder.OrderStatus, prevType));
                    ModifyStateChange(tempAPTrderID, OrderID, true);
                    WashOrderStatus wosState;
                    WM.chkDisableOrderState(OrderID, out wosState);
                    if (neworder.PType_ == OrderPType.Market && (aporder.APOrderType == APOrderType.TX2X))
                    {
                        
                        string msgReject = string.Empty;
                        int MCOrderID = aporder.APOrderID;
                        WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]ModifyCancel", tempAPTrderID, APOrderID));
                        Fenvivia.BrokerCancelState ret = this.CancelOrder(trader, APOrderID);
                        //清掉Disable狀態
                        WM.RemoveOrder(OrderID);
                        WriteLogMsg(MessageLevel.Log,
                            string.Format("[{0}:{1}]Modify Order CancelOrderState:{2}", tempAPTrderID, APOrderID, ret.ToString()));

                        int aptrderID = 0;
                        WriteLogMsg(MessageLevel.Log,
                            string.Format("[{0}:{1}][{2}]ModifySendMarketOrder 傳送中",
                            tempAPTrderID, APOrderID, trader.StrategyName));
                        aptrderID = base.PlaceOrder(trader, ref neworder, ref aporder, ref msgReject);
                        if (string.IsNullOrEmpty(msgReject))
                        {
                            changAPOrderID(OrderID, aptrderID, MCOrderID, true);
                            WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}][{2}] OldAPOrderID=[{2}]", tempAPTrderID, aptrderID, MCOrderID));
                        }
                    }
                    else if (wosState >= WashOrderStatus.TriggeredPRICE)
                    {
                        if (neworder.PType_ != OrderPType.LimitMarket)
                        {
                            WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}] 委託已觸價或原委託為市價單，無法修改", tempAPTrderID, APOrderID));
                        }
                        ModifyStateChange(tempAPTrderID, OrderID, false);  //modify 處理失敗!
                        if (neworder.PType_ == OrderPType.LimitMarket)
                        {
                            WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]洗價機觸價後改價", tempAPTrderID, APOrderID));
                            neworder.Price_ = neworder.StopLimitPrice_;
                            aporder.ChgPri(neworder);   //洗價機改價
                        }
                    }
                    else
                    {
                        aporder.ChgOrder(neworder, _Qty);
                        WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]ModifyCancel", tempAPTrderID, APOrderID));
                        Fenvivia.BrokerCancelState ret = trader.CancelOrder(APOrderID);

                        WriteLogMsg(MessageLevel.Log,
                            string.Format("[{0}:{1}]Modify Order CancelOrderState:{2}", tempAPTrderID, APOrderID, ret.ToString()));
                    }
                }
            }
        }
        private void ModifyStateChange(int traderID, int MCOrderID, bool State)
        {
            bool isTrue = false;
            if (ModifyOrderState.TryGetValue(MCOrderID, out isTrue))
            {
                ModifyOrderState.Remove(MCOrderID);
                ModifyOrderState.Add(MCOrderID, State);
            }
            else
            {
                isTrue = State;
                ModifyOrderState.Add(MCOrderID, State);
            }
            WriteLogMsg(MessageLevel.Log, string.Format("[{0}:{1}]ModifyOrderStateChange:{2}", traderID, MCOrderID, State));
        }
        #endregion

        #region [ implement of MTPA_ITraderPropertiesInfo ]
        //----------------------------------------MTPA_ITraderPropertiesInfo----------------------------------------
        object MTPA_ITraderPropertiesInfo.get_Property(int TraderId, object _additional_params, MTPA_TraderProperties _property)
        {
            Fenvivia.TraderAdditionalParams taParams = (Fenvivia.TraderAdditionalParams)_additional_params;

            switch (_property)
            {
                case MTPA_TraderProperties.Account:
                    if (string.IsNullOrEmpty(taParams.BranchID) && string.IsNullOrEmpty(taParams.AcNo) &&
                        string.IsNullOrEmpty(taParams.SubAcNo) && !string.IsNullOrEmpty(DefAccount_))
                
                       return DefAccount_;

                    return string.Format("{0}-{1}-{2}", taParams.BranchID, taParams.AcNo, taParams.SubAcNo);
            }
            throw new NotSupportedException("Unsupported property " + _property);
        }
        #endregion
        #region [自訂函式-收送單統一交MCTradingCenter]
        public SortedList<string, List<string>> BrokerSymbol2Traders = new SortedList<string, List<string>>();
        /// <summary>
        /// (B2T專用)
        /// </summary>
        /// <param name="apTraderID_"></param>
        /// <param name="key"></param>
        /// <param name="mcTraderID_"></param>
        public void Add2Traders(int apTraderID_, string key, int mcTraderID_, SortedList<string, List<string>> T)
        {
            List<string> traderTags;
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            string Alltag = string.Format("{0}|{1}", mcTraderID_, apTraderID_);

            if (T.TryGetValue(key, out traderTags))
            {
                if (!traderTags.Contains(Alltag))
                {
                    traderTags.Add(Alltag);
                }
            }
            else
            {
                traderTags = new List<string>();
                traderTags.Add(Alltag);
                T.Add(key, traderTags);
            }
        }

        public SortedList<string, List<string>> Acccout2Traders = new SortedList<string, List<string>>();

       
        /// <summary>
        /// [是否為修改價格成功委託]
        /// </summary>
        /// <param name="apOrderID"></param>
        /// <returns></returns>
        public bool chkIsModifyChgOrder(int apOrderID, out int MCOrderID)
        {
            bool ModifyState = false;
            int _tmpmc = 0;
            if (this.APOrder2MCOrder.TryGetValue(apOrderID, out _tmpmc))
            {
                this.ModifyOrderState.TryGetValue(_tmpmc, out ModifyState);
            }
            MCOrderID = _tmpmc;
            return ModifyState;
        }
        /// <summary>
        /// [是否為修改價格成功委託]
        /// </summary>
        /// <param name="apOrderID"></param>
        /// <returns></returns>
        public bool chkIsChgOrder(int apOrderID)
        {
            int _otheri = 0;
            return chkIsModifyChgOrder(apOrderID, out _otheri);
        }
        /// <summary>
        /// [觸發OCOgroup檢查]
        /// </summary>
        /// <param name="MCOrderID"></param>
        /// <returns></returns>
        public override bool ChkForWM(int MCOrderID)
        {
            OCOOrder ocoOrder = null;
            if (ocoGroupOrders.tryGetOCOOrder(MCOrderID, out ocoOrder) && ocoOrder.State != SMARTOCO_OrderState.Connected)
            {
                return false;
            }
            //檢查Order是否為最後Mod單
            int APtemp = 0, MCtemp = 0;
            if (MCOrder2APOrder.TryGetValue(MCOrderID, out APtemp))
            {
                APOrder2MCOrder.TryGetValue(APtemp, out MCtemp);
                if (MCOrderID != MCtemp)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// [修改MCOrder2APOrder,APOrder2MCOrder的數值,不修改MCOredr]
        /// </summary>
        /// <param name="MCOrderID">保持不變的MCOrderID</param>
        /// <param name="NewAPOrderID">新AP單號</param>
        /// <param name="OldAPOrderID">老AP單號</param>
        /// <param name="chgWMaporderID">是否修改洗價機單號</param>
        public void changAPOrderID(int MCOrderID, int NewAPOrderID, int OldAPOrderID, bool chgWMaporderID)
        {
            this.APOrder2MCOrder.Add(NewAPOrderID, MCOrderID);
            if (MCOrder2APOrder.ContainsKey(MCOrderID))
            {
                this.MCOrder2APOrder.Remove(MCOrderID);
                this.MCOrder2APOrder.Add(MCOrderID, NewAPOrderID);
            }
            else
            {
                this.MCOrder2APOrder.Add(MCOrderID, NewAPOrderID);
            }
            if (chgWMaporderID)
                this.WM.ChgAPOrderID(MCOrderID, NewAPOrderID, OldAPOrderID);
        }

        /// <summary>
        /// [除錯使用]
        /// </summary>
        /// <param name="message"></param>
        public static void Writelog(string message)
        {
            try
            {
                string strPathLogFile = @"C:\BaseImp\";
                DateTime dtNow = DateTime.Now;
                string strFileName = string.Format("{0}BaseImp{1}{2:00}{3:00}.log",
                    strPathLogFile, dtNow.Year, dtNow.Month, dtNow.Day);
                string strLog = dtNow.Date.ToShortDateString() + " " + dtNow.TimeOfDay + " 訊息:" + message;

                if (!Directory.Exists(strPathLogFile))
                {
                    Directory.CreateDirectory(strPathLogFile);
                }
                using (StreamWriter writer = new StreamWriter(strFileName, true))
                {
                    writer.WriteLine(strLog);
                }
            }
            catch (Exception)
            {
                ;
            }
        }
        #endregion
    }
}
