/*
 * Drives a plugin session against a simulated server to check quotes, profit and order handling.
 * Limit, stop and stop-limit orders are held until a quote reaches their price, then go to the
 * server under the host's original id. A canceled held order never triggers, and a modified one
 * triggers only at its new price. A modify of an order already at the broker changes it there.
 * Host messages are matched as text, often from an index taken with Host.Count before the step
 * under test.
 */
using System;
using ATPluginInterface;
using Xunit;

namespace XSim.Tests
{
    /// <summary>報價、洗價機保留的委託 (觸價、刪單、改單) 與已送出委託的改單</summary>
    public class WashMachineTests
    {
        static MTPA_SOrder3 BuyLimit(double price)
        {
            return PluginSession.SOrder(MTPA_OrdrActn.Buy, MTPA_OrdrCtgry.Limit, 1, limit: price);
        }

        [Fact]
        public void QuotesReachHostAndOpenProfitFollowsThePrice()
        {
            using (PluginSession s = new PluginSession())
            {
                s.Trader(1);
                s.Order(1, PluginSession.SOrder(MTPA_OrdrActn.Buy, MTPA_OrdrCtgry.Market, 2));
                s.Host.WaitFor("Position F001-1234567- 2 17000");

                // Later waits pass this index so that only messages arriving after it count.
                int from = s.Host.Count;
                // The second and third prices reach the host as BuyPrice and SellPrice. The first
                // price, 17010, is 10 points over the 17000 entry on 2 lots, and that gain gives
                // OpenPL 4000, which is 200 per point per lot. Total profit matches it.
                s.Server.Price("TXF 17010 17009 17011");
                s.Host.WaitFor("RealTime " + PluginSession.Sym + " BuyPrice 17009", from);
                s.Host.WaitFor("RealTime " + PluginSession.Sym + " SellPrice 17011", from);
                s.Host.WaitFor("PositionUpdate F001-1234567- OpenPL 4000", from);
                s.Host.WaitFor("Account F001-1234567- TotalProfitLoss 4000", from);
            }
        }

        [Fact]
        public void HeldLimitOrderTriggersAtItsPriceAndFillsUnderTheSameId()
        {
            using (PluginSession s = new PluginSession())
            {
                s.Trader(1);
                int id = s.Order(1, BuyLimit(16990));
                // This sell limit stays unfilled even though every later quote is above 5000.
                int outOfRange = s.Order(1, PluginSession.SOrder(MTPA_OrdrActn.Sell, MTPA_OrdrCtgry.Limit, 1, limit: 5000));
                s.Host.WaitFor(string.Format("Order {0} Connected", id));
                s.Quote(16995);
                // 16995 is above the buy limit, so nothing triggers yet.
                Assert.False(s.Host.Has(string.Format("Order {0} Filled", id)));

                s.Quote(16990);
                s.Host.WaitFor(string.Format("Order {0} Filled filled=1 avg=16990", id));
                // Once triggered, the order reaches the server as Pri=M TIF=I, and the log ties it
                // to the host's original id.
                s.Server.WaitFor("Qty=1 Pri=M TIF=I");
                Assert.Contains(string.Format("預設交易模組] OldAPOrderID=[{0}]", id), s.ReadLog());
                Assert.False(s.Host.Has(string.Format("Order {0} Filled", outOfRange)));
            }
        }

        [Fact]
        public void HeldStopTriggersAsMarketAndStopLimitAsLimit()
        {
            using (PluginSession s = new PluginSession())
            {
                s.Trader(1);
                int stop = s.Order(1, PluginSession.SOrder(MTPA_OrdrActn.Buy, MTPA_OrdrCtgry.Stop, 1, stop: 17020));
                int stopLimit = s.Order(1, PluginSession.SOrder(MTPA_OrdrActn.Sell, MTPA_OrdrCtgry.StopLimit, 1, limit: 16975, stop: 16980));
                s.Quote(17020);
                s.Host.WaitFor(string.Format("Order {0} Filled filled=1 avg=17020", stop));
                // Only the buy stop at 17020 fires, and the sell stop-limit waits for its own
                // stop.
                Assert.False(s.Host.Has(string.Format("Order {0} Filled", stopLimit)));

                s.Quote(16980);
                // At its 16980 stop, the stop-limit is sent as a limit at 16975 with TIF=R and
                // fills at 16980.
                s.Server.WaitFor("Side=S Qty=1 Pri=16975 TIF=R");
                s.Host.WaitFor(string.Format("Order {0} Filled filled=1 avg=16980", stopLimit));
            }
        }

