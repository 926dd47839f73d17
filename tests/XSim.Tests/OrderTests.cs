/*
 * Places market and limit orders through PluginSession against the server process and checks the
 * host callbacks. It covers fills and positions, update requests, resting limit orders with
 * cancels across a reconnect, and fill reports split in two. It also covers rejections from the
 * server or a broken link, unknown accounts and strategies, and confirmation dialogs for manual
 * orders. Most tests first call Trader so quotes flow at 17000, then wait on Order and Position
 * lines. Dialogs are answered by Ui.Click, which must start before the order call that opens them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ATPluginInterface;
using Xunit;

namespace XSim.Tests
{
    /// <summary>市價、限價單: 下單、成交、部位、拒絕、刪單、平倉確認</summary>
    public class OrderTests
    {
        static readonly MTPA_SOrder3 Buy2 = PluginSession.SOrder(MTPA_OrdrActn.Buy, MTPA_OrdrCtgry.Market, 2);
        static readonly MTPA_SOrder3 Sell2 = PluginSession.SOrder(MTPA_OrdrActn.Sell, MTPA_OrdrCtgry.Market, 2);

        [Fact]
        public void MarketOrdersFillAndReportPosition()
        {
            using (PluginSession s = new PluginSession())
            {
                // Trader sets the quote to 17000, so market orders fill at that price.
                s.Trader(1);
                int id = s.Order(1, Buy2);
                s.Host.WaitFor(string.Format("Order {0} Connected", id));
                Assert.Contains("avg=17000 acc=F001-1234567-", s.Host.WaitFor(string.Format("Order {0} Filled filled=2", id)));
                s.Host.WaitFor("Position F001-1234567- 2 17000");

                // The next waits start here so the earlier Filled and Position lines are not
                // matched again.
                int from = s.Host.Count;
                id = s.Order(1, Sell2);
                s.Host.WaitFor(string.Format("Order {0} Filled filled=2", id), from);
                s.Host.WaitFor("Position F001-1234567- 0", from);
            }
        }

        [Fact]
        public void RequestUpdatesReportsPositionsAndAccountValues()
        {
            using (PluginSession s = new PluginSession())
            {
                s.Trader(1);
                s.Order(1, Buy2);
                s.Host.WaitFor("Position F001-1234567- 2 17000");

                int from = s.Host.Count;
                // The price has not moved from 17000, so the resent position must show an OpenPL
                // of 0.
                Ui.Run(() => ((MTPA_ITradingPlugin3)s.Plugin).RequestUpdates(MTPA_UpdatableItems.PendingOrderUpdates));
                s.Host.WaitFor("Position F001-1234567- 2 17000", from);
                s.Host.WaitFor("PositionUpdate F001-1234567- OpenPL 0", from);
                Ui.Run(() => ((MTPA_ITradingPlugin3)s.Plugin).RequestUpdates(MTPA_UpdatableItems.OpenPositionUpdates));
                // The search still starts at from, so an account line sent after either request
                // satisfies it.
                s.Host.WaitFor("Account F001-1234567- TotalProfitLoss", from);
            }
        }

        [Fact]
        public void SentLimitOrderRestsCancelsAndFillsAtThePrice()
        {
            // OrderReplacing is written before the plugin starts; connect is false because the
            // proxy must reroute the host first.
            using (PluginSession s = new PluginSession(key => key.SetValue("OrderReplacing", "False"), connect: false))
            using (LinkProxy proxy = new LinkProxy(s))
            {
                s.Connect();
                s.Trader(1);
                int id = s.Order(1, PluginSession.SOrder(MTPA_OrdrActn.Buy, MTPA_OrdrCtgry.Limit, 1, limit: 16990));
                s.Host.WaitFor(string.Format("Order {0} Connected", id));
                // The server output shows the limit price and TIF value the plugin sent.
                s.Server.WaitFor("Pri=16990 TIF=R");
                s.Cancel(1, id);
                s.Host.WaitFor(string.Format("Order {0} Canceled", id));

                // 斷線時的刪單不送出, 重新連線後再刪
                id = s.Order(1, PluginSession.SOrder(MTPA_OrdrActn.Buy, MTPA_OrdrCtgry.Limit, 1, limit: 16980));
                s.Host.WaitFor(string.Format("Order {0} Connected", id));
                // The first cancel is made while the link is down; after reconnecting the order is
                // cancelled again, and only a Canceled line is required.
                s.Server.Stop();
                Assert.True(SpinWait.SpinUntil(() => !s.P.IsConnected, 10000));
                s.Cancel(1, id);
                s.Server.Start();
                Assert.True(SpinWait.SpinUntil(() => s.P.IsConnected, 20000));
                s.Cancel(1, id);
                s.Host.WaitFor(string.Format("Order {0} Canceled", id));

                // 成交分兩筆回報: 部位逐筆增加
                proxy.ToClient = m =>
                {
                    // Each fill report (Cmd=r) carrying Qty=2 reaches the plugin as two identical
                    // reports of Qty=1, while other messages pass unchanged.
                    string half = m.Replace("\x01Qty=2\x01", "\x01Qty=1\x01");
                    return m.Contains("Cmd=r") ? half + half : m;
                };
                // Sets the quote to 17000 so a buy limit at 17000 can fill.
                s.Server.Price("TXF 17000");
                id = s.Order(1, PluginSession.SOrder(MTPA_OrdrActn.Buy, MTPA_OrdrCtgry.Limit, 2, limit: 17000));
                // The trailing space stops this from matching a longer position such as 12.
                s.Host.WaitFor("Position F001-1234567- 1 ");
                s.Host.WaitFor(string.Format("Order {0} Filled filled=2 avg=17000", id));
                s.Host.WaitFor("Position F001-1234567- 2 17000");
            }
        }

        [Fact]
        public void OrderTheServerOrTheLinkRefusesIsRejectedWithItsText()
        {
            using (PluginSession s = new PluginSession(key => key.SetValue("OrderReplacing", "False")))
            {
                s.Trader(1);
                // A limit price of 0 is refused by the server with a price error text.
                int id = s.Order(1, PluginSession.SOrder(MTPA_OrdrActn.Buy, MTPA_OrdrCtgry.Limit, 1, limit: 0));
                Assert.Contains("價格錯誤", s.Host.WaitFor(string.Format("Order {0} Rejected", id)));

                // 斷線後的委託被拒絕; 改這筆委託沒有作用, 也不出錯
                Ui.Run(() => s.P.Disconnect());
                // After Disconnect the order must be rejected with No connection, and modifying it
                // must return without throwing.
                id = s.Order(1, PluginSession.SOrder(MTPA_OrdrActn.Buy, MTPA_OrdrCtgry.Limit, 1, limit: 16990));
                Assert.Contains("No connection", s.Host.WaitFor(string.Format("Order {0} Rejected", id)));
                s.Modify(1, id, PluginSession.SOrder(MTPA_OrdrActn.Buy, MTPA_OrdrCtgry.Limit, 1, limit: 16980));
            }
        }

        [Fact]
        public void OrderForAnAccountOrStrategyThatDoesNotExistIsRejected()
        {
            using (PluginSession s = new PluginSession())
            {
                s.Trader(1);
                // An account the server does not know is rejected with that account named in the
                // text.
                int id = s.Order(1, Buy2, "F009-0000000-");
                Assert.Contains("帳號[F009-0000000-]不存在", s.Host.WaitFor(string.Format("Order {0} Rejected", id)));

                // Params is shared, so this strategy name goes with this order and any later one
                // of the session.
                s.Params.StrategyName = "沒有這個模組";
                id = s.Order(2, Buy2);
                Assert.Contains("交易模組[沒有這個模組]不存在", s.Host.WaitFor(string.Format("Order {0} Rejected", id)));
            }
        }

        [Fact]
        public async Task ManualOrderWithoutQuoteIsRejectedWhileWaitingForDataFeed()
        {
            // IsOrderWaitDataFeed is on and no Trader call is made, so no quote has arrived.
            using (PluginSession s = new PluginSession(key => key.SetValue("IsOrderWaitDataFeed", "True")))
            {
                // The click task starts first, because the order call blocks the test thread until
                // the dialog closes.
                Task ok = Ui.Click("OK");
                int id = s.Order(-1, Buy2);
                await ok;
                Assert.Contains("尚未收到商品(TXF)行情資料", s.Host.WaitFor(string.Format("Order {0} Rejected", id)));
            }
        }

        [Fact]
        public async Task ManualCloseOrReverseAsksFirstAndNoRejects()
        {
            using (PluginSession s = new PluginSession(key => key.SetValue("IsCheckCloseOrder", "True")))
            {
                // IsCheckCloseOrder is on, so a manual order that closes or reverses the position
                // must raise a Yes/No dialog.
                s.Trader(-1);
                s.Order(-1, Buy2);
                s.Host.WaitFor("Position F001-1234567- 2 17000");

                Task no = Ui.Click("No");
                int id = s.Order(-1, Sell2);
                await no;
                // Answering No must reject the order with a user-cancel text.
                Assert.Contains("使用者取消委託", s.Host.WaitFor(string.Format("Order {0} Rejected", id)));

                Task yes = Ui.Click("Yes");
                // Selling 4 lots against a long position of 2 reverses it to short 2; answering
                // Yes lets the order fill.
                id = s.Order(-1, PluginSession.SOrder(MTPA_OrdrActn.Sell, MTPA_OrdrCtgry.Market, 4));
                await yes;
                s.Host.WaitFor(string.Format("Order {0} Filled filled=4", id));
                s.Host.WaitFor("Position F001-1234567- -2");

                // 3 口對 -2 口既非平倉也非反轉: 不問
                id = s.Order(-1, PluginSession.SOrder(MTPA_OrdrActn.Buy, MTPA_OrdrCtgry.Market, 3));
                s.Host.WaitFor(string.Format("Order {0} Filled filled=3", id));
            }
        }
    }
}
