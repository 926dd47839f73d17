/*
 * Checks that today's orders are confirmed against the broker after a lost link or a plugin
 * restart, and how owner ids tied to the trading day are parsed. Each session test turns
 * OrderReplacing off, places one buy limit at 16990, breaks the link or restarts the plugin, and
 * then waits on the host or the log.
 */
using System;
using System.Threading;
using ATPluginInterface;
using Fenvivia;
using Xunit;

namespace XSim.Tests
{
    /// <summary>今日委託: 重新連線或重新啟動後由委託查詢確認</summary>
    public class TDayOrderTests
    {
        static readonly MTPA_SOrder3 BuyLimit = PluginSession.SOrder(MTPA_OrdrActn.Buy, MTPA_OrdrCtgry.Limit, 1, limit: 16990);

        static void WaitForLog(PluginSession s, string part)
        {
            // Polls the whole log for up to 20 seconds and fails with the missing text.
            Assert.True(SpinWait.SpinUntil(() => s.ReadLog().Contains(part), 20000), "記錄沒有 " + part);
        }

        [Fact]
        public void FillWhileTheLinkWasDownReachesTheHostAfterReconnect()
        {
            using (PluginSession s = new PluginSession(key => key.SetValue("OrderReplacing", "False")))
            {
                s.Trader(1);
                int id = s.Order(1, BuyLimit);
                s.Host.WaitFor(string.Format("Order {0} Connected", id));

                // The plugin must see the link down before the server restarts, so the fill can
                // only arrive through reconnection.
                s.Server.Stop();
                Assert.True(SpinWait.SpinUntil(() => !s.P.IsConnected, 10000));
                s.Server.Start();
                s.Server.Price("TXF 16985");
                // A quote of 16985 lies under the buy limit, yet the fill is reported at the limit
                // price of 16990.
                Assert.Contains("avg=16990", s.Host.WaitFor(string.Format("Order {0} Filled filled=1", id)));
                s.Host.WaitFor("Position F001-1234567- 1 16990");
                Assert.True(SpinWait.SpinUntil(() => s.P.IsConnected, 10000));
            }
        }

        [Fact]
        public void RestartRestoresWorkingOrderThatTheQueryKeepsWorking()
        {
            using (PluginSession s = new PluginSession(key => key.SetValue("OrderReplacing", "False")))
            {
                s.Trader(1);
                s.Host.WaitFor(string.Format("Order {0} Connected", s.Order(1, BuyLimit)));
                s.Stop();

                s.Start();
                s.Connect();
                // After restart and reconnect, the log must show the order restored with its full
                // quantity still open.
                WaitForLog(s, "還原今日委託 F001-1234567- A0001 B x1 剩餘 x1");
                s.Server.Price("TXF 16990");
                WaitForLog(s, "今日委託 A0001 Filled x1 16990 剩餘 x0");
            }
        }

        [Fact]
        public void OwnerIdOfAnotherTradingDayIsNotToday()
        {
            string today = BrokerOrder.TradingDay.ToString("yyyyMMdd");
            Assert.Equal(12, BrokerOrder.ParseTDayBrokerOrderOwnerID(today + ".12"));
            // An id stamped with the previous trading day parses to 0, as an empty one does, while
            // today's id gives the number after the dot.
            Assert.Equal(0, BrokerOrder.ParseTDayBrokerOrderOwnerID(BrokerOrder.TradingDay.AddDays(-1).ToString("yyyyMMdd") + ".12"));
            Assert.Equal(0, BrokerOrder.ParseTDayBrokerOrderOwnerID(""));
        }
    }
}