        [Fact]
        public void CanceledHeldOrderNeverTriggers()
        {
            using (PluginSession s = new PluginSession())
            {
                s.Trader(1);
                int id = s.Order(1, BuyLimit(16990));
                s.Cancel(1, id);
                s.Host.WaitFor(string.Format("Order {0} Canceled", id));

                // Quotes at and below the old limit must not fill the canceled order.
                s.Quote(16990);
                s.Quote(16985);
                Assert.False(s.Host.Has(string.Format("Order {0} Filled", id)));
            }
        }

        [Fact]
        public void ModifiedHeldOrderTriggersAtTheNewPriceOnly()
        {
            using (PluginSession s = new PluginSession())
            {
                s.Trader(1);
                int id = s.Order(1, BuyLimit(16990));
                int from = s.Host.Count;
                s.Modify(1, id, BuyLimit(16980));
                s.Host.WaitFor(string.Format("Order {0} Connected", id), from);

                // Quoting the old 16990 price must not fill the order, which shows the old trigger
                // is gone.
                s.Quote(16990);
                Assert.False(s.Host.Has(string.Format("Order {0} Filled", id)));
                s.Quote(16980);
                s.Host.WaitFor(string.Format("Order {0} Filled filled=1 avg=16980", id));
            }
        }

        [Fact]
        public void ModifiedTriggeredOrderChangesItsPriceAtTheBroker()
        {
            using (PluginSession s = new PluginSession())
            {
                s.Trader(1);
                int id = s.Order(1, PluginSession.SOrder(MTPA_OrdrActn.Sell, MTPA_OrdrCtgry.StopLimit, 1, limit: 16990, stop: 16980));
                s.Host.WaitFor(string.Format("Order {0} Connected", id));
                int from = s.Host.Count;
                s.Quote(16980);
                // Reaching the 16980 stop sends a limit at 16990 to the server and a second
                // Connected to the host.
                s.Server.WaitFor("Side=S Qty=1 Pri=16990 TIF=R");
                s.Host.WaitFor(string.Format("Order {0} Connected", id), from);

                // With default settings, modifying the triggered order sends the new price 16985
                // to the server, and the host never sees a cancel.
                s.Modify(1, id, PluginSession.SOrder(MTPA_OrdrActn.Sell, MTPA_OrdrCtgry.Limit, 1, limit: 16985, stop: 16985));
                s.Server.WaitFor("Side=S Qty=1 Pri=16985 TIF=R");
                s.Quote(16985);
                s.Host.WaitFor(string.Format("Order {0} Filled filled=1 avg=16985", id));
                Assert.False(s.Host.Has(string.Format("Order {0} Canceled", id)));
            }
        }

        [Fact]
        public void ModifiedSentOrderIsCanceledAndPlacedAgainUnderTheSameId()
        {
            // With OrderReplacing off, a modify of a sent order becomes a delete (Cmd=d) plus a
            // fresh order at the new price. The host still sees only a new Connected under the
            // same id.
            using (PluginSession s = new PluginSession(key => key.SetValue("OrderReplacing", "False")))
            {
                s.Trader(1);
                int id = s.Order(1, BuyLimit(16990));
                s.Host.WaitFor(string.Format("Order {0} Connected", id));
                int from = s.Host.Count;
                s.Modify(1, id, BuyLimit(16995));
                s.Server.WaitFor("Cmd=d");
                s.Server.WaitFor("Pri=16995 TIF=R");
                s.Host.WaitFor(string.Format("Order {0} Connected", id), from);
                Assert.False(s.Host.Has(string.Format("Order {0} Canceled", id)));

                s.Quote(16995);
                s.Host.WaitFor(string.Format("Order {0} Filled filled=1 avg=16995", id));
            }
        }
    }
}
