// 範例主程式: 扮演 MultiCharts (主程式) 的角色, 只做 MultiCharts 對插件做的事.
// 在有訊息迴圈的執行緒建立 ImplMCTP 與 XSimPropertyDlg, 交給插件一個主程式物件 (每個回呼印一行),
// 每行輸入轉成一個插件呼叫; fill/click 操作開著的視窗 (如屬性視窗、確認視窗). 輸入 help 看命令.
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using ATPluginInterface;
using Microsoft.Win32;

namespace McHost
{
    /// <summary>
    /// Host object handed to the plugin through Initialize and passed to the property and trader
    /// calls. Each callback writes one console line with its arguments and does nothing else.
    /// Plugin is set once in Main, and TraderAdditionalParams starts null and is read by Run.
    /// </summary>
    class Host : MTPA_HOST_ITradingPluginEvents, MTPA_HOST_ITradingPluginEvents3, MTPA_HOST_ITradingPlugin
    {
        public object Plugin { get; set; }
        public object TraderAdditionalParams { get; set; }

        public void OnMessage(MTPA_MessageType Type, MTPA_ErrorCodes Code, string Text)
        {
            Console.WriteLine("OnMessage {0} {1} {2}", Type, Code, Text);
        }

        public void OnRealTime(string BrokerSymbolName, MTPA_RTPriceType Type, double Price)
        {
            Console.WriteLine("OnRealTime {0} {1} {2}", BrokerSymbolName, Type, Price);
        }

        /// <summary>
        /// This overload adds a trader id and belongs to a different interface than the
        /// three-argument OnMessage; both only print.
        /// </summary>
        public void OnMessage(int TraderID, MTPA_MessageType Type, MTPA_ErrorCodes Code, string Text)
        {
            Console.WriteLine("OnMessage trader={0} {1} {2} {3}", TraderID, Type, Code, Text);
        }

        public void OnConnectionState(MTPA_ConnectionState State, string Text)
        {
            Console.WriteLine("OnConnectionState {0} {1}", State, Text);
        }

        public void OnAccountListChanged(string[] Accounts)
        {
            Console.WriteLine("OnAccountListChanged {0}", string.Join(" ", Accounts));
        }

        public void OnAccountUpdates(string Account, MTPA_AccountAttribites Attribute, double Value)
        {
            Console.WriteLine("OnAccountUpdates {0} {1} {2}", Account, Attribute, Value);
        }

        public void OnOrderState(string BrokerSymbolName, string Account, int OrderID, MTPA_SOrder3 Order, MTPA_OrdrsStatus Status,
            int FilledContracts, double AvgFillPrice, double LastFillPrice, string BrokerOrderID, string ErrorMsg)
        {
            Console.WriteLine("OnOrderState {0} {1} order={2} {3} filled={4} avg={5} last={6} broker={7} msg={8}",
                BrokerSymbolName, Account, OrderID, Status, FilledContracts, AvgFillPrice, LastFillPrice, BrokerOrderID, ErrorMsg);
        }

        public void OnOrderState2(string BrokerSymbolName, string Account, int OrderID, MTPA_SOrder3 Order, MTPA_OrdrsStatus Status,
            int FilledContracts, double AvgFillPrice, double LastFillPrice, string BrokerOrderID, string ErrorMsg, string TraderID)
        {
            // Same line as OnOrderState, with format index 9, the last argument TraderID, moved to
            // the front.
            Console.WriteLine("OnOrderState2 trader={9} {0} {1} order={2} {3} filled={4} avg={5} last={6} broker={7} msg={8}",
                BrokerSymbolName, Account, OrderID, Status, FilledContracts, AvgFillPrice, LastFillPrice, BrokerOrderID, ErrorMsg, TraderID);
        }

        public void OnMarketPosition(string BrokerSymbolName, string Account, int Position, double AvgPrice)
        {
            Console.WriteLine("OnMarketPosition {0} {1} position={2} avg={3}", BrokerSymbolName, Account, Position, AvgPrice);
        }

        public void OnPositionUpdates(string BrokerSymbolName, string Account, MTPA_PositionAttribites Attribute, double Value)
        {
            Console.WriteLine("OnPositionUpdates {0} {1} {2} {3}", BrokerSymbolName, Account, Attribute, Value);
        }
    }

