/*
 * Provides the test harness. It has a background STA thread with a message loop that runs every
 * plugin call, a host that records each callback as a text line, and the XSim server run through
 * mono as a separate process. It also has a line-based TCP proxy that can rewrite or drop
 * messages, and PluginSession, which ties these together. PluginSession rewrites the plugin's
 * registry key, starts the server on a free port, saves the connection settings, then creates and
 * initializes ImplMCTP through Ui.Run. Tests then wait on host or server lines, which other
 * threads append and pulse under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ATPluginInterface;
using Fenvivia;
using MCTP.XSim;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XSim.Tests
{
    /// <summary>MultiCharts 在 UI 執行緒 (有訊息迴圈) 呼叫插件</summary>
    static class Ui
    {
        /// <summary>
        /// Created on first use of Ui; plugin calls are marshalled through this control's handle to
        /// its thread.
        /// </summary>
        static readonly Control Invoker_ = Start();

        /// <summary>
        /// Creates the control on its own thread so its handle and message queue belong to that
        /// thread. Reading Handle creates the handle before ready is set, which BeginInvoke needs.
        /// Application.Run then pumps messages for the rest of the run. IsBackground keeps the
        /// thread from holding the process open, and STA is the apartment WinForms dialogs need.
        /// </summary>
        static Control Start()
        {
            Control invoker = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                invoker = new Control();
                IntPtr handle = invoker.Handle;
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            return invoker;
        }

        /// <summary>在 UI 執行緒執行, 最多等一分鐘 (例如沒人按的對話框)</summary>
        public static T Run<T>(Func<T> f)
        {
            // BeginInvoke queues f on the UI thread, and the bounded wait keeps a dialog nobody
            // answers from hanging the test; EndInvoke rethrows whatever f threw.
            IAsyncResult r = Invoker_.BeginInvoke(f);
            if (!r.AsyncWaitHandle.WaitOne(60000))
                throw new TimeoutException("UI 執行緒沒有回應");
            return (T)Invoker_.EndInvoke(r);
        }

        public static void Run(Action a)
        {
            // Wraps the action as a function returning 0, so it shares the same timeout path.
            Run(() => { a(); return 0; });
        }

        /// <summary>強制回應的視窗 (對話框) 出現名稱 (Name) 為 name 的控制項時, 在 UI 執行緒對它做 act</summary>
        public static Task OnControl(string name, Action<Control> act)
        {
            // Polls from a pool thread, because the UI thread is usually blocked in a modal dialog
            // opened through Ui.Run, whose loop still runs these calls. 200 tries 50 ms apart give
            // roughly 10 s.
            return Task.Run(() =>
            {
                for (int i = 0; i < 200; i++)
                {
                    // Finding and acting happen in one UI call, so the form cannot close between
                    // the two.
                    if (Run(() => { Control c = Find(name); if (c != null) act(c); return c != null; }))
                        return;
                    Thread.Sleep(50);
                }
                throw new TimeoutException("沒有出現 " + name);
            });
        }

        public static Task Click(string name)
        {
            return OnControl(name, c => ((Button)c).PerformClick());
        }

        /// <summary>
        /// Scans open forms newest first and only searches visible modal ones, so same-named
        /// controls on other forms are ignored.
        /// </summary>
        static Control Find(string name)
        {
            for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
            {
                Form f = Application.OpenForms[i];
                Control[] found = f.Visible && f.Modal ? f.Controls.Find(name, true) : new Control[0];
                if (found.Length > 0)
                    return found[0];
            }
            return null;
        }
    }

    /// <summary>主程式物件: 每個回呼記一行</summary>
    class RecordingHost : MTPA_HOST_ITradingPluginEvents, MTPA_HOST_ITradingPluginEvents3
    {
        /// <summary>
        /// Add and every reader lock this list, and Add pulses it so WaitFor wakes as soon as a
        /// line arrives; lines are never removed.
        /// </summary>
        readonly List<string> Lines_ = new List<string>();

        void Add(string format, params object[] args)
        {
            lock (Lines_)
            {
                // InvariantCulture keeps numbers such as 17005.5 written with a dot, so tests'
                // substring matches do not depend on the machine's culture.
                Lines_.Add(string.Format(CultureInfo.InvariantCulture, format, args));
                Monitor.PulseAll(Lines_);
            }
        }

        public int Count
        {
            get { lock (Lines_) { return Lines_.Count; } }
        }

        /// <summary>第 from 行之後, 第一個含 part 的行; 逾時則失敗並列出所有行</summary>
        public string WaitFor(string part, int from = 0, int timeoutMs = 20000)
        {
            // The deadline is absolute, so repeated wakeups do not extend the timeout.
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (Lines_)
            {
                while (true)
                {
                    // Rescans from the start index after every wake, because any number of lines
                    // may have been added meanwhile.
                    for (int i = from; i < Lines_.Count; i++)
                    {
                        if (Lines_[i].Contains(part))
                            return Lines_[i];
                    }
                    TimeSpan left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new Xunit.Sdk.XunitException(string.Format("沒有收到 \"{0}\":\n{1}", part, string.Join("\n", Lines_.GetRange(from, Lines_.Count - from))));
                    // Monitor.Wait releases the lock so Add can append, and returns on a pulse or
                    // when the remaining time runs out.
                    Monitor.Wait(Lines_, left);
                }
            }
        }

        public bool Has(string part, int from = 0)
        {
            lock (Lines_)
            {
                // List.FindIndex throws if from is past Count.
                return Lines_.FindIndex(from, l => l.Contains(part)) >= 0;
            }
        }

        /// <summary>
        /// Each callback becomes one line; tests search for text such as Connection Connected or
        /// Order 5 Filled filled=2, so changing a format breaks those searches.
        /// </summary>
        public void OnMessage(MTPA_MessageType Type, MTPA_ErrorCodes Code, string Text) { Add("Message {0} {1}", Type, Text); }
        public void OnRealTime(string Sym, MTPA_RTPriceType Type, double Price) { Add("RealTime {0} {1} {2}", Sym, Type, Price); }
        public void OnMessage(int TraderID, MTPA_MessageType Type, MTPA_ErrorCodes Code, string Text) { Add("Message {0} {1} {2}", TraderID, Type, Text); }
        public void OnConnectionState(MTPA_ConnectionState State, string Text) { Add("Connection {0} {1}", State, Text); }
        public void OnAccountListChanged(string[] Accounts) { Add("AccountList {0}", string.Join(" ", Accounts)); }
        public void OnAccountUpdates(string Account, MTPA_AccountAttribites Attribute, double Value) { Add("Account {0} {1} {2}", Account, Attribute, Value); }
        /// <summary>
        /// The symbol is left out; tests match on account, position and average price.
        /// </summary>
        public void OnMarketPosition(string Sym, string Account, int Position, double AvgPrice) { Add("Position {0} {1} {2}", Account, Position, AvgPrice); }
        public void OnPositionUpdates(string Sym, string Account, MTPA_PositionAttribites Attribute, double Value) { Add("PositionUpdate {0} {1} {2}", Account, Attribute, Value); }

        public void OnOrderState(string Sym, string Account, int OrderID, MTPA_SOrder3 Order, MTPA_OrdrsStatus Status,
            int Filled, double Avg, double Last, string BrokerOrderID, string ErrorMsg)
        {
            Add("Order {0} {1} filled={2} avg={3} acc={4} msg={5}", OrderID, Status, Filled, Avg, Account, ErrorMsg);
        }

        public void OnOrderState2(string Sym, string Account, int OrderID, MTPA_SOrder3 Order, MTPA_OrdrsStatus Status,
            int Filled, double Avg, double Last, string BrokerOrderID, string ErrorMsg, string TraderID)
        {
            // Records the same line as OnOrderState and drops TraderID.
            OnOrderState(Sym, Account, OrderID, Order, Status, Filled, Avg, Last, BrokerOrderID, ErrorMsg);
        }
    }

    /// <summary>XSim 伺服器替身, 另一個行程 (mono XSimServer.exe)</summary>
    sealed class XSimServerProcess : IDisposable
    {
        /// <summary>
        /// Fixed for the object's lifetime, so a restart by Start listens on the port the plugin
        /// and proxy were given.
        /// </summary>
        public readonly int Port;
        readonly string StateFile_;
        readonly List<string> Output_ = new List<string>();
        Process Process_;

        public XSimServerProcess(string stateFile)
        {
            // Binding to port 0 and stopping again yields a free port number for the server to
            // use.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            StateFile_ = stateFile;
            Start();
        }

        public void Start()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XSimServer.exe");
            // The arguments are the port, the user demo, the password 1234, two further fixed
            // strings and the state file; PluginSession saves the same user and, unless a test
            // overrides it, the same password.
            ProcessStartInfo psi = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} demo 1234 F001-1234567-Demo-1 F001-A0000 \"{2}\"", exe, Port, StateFile_));
            psi.UseShellExecute = false;
            // Standard input stays open for Price, and standard output is read asynchronously into
            // Output_.
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            Process_ = Process.Start(psi);
            // The handler is attached before BeginOutputReadLine so no line is missed; the null
            // Data at end of stream is stored too, which is why WaitFor skips nulls.
            Process_.OutputDataReceived += (s, e) => { lock (Output_) { Output_.Add(e.Data); Monitor.PulseAll(Output_); } };
            Process_.BeginOutputReadLine();
            // Start returns only after some stored output line contains listening.
            WaitFor("listening");
        }

        /// <summary>伺服器輸出含 part 的行</summary>
        public string WaitFor(string part)
        {
            // Searches all stored output, which is never cleared, so lines from before a restart
            // still match. Gives up after 201 waits of at most 100 ms each, so roughly 20 s.
            lock (Output_)
            {
                for (int i = 0; ; i++)
                {
                    string line = Output_.Find(l => l != null && l.Contains(part));
                    if (line != null)
                        return line;
                    if (i > 200)
                        throw new Xunit.Sdk.XunitException("伺服器沒有輸出 " + part + ":\n" + string.Join("\n", Output_));
                    Monitor.Wait(Output_, 100);
                }
            }
        }

        public void Price(string line)
        {
            // Sends one line to the server's input (tests send TXF followed by a price), and Flush
            // delivers it at once.
            Process_.StandardInput.WriteLine(line);
            Process_.StandardInput.Flush();
        }

        public void Stop()
        {
            if (Process_ == null)
                return;
            // Waits for the killed process to end before returning; clearing Process_ makes a
            // second Stop, or Dispose after Stop, do nothing.
            Process_.Kill();
            Process_.WaitForExit();
            Process_ = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>插件與伺服器之間的轉送: 每則訊息先經過 ToServer / ToClient (傳回 null 則中斷這條連線)</summary>
    sealed class LinkProxy : IDisposable
    {
        /// <summary>
        /// Code page 28591 (ISO-8859-1) maps every byte to one char and back, so multi-byte text
        /// passes through unchanged while it is handled as strings.
        /// </summary>
        static readonly Encoding Bytes_ = Encoding.GetEncoding(28591);
        readonly TcpListener Listener_ = new TcpListener(IPAddress.Loopback, 0);
        readonly int ServerPort_;
        /// <summary>
        /// Tests may replace these at any time; each call gets one line with its newline, and
        /// returning null closes that connection in both directions.
        /// </summary>
        public Func<string, string> ToServer = m => m;
        public Func<string, string> ToClient = m => m;

        /// <summary>把插件的連線主機改成這個轉送</summary>
        public LinkProxy(PluginSession s)
        {
            // Must be created after the session's server exists, since it copies the port, and
            // before connecting, since it rewrites the saved host.
            ServerPort_ = s.Server.Port;
            Listener_.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            BrokerConnectionParam param = BrokerConnectionParam.Load(ImplMCTP.CommonRegKey);
            param.Host = "127.0.0.1:" + ((IPEndPoint)Listener_.LocalEndpoint).Port;
            param.Save(ImplMCTP.CommonRegKey);
        }

        /// <summary>
        /// Each accepted plugin connection gets a new server connection and one pump thread per
        /// direction. If the server is down, the plugin's connection is closed straight away.
        /// Stopping the listener in Dispose ends the loop through the caught SocketException.
        /// </summary>
        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = Listener_.AcceptTcpClient();
                    TcpClient server = new TcpClient();
                    try
                    {
                        server.Connect(IPAddress.Loopback, ServerPort_);
                    }
                    catch (SocketException)
                    {
                        client.Close();
                        continue;
                    }
                    // The lambda reads ToServer per message, so a function assigned after the
                    // connection opened still applies.
                    new Thread(() => Pump(client, server, m => ToServer(m))) { IsBackground = true }.Start();
                    new Thread(() => Pump(server, client, m => ToClient(m))) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// Splits the incoming stream into lines and passes each, with its newline restored, to f;
        /// f may rewrite or duplicate a message. On null, end of stream or an I/O error, both
        /// sockets are closed, which also stops the opposite pump.
        /// </summary>
        static void Pump(TcpClient from, TcpClient to, Func<string, string> f)
        {
            try
            {
                StreamReader reader = new StreamReader(from.GetStream(), Bytes_);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string m = f(line + "\n");
                    if (m == null)
                        break;
                    byte[] b = Bytes_.GetBytes(m);
                    to.GetStream().Write(b, 0, b.Length);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
            }
            from.Close();
            to.Close();
        }

        public void Dispose()
        {
            // Only stops accepting; connections already pumped stay open until one side closes.
            Listener_.Stop();
        }
    }

    /// <summary>一次插件的使用: 設定 (登錄檔)、伺服器、在 UI 執行緒建立並初始化的 ImplMCTP</summary>
    sealed class PluginSession : IDisposable
    {
        /// <summary>
        /// Broker symbol string used for every trader, order and quote in these tests.
        /// </summary>
        public const string Sym = "0|TAIFEX|TXF|2026/12/16|200";
        /// <summary>
        /// BranchID and AcNo of Params joined with dashes, with an empty sub-account after the last
        /// dash.
        /// </summary>
        public const string Account = "F001-1234567-";

        public readonly RecordingHost Host = new RecordingHost();
        public readonly XSimServerProcess Server;
        public readonly string LogPath;
        /// <summary>
        /// Passed with every order, so a change such as StrategyName affects all later orders of
        /// the session.
        /// </summary>
        public readonly TraderAdditionalParams Params = new TraderAdditionalParams();
        public ImplMCTP Plugin;

        /// <summary>
        /// The registry key is wiped and recreated with LogPath and any test settings, then the
        /// server starts and the connection params are saved. Only after that is the plugin
        /// created, so it starts from exactly this configuration.
        /// </summary>
        public PluginSession(Action<RegistryKey> settings = null, bool connect = true, string password = "1234", string logPath = null)
        {
            LogPath = logPath ?? NewTempDir();
            Registry.CurrentUser.DeleteSubKeyTree(ImplMCTP.CommonRegKey, false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ImplMCTP.CommonRegKey))
            {
                key.SetValue("LogPath", LogPath);
                if (settings != null)
                    settings(key);
            }
            // The server's state file lives in the log folder and is deleted with it by Dispose.
            Server = new XSimServerProcess(Path.Combine(LogPath, "server-state.txt"));
            BrokerConnectionParam param = new BrokerConnectionParam();
            param.Host = "127.0.0.1:" + Server.Port;
            param.UserID = "demo";
            param.PassWD = password;
            param.Save(ImplMCTP.CommonRegKey);
            Params.BranchID = "F001";
            Params.AcNo = "1234567";
            Start();
            if (connect)
                Connect();
        }

        /// <summary>
        /// A GUID folder per session keeps the logs of different tests apart.
        /// </summary>
        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "xsim-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public MTPA_ITradingPlugin P { get { return Plugin; } }

        public void Start()
        {
            // Created and initialized on the UI thread, where every later call is also made.
            Plugin = Ui.Run(() => new ImplMCTP());
            Ui.Run(() => P.Initialize(Host));
        }

        public void Connect()
        {
            // Counts lines first, so a Connected line from an earlier connection cannot satisfy
            // the wait.
            int from = Host.Count;
            Ui.Run(() => P.Connect(null));
            Host.WaitFor("Connection Connected", from);
        }

        /// <summary>建立交易員並等報價開始 (訂閱經由佇列到伺服器)</summary>
        public void Trader(int traderId, double price = 17000)
        {
            // The subscription may reach the server after the first price line, so the price is
            // sent again every 2 s until a matching RealTime line arrives. After 17 failed tries
            // the timeout is rethrown.
            Ui.Run(() => P.CreateTrader(Sym, traderId));
            for (int i = 0; ; i++)
            {
                int from = Host.Count;
                Server.Price("TXF " + price);
                try
                {
                    Host.WaitFor("RealTime " + Sym + " TradePrice " + price, from, 2000);
                    return;
                }
                catch (Xunit.Sdk.XunitException)
                {
                    if (i > 15)
                        throw;
                }
            }
        }

        /// <summary>伺服器輸入價格, 等插件收到</summary>
        public void Quote(double price)
        {
            // Assumes quotes already flow, as they do after Trader.
            int from = Host.Count;
            Server.Price("TXF " + price);
            Host.WaitFor("RealTime " + Sym + " TradePrice " + price, from);
        }

        public static MTPA_SOrder3 SOrder(MTPA_OrdrActn action, MTPA_OrdrCtgry category, int qty, double limit = 0, double stop = 0)
        {
            // Only action, category, quantity and the two prices are set; every other field keeps
            // its default.
            MTPA_SOrder3 o = new MTPA_SOrder3();
            o.Action = action;
            o.Category = category;
            o.Quantity = qty;
            o.LimitPrice = limit;
            o.StopPrice = stop;
            return o;
        }

        public int Order(int traderId, MTPA_SOrder3 order, string account = Account)
        {
            // Returns the plugin's order ID, which tests look for in Order id lines.
            return Ui.Run(() => ((MTPA_ITradingPlugin3)Plugin).PlaceOrder(traderId, Sym, account, Params, order));
        }

        public void Cancel(int traderId, int orderId)
        {
            Ui.Run(() => P.CancelOrder(traderId, orderId));
        }

        public void Modify(int traderId, int orderId, MTPA_SOrder3 order)
        {
            // Flags only quantity and limit price as changed.
            Ui.Run(() => ((MTPA_ITradingPluginOrders3Modify)Plugin).ModifyOrder(traderId, orderId, Sym, Account, Params, order,
                MTPA_ModifiableOrderFields.Quantity | MTPA_ModifiableOrderFields.LimitPrice));
        }

        public string ReadLog()
        {
            string text = string.Empty;
            // File order follows Directory.GetFiles.
            foreach (string f in Directory.GetFiles(LogPath, "XSim_*.log"))
                text += File.ReadAllText(f);
            return text;
        }

        public void Stop()
        {
            // A null Plugin makes a second Stop do nothing.
            if (Plugin != null)
                Ui.Run(() => P.Uninitialize());
            Plugin = null;
        }

        public void Dispose()
        {
            // The plugin stops first and the server second, so the log folder is deleted last.
            Stop();
            Server.Dispose();
            Directory.Delete(LogPath, true);
        }
    }
}
