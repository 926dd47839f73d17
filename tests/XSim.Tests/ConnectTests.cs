/*
 * Tests loading and initializing the plugin on the UI thread, signing on to the XSim server
 * process, a refused sign-on, reconnecting after the link drops, account names, symbol mapping,
 * and the property dialog with its serializers. Each test builds its own PluginSession, which
 * wipes and rewrites the plugin's registry key and starts a fresh server, so tests cannot overlap.
 * Every plugin call goes through Ui.Run. Outcomes are read from the RecordingHost lines, the
 * server's output or the plugin's log files.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ATPluginInterface;
using Fenvivia;
using MCTP.XSim;
using Microsoft.Win32;
using Xunit;

namespace XSim.Tests
{
    /// <summary>載入、連線、帳號、商品代號與屬性視窗</summary>
    public class ConnectTests
    {
        [Fact]
        public void PluginLoadsAndInitializesInTheHost()
        {
            // connect: false stops the session from signing on, so only construction and
            // Initialize have run here.
            using (PluginSession s = new PluginSession(connect: false))
            {
                Assert.Equal(XSimPropertyDlg.CLSID, ((MTPA_ITradingPluginInfo)s.Plugin).PropertyWindowCLSID);
                Assert.False(s.P.IsConnected);
                // The plugin writes its log into the session's temporary LogPath, and ReadLog
                // joins every XSim_*.log file found there.
                Assert.Contains("插件建立中", s.ReadLog());
            }
        }

        [Fact]
        public void ConnectSignsOnAndDisconnectEnds()
        {
            using (PluginSession s = new PluginSession())
            {
                Assert.Contains("連線完成、可以下單了", s.Host.WaitFor("Connection Connected"));
                Assert.True(s.P.IsConnected);
                // The server prints the sign-on command it received; the user and password are the
                // values PluginSession saved to the registry.
                s.Server.WaitFor("Cmd=s UID=demo PWD=1234");
                // After sign-on the password under the Connection subkey must be stored as a byte
                // array, not as a plain string.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ImplMCTP.CommonRegKey + "\\Connection"))
                    Assert.IsType<byte[]>(key.GetValue("PassWD"));

                // Disconnect runs on the UI thread like every host call, and IsConnected is read
                // afterwards.
                Ui.Run(() => s.P.Disconnect());
                Assert.False(s.P.IsConnected);
            }
            // 訊息可以再送一次, 連線元件可以再釋放一次
            XSim.MessageBuilder message = new XSim.MessageBuilder(2, "H");
            // Two ToSendBytes calls on one message must give equal bytes; if building the buffer
            // altered the message, the second call would differ.
            Assert.Equal(message.ToSendBytes(), message.ToSendBytes());
            // Dispose is called twice on the same client and must not throw.
            Ui.Run(() => { XSim.XSimIvrClient client = new XSim.XSimIvrClient(); client.Dispose(); client.Dispose(); });
        }

        [Fact]
        public void WrongPasswordReachesHostAsDisconnectedWithServerText()
        {
            // The wrong password is saved to the registry before the plugin starts, so the server
            // refuses the sign-on.
            using (PluginSession s = new PluginSession(connect: false, password: "wrong"))
            {
                Ui.Run(() => s.P.Connect(null));
                // The host must see a Disconnected state whose line carries the server's error
                // text.
                Assert.Contains("使用者或密碼錯誤", s.Host.WaitFor("Connection Disconnected 登入失敗"));
                Assert.False(s.P.IsConnected);

                // 回覆的中文字分在兩次讀取: 接起來才解碼
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                // A local listener stands in for the server, so the test controls how the reply is
                // split across TCP writes.
                listener.Start();
                BrokerConnectionParam param = BrokerConnectionParam.Load(ImplMCTP.CommonRegKey);
                // Port 0 lets the OS choose a free port, and the plugin's saved host is pointed at
                // it before connecting again.
                param.Host = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                param.Save(ImplMCTP.CommonRegKey);
                // Earlier host lines already hold the first failure, so the wait below starts at
                // from and can only match the second one.
                int from = s.Host.Count;
                Ui.Run(() => s.P.Connect(null));
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    byte[] reply = Encoding.Default.GetBytes("SrcSeqNo=1\u0001ErrCode=101\u0001ErrText=使用者或密碼錯誤\n");
                    // The prefix SrcSeqNo=1, SOH, ErrCode=101, SOH, ErrText= takes 31 bytes, so
                    // under a multi-byte default encoding the 32nd byte is only the start of the
                    // first Chinese character. The 300 ms pause makes the plugin receive that half
                    // character as a separate read.
                    client.GetStream().Write(reply, 0, 32);
                    Thread.Sleep(300);
                    client.GetStream().Write(reply, 32, reply.Length - 32);
                    // The reply must be joined before decoding: the host line shows the code in
                    // parentheses and the text intact.
                    Assert.Contains("登入失敗(101): 使用者或密碼錯誤", s.Host.WaitFor("Connection Disconnected", from));
                }
                listener.Stop();
            }
        }

        [Fact]
        public void LinkLossReconnectsBySelf()
        {
            // The proxy is built after the session has saved its server host, and its constructor
            // overwrites that host so the plugin connects through the proxy.
            using (PluginSession s = new PluginSession(connect: false))
            using (LinkProxy proxy = new LinkProxy(s))
            {
                // 等待委託查詢回覆時斷線: 重新登入後查詢完成即連線完成
                int queries = 0;
                // The first order query (Cmd=a) returns null, which ends that pump and closes both
                // sockets; every later message passes unchanged.
                proxy.ToServer = m => m.Contains("Cmd=a") && Interlocked.Increment(ref queries) == 1 ? null : m;
                s.Connect();
                // Exactly two queries means the plugin signed on again by itself and repeated the
                // query before Connect saw the Connected line.
                Assert.Equal(2, queries);

                // Killing the server drops the link; the plugin has 10 s to notice and 20 s to
                // reconnect once Start relaunches the server on the same port.
                s.Server.Stop();
                Assert.True(SpinWait.SpinUntil(() => !s.P.IsConnected, 10000));
                s.Server.Start();
                Assert.True(SpinWait.SpinUntil(() => s.P.IsConnected, 20000));
            }
        }

        [Fact]
        public void AccountsIncludeGroupsAndTraderAccountProperty()
        {
            // The settings callback runs while the fresh registry key is open, adding an empty
            // AccGroups subkey before the plugin is created.
            using (PluginSession s = new PluginSession(key => key.CreateSubKey("AccGroups\\群組一").Close()))
            {
                MTPA_ITradingPluginInfo2 info = s.Plugin;
                // The group comes after the real account, with its name wrapped as [-name-].
                Assert.Equal(new string[] { PluginSession.Account, "[-群組一-]" }, info.AccountNames);
                Assert.Equal(info.AccountNames, info.Accounts);

                MTPA_ITraderPropertiesInfo props = s.Plugin;
                // With blank params the expected Account is the session's account.
                Assert.Equal(PluginSession.Account, props.get_Property(1, new TraderAdditionalParams(), MTPA_TraderProperties.Account));
                TraderAdditionalParams p = new TraderAdditionalParams();
                p.BranchID = "F002";
                p.AcNo = "7654321";
                p.SubAcNo = "01";
                // Filled params build BranchID-AcNo-SubAcNo, for example F002, 7654321 and 01 give
                // F002-7654321-01.
                Assert.Equal("F002-7654321-01", props.get_Property(1, p, MTPA_TraderProperties.Account));
            }
        }

        [Fact]
        public void SymbologyGivesBackWhatItWasGiven()
        {
            using (PluginSession s = new PluginSession(connect: false))
            {
                // PluginSession.Sym is a pipe-separated broker symbol, and the plugin must split
                // it into name, exchange, big point value and expiry.
                MTPA_MCSymbolInfo2 info = ((MTPA_ITradingPluginSymbology3)s.Plugin).get_MCSymbolInfo(PluginSession.Sym);
                Assert.Equal("TXF", info.SymbolName);
                Assert.Equal("TAIFEX", info.SymbolExchange);
                Assert.Equal(200, info.BigPointValue);
                Assert.Equal(new DateTime(2026, 12, 16), info.SymbolExpiry);
                // Building the broker name back from the parsed info must give the original
                // string.
                Assert.Equal(PluginSession.Sym, ((MTPA_ITradingPluginSymbology3)s.Plugin).get_BrokerSymbolName(info));
                Assert.Equal(MTPA_MCSymbolCategories.Future, ((MTPA_ITradingPluginSymbology2)s.Plugin).get_SymbolCategory(PluginSession.Sym));
                // A string with a different field layout must give an info with an empty
                // SymbolName rather than throw.
                Assert.Equal(string.Empty, ((MTPA_ITradingPluginSymbology3)s.Plugin).get_MCSymbolInfo("0|TAIFEX|F|TXF|TXF|M|2026/12/16").SymbolName);
            }
        }

        /// <summary>
        /// Minimal host for the property dialog: the test gives it the plugin and afterwards reads
        /// the TraderAdditionalParams the dialog stored on it.
        /// </summary>
        class PropertiesHost : MTPA_HOST_ITradingPlugin
        {
            public object Plugin { get; set; }
            public object TraderAdditionalParams { get; set; }
        }

        [Fact]
        public async Task PropertyWindowSavesConnectionAndTraderParamsRoundTrip()
        {
            using (PluginSession s = new PluginSession(connect: false))
            {
                PropertiesHost host = new PropertiesHost();
                host.Plugin = s.Plugin;
                // The dialog is created on the UI thread because ShowProperties opens a modal form
                // there.
                MTPA_ITradingPluginPropertiesWindow2 dlg = Ui.Run(() => new XSimPropertyDlg());
                Ui.Run(() => dlg.SetDefaultProperties(host, new MTPA_MCSymbolInfo2()));
                // The fill task must start before ShowProperties, because that call blocks the
                // test thread until the dialog closes; OnControl's UI calls run inside the modal
                // loop.
                Task fill = Ui.OnControl("Host", c =>
                {
                    c.Text = "127.0.0.1:7777";
                    c.FindForm().Controls.Find("AcNo", true)[0].Text = "1234567";
                    c.FindForm().Controls.Find("StrategyName", true)[0].Text = "大眾版預設交易模組";
                    // Pressing the accept button closes the dialog, so ShowProperties can return
                    // true.
                    c.FindForm().AcceptButton.PerformClick();
                });
                Assert.True(Ui.Run(() => dlg.ShowProperties(0, host, new MTPA_MCSymbolInfo2())));
                // Awaiting brings out any exception or timeout from the fill step.
                await fill;

                Assert.Equal("127.0.0.1:7777", BrokerConnectionParam.Load(ImplMCTP.CommonRegKey).Host);
                TraderAdditionalParams p = (TraderAdditionalParams)host.TraderAdditionalParams;
                Assert.Equal("1234567", p.AcNo);

                MTPA_ITPSerializable ser = s.Plugin;
                // Serializing and then deserializing must keep the strategy name typed in the
                // dialog.
                TraderAdditionalParams back = (TraderAdditionalParams)ser.DeSerializeTraderAdditionalParams(ser.SerializeTraderAdditionalParams(p));
                Assert.Equal("大眾版預設交易模組", back.StrategyName);
                // Serialized data of another type must be refused with a SerializationException.
                Assert.Throws<SerializationException>(() => ser.DeSerializeTraderAdditionalParams(Tools.SerializeImpl(new List<string>())));
                // Connection params must also round trip through the plugin's serializers, keeping
                // the host saved by the dialog.
                BrokerConnectionParam conn = (BrokerConnectionParam)s.Plugin.DeSerializeConnectionParams(
                    s.Plugin.SerializeConnectionParams(BrokerConnectionParam.Load(ImplMCTP.CommonRegKey)));
                Assert.Equal("127.0.0.1:7777", conn.Host);
            }
        }
    }
}