    static class Program
    {
        /// <summary>
        /// Usage text for the help command. Its argument positions match how Run indexes the split
        /// line: for order, a[1] is the trader, a[2] the symbol, a[3] the account, and ParseOrder
        /// starts at a[4].
        /// </summary>
        const string Help =
@"命令:
  init                                   Initialize
  props                                  屬性視窗 (SetDefaultProperties, ShowProperties), 確定後的參數作為交易員參數
  fill 欄位 值 / click 按鈕              在開著的視窗輸入欄位 / 按按鈕 (Name 或文字)
  connect / disconnect / status          Connect / Disconnect / IsConnected
  accounts                               AccountNames, Accounts
  account 交易員                         get_Property(Account)
  symbol 商品                            get_MCSymbolInfo, get_SymbolCategory, 再 get_BrokerSymbolName
  trader 交易員 商品                     CreateTrader
  subscribe 商品                         SubscribeToRT
  order 交易員 商品 帳號 buy|sell market|limit|stop|stoplimit [價格...] 數量 [entry|exit]
                                         PlaceOrder (limit: 限價; stop: 停損價; stoplimit: 停損價 限價)
  modify 交易員 委託 商品 帳號 buy|sell 類別 [價格...] 數量 [entry|exit]
                                         ModifyOrder
  cancel 交易員 委託                     CancelOrder
  updates positions|orders               RequestUpdates
  set 名稱 值                            插件設定 (登錄檔, 連線時讀取)
  uninit / quit";

        /// <summary>
        /// Created on the UI thread in Main and used only from Execute, which runs on that same
        /// thread.
        /// </summary>
        static MCTP.XSim.ImplMCTP Plugin_;
        static MCTP.XSim.XSimPropertyDlg PropertyDlg_;
        /// <summary>
        /// Set by init and cleared by uninit, so quit calls Uninitialize only while the plugin is
        /// initialized.
        /// </summary>
        static bool IsInitialized_;
        static Host Host_;
        /// <summary>
        /// A control used only for its handle; its BeginInvoke carries each console line from the
        /// reader thread onto the message-loop thread.
        /// </summary>
        static Control Ui_;

        /// <summary>
        /// STA thread for the WinForms message loop that hosts the plugin's windows.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Ui_ = new Control();
            Ui_.CreateControl();
            // Reading Handle forces the window handle to exist now, on this thread; BeginInvoke
            // from the reader thread needs a created handle and runs delegates on the thread that
            // created it.
            IntPtr handle = Ui_.Handle;
            Plugin_ = new MCTP.XSim.ImplMCTP();
            PropertyDlg_ = new MCTP.XSim.XSimPropertyDlg();
            Host_ = new Host();
            Host_.Plugin = Plugin_;
            // A background thread, so it does not keep the process alive; it only reads stdin and
            // queues lines, never touching the plugin itself.
            new Thread(ReadCommands) { IsBackground = true }.Start();
            Console.WriteLine("McHost ready, 輸入 help 看命令");
            // Message loop with no main form; it runs until quit calls Environment.Exit.
            Application.Run();
        }

        static void ReadCommands()
        {
            string line;
            // ReadLine returns null when input ends, for example at the end of a piped file; a
            // quit is then queued so the plugin is uninitialized and the process exits.
            while ((line = Console.ReadLine()) != null)
            {
                // A copy declared inside the loop, so each queued delegate captures its own line
                // rather than the shared variable.
                string cmd = line;
                // BeginInvoke queues without waiting, so commands run in input order on the UI
                // thread while this thread keeps reading.
                Ui_.BeginInvoke((MethodInvoker)delegate { Execute(cmd); });
            }
            Ui_.BeginInvoke((MethodInvoker)delegate { Execute("quit"); });
        }

        static void Execute(string line)
        {
            // Split on spaces and tabs with empty entries dropped, so several blanks count as one
            // and no argument can contain a space; a blank line gives no entries and is ignored.
            string[] a = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0)
                return;
            // An exception from any command is printed and reading goes on. Examples are a missing
            // argument (index out of range), a bad number from int.Parse, or no matching control.
            try
            {
                Run(a);
            }
            catch (Exception ex)
            {
                Console.WriteLine("錯誤: {0}", ex.Message);
            }
        }

        static void Run(string[] a)
        {
            // Commands cast this one object to whichever plugin interface they need; a cast to an
            // interface it does not implement throws and is reported by Execute.
            MTPA_ITradingPlugin plugin = Plugin_;
            // MultiCharts 沒有交易員參數時先取預設的
            if (Host_.TraderAdditionalParams == null)
                ((MTPA_ITradingPluginPropertiesWindow2)PropertyDlg_).SetDefaultProperties(Host_, new MTPA_MCSymbolInfo2());
            switch (a[0])
            {
                case "help":
                    Console.WriteLine(Help);
                    break;
                case "init":
                    // From here on the plugin's callbacks go to Host_ and print.
                    plugin.Initialize(Host_);
                    IsInitialized_ = true;
                    Console.WriteLine("Initialized");
                    break;
                case "props":
                    // If the dialog is shown modally, its message loop still dispatches the queued
                    // fill and click commands, so they can drive it while ShowProperties waits.
                    Console.WriteLine("ShowProperties {0}", ((MTPA_ITradingPluginPropertiesWindow2)PropertyDlg_).ShowProperties(0, Host_, new MTPA_MCSymbolInfo2()));
                    PrintParams();
                    break;
                case "fill":
                    // A missing value clears the field; a value with spaces cannot be typed
                    // because of the split in Execute.
                    FindOnForm(a[1]).Text = a.Length > 2 ? a[2] : string.Empty;
                    break;
                case "click":
                    ((Button)FindOnForm(a[1])).PerformClick();
                    break;
                case "connect":
                    plugin.Connect(null);
                    break;
                case "disconnect":
                    plugin.Disconnect();
                    Console.WriteLine("IsConnected {0}", plugin.IsConnected);
                    break;
                case "status":
                    Console.WriteLine("IsConnected {0}", plugin.IsConnected);
                    break;
                case "accounts":
                    MTPA_ITradingPluginInfo2 info2 = (MTPA_ITradingPluginInfo2)plugin;
                    Console.WriteLine("AccountNames {0}", string.Join(" ", info2.AccountNames));
                    Console.WriteLine("Accounts {0}", string.Join(" ", info2.Accounts));
                    break;
                case "account":
                    // Trader id a[1] together with the host's current trader parameters selects
                    // the account; run props first to change those parameters.
                    Console.WriteLine("Account {0}", ((MTPA_ITraderPropertiesInfo)plugin).get_Property(int.Parse(a[1]), Host_.TraderAdditionalParams, MTPA_TraderProperties.Account));
                    break;
                case "symbol":
                    // The returned symbol info is passed back into get_BrokerSymbolName, so the
                    // last line shows the name produced from it.
                    MTPA_MCSymbolInfo2 si = ((MTPA_ITradingPluginSymbology3)plugin).get_MCSymbolInfo(a[1]);
                    Console.WriteLine("MCSymbolInfo category={0} exchange={1} name={2} expiry={3:yyyy/MM/dd} bigpoint={4}",
                        si.SymbolCategory, si.SymbolExchange, si.SymbolName, si.SymbolExpiry, si.BigPointValue);
                    Console.WriteLine("SymbolCategory {0}", ((MTPA_ITradingPluginSymbology2)plugin).get_SymbolCategory(a[1]));
                    Console.WriteLine("BrokerSymbolName {0}", ((MTPA_ITradingPluginSymbology3)plugin).get_BrokerSymbolName(si));
                    break;
                case "trader":
                    // The symbol a[2] is the first parameter and the trader id a[1] the second,
                    // the reverse of the help text order.
                    plugin.CreateTrader(a[2], int.Parse(a[1]));
                    break;
                case "subscribe":
                    ((MTPA_ITradingPluginSymbology)plugin).SubscribeToRT(a[1]);
                    break;
                case "order":
                    Console.WriteLine("PlaceOrder {0}", ((MTPA_ITradingPlugin3)plugin).PlaceOrder(int.Parse(a[1]), a[2], a[3], Host_.TraderAdditionalParams, ParseOrder(a, 4)));
                    break;
                case "modify":
                    ((MTPA_ITradingPluginOrders3Modify)plugin).ModifyOrder(int.Parse(a[1]), int.Parse(a[2]), a[3], a[4], Host_.TraderAdditionalParams,
                        ParseOrder(a, 5), MTPA_ModifiableOrderFields.Quantity | MTPA_ModifiableOrderFields.LimitPrice);
                    break;
                case "cancel":
                    plugin.CancelOrder(int.Parse(a[1]), int.Parse(a[2]));
                    break;
                case "updates":
                    ((MTPA_ITradingPlugin3)plugin).RequestUpdates(a[1] == "orders" ? MTPA_UpdatableItems.PendingOrderUpdates : MTPA_UpdatableItems.OpenPositionUpdates);
                    break;
                case "set":
                    // Opens or creates the plugin's key under HKEY_CURRENT_USER and stores a[2] as
                    // a string value; both a name and a value must be given.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(MCTP.XSim.ImplMCTP.CommonRegKey))
                        key.SetValue(a[1], a[2]);
                    break;
                case "uninit":
                    plugin.Uninitialize();
                    IsInitialized_ = false;
                    Console.WriteLine("Uninitialized");
                    break;
                case "quit":
                    // Uninitializes only if init ran and uninit did not; Environment.Exit then
                    // ends the process and its message loop.
                    if (IsInitialized_)
                        plugin.Uninitialize();
                    Console.WriteLine("bye");
                    Environment.Exit(0);
                    break;
                default:
                    Console.WriteLine("不明的命令, 輸入 help 看命令");
                    break;
            }
        }

        /// <summary>buy|sell 類別 [價格...] 數量 [entry|exit]</summary>
        static MTPA_SOrder3 ParseOrder(string[] a, int i)
        {
            // Reads from index i onward. For order 1 TXF A buy limit 18000 2 exit with i = 4:
            // a[5]=limit sets LimitPrice from a[6], and i becomes 7. Quantity is then a[7] = 2,
            // and a[8]=exit gives ClosePosition.
            MTPA_SOrder3 o = new MTPA_SOrder3();
            // Any word other than buy means sell.
            o.Action = a[i] == "buy" ? MTPA_OrdrActn.Buy : MTPA_OrdrActn.Sell;
            switch (a[i + 1])
            {
                case "limit": o.Category = MTPA_OrdrCtgry.Limit; o.LimitPrice = Price(a[i + 2]); i += 3; break;
                case "stop": o.Category = MTPA_OrdrCtgry.Stop; o.StopPrice = Price(a[i + 2]); i += 3; break;
                case "stoplimit": o.Category = MTPA_OrdrCtgry.StopLimit; o.StopPrice = Price(a[i + 2]); o.LimitPrice = Price(a[i + 3]); i += 4; break;
                // Any unknown category word, not only market, becomes a market order that takes no
                // price slot.
                default: o.Category = MTPA_OrdrCtgry.Market; i += 2; break;
            }
            o.Quantity = int.Parse(a[i]);
            // A missing word or any word other than exit means OpenPosition; the length check
            // keeps the index inside the array.
            o.Type = a.Length > i + 1 && a[i + 1] == "exit" ? MTPA_OrdrType.ClosePosition : MTPA_OrdrType.OpenPosition;
            return o;
        }

        static double Price(string s)
        {
            // Invariant culture, so a dot is the decimal separator whatever the system locale.
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        static void PrintParams()
        {
            // Prints only when the host's parameters are this concrete type; otherwise nothing is
            // shown.
            Fenvivia.TraderAdditionalParams p = Host_.TraderAdditionalParams as Fenvivia.TraderAdditionalParams;
            if (p != null)
                Console.WriteLine("TraderAdditionalParams {0}-{1}-{2} {3}", p.BranchID, p.AcNo, p.SubAcNo, p.StrategyName);
        }

        /// <summary>最上層開著的視窗上, Name 或文字相符的控制項</summary>
        static Control FindOnForm(string name)
        {
            // Walks the open forms from the last entry back, so a window opened later, such as a
            // confirmation over the property dialog, is searched first.
            for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
            {
                Control c = Find(Application.OpenForms[i], name);
                if (c != null)
                    return c;
            }
            throw new InvalidOperationException("開著的視窗上沒有 " + name);
        }

        static Control Find(Control parent, string name)
        {
            foreach (Control c in parent.Controls)
            {
                // Depth-first search in Controls order, where the first match wins. Name matches
                // any control, but Text matches only buttons, so a label with the same text is
                // never returned.
                if (c.Name == name || (c is Button && c.Text == name))
                    return c;
                Control f = Find(c, name);
                if (f != null)
                    return f;
            }
            return null;
        }
    }
}
