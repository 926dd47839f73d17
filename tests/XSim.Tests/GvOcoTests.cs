/*
 * Tests the plugin's strategy-value lookup and the SMART OCO logic of OCOGroupOrders.
 * GetGroupOPPrice must read back what UseGvData.SetStrategyPosition wrote. The Insert helper sets
 * the sort and send-all options in the plugin's common settings and passes a batch of limit orders
 * against a reference price of 17000. It reports the orders OCOGroupOrders chose to send, each as
 * its limit price plus M when the order was turned into a market order. The last test fills
 * KeepOrders and the group map by hand to check the cancel and same-group lookups.
 */
using System;
using System.Collections.Generic;
using ATPluginInterface;
using Fenvivia;
using MCTP;
using Xunit;

namespace XSim.Tests
{
    /// <summary>策略數值 (GlobalVariable) 與 SMART OCO 排序送單</summary>
    public class GvOcoTests
    {
        [Fact]
        public void GroupPriceReadsWhatTheStrategyPositionWrote()
        {
            using (PluginSession s = new PluginSession(connect: false))
            {
                // Stores price, entry, exit and position for a strategy under the module name that
                // GetGroupOPPrice looks up.
                UseGvData.SetStrategyPosition("模組一", "突破策略", 17005.5, 2, 3, -4);
                double price = 0;
                int entry = 0, exit = 0, position = 0;
                Assert.True(s.Plugin.GetGroupOPPrice("模組一", ref price, ref entry, ref exit, ref position));
                Assert.Equal(new object[] { 17005.5, 2, 3, -4 }, new object[] { price, entry, exit, position });
                Assert.Contains("從MC策略【突破策略】取得資料", s.ReadLog());

                // price still holds 17005.5 from the call above, so the 0 check shows that a miss
                // resets the ref outputs.
                Assert.False(s.Plugin.GetGroupOPPrice("沒寫過的模組", ref price, ref entry, ref exit, ref position));
                Assert.Equal(0, price);
                Assert.Contains("GV查無資料", s.ReadLog());
            }
        }

        /// <summary>
        /// Builds the order through PluginSession.SOrder, then marks it as opening or closing a
        /// position.
        /// </summary>
        static MTPA_SOrder3 Limit(MTPA_OrdrActn action, double price, int qty, MTPA_OrdrType type = MTPA_OrdrType.OpenPosition)
        {
            MTPA_SOrder3 o = PluginSession.SOrder(action, MTPA_OrdrCtgry.Limit, qty, limit: price);
            o.Type = type;
            return o;
        }

        /// <summary>送出的單: (原限價, 是否轉市價)</summary>
        static List<string> Insert(SMART_OCO_SortedType sorted, bool sendAll, params MTPA_SOrder3[] orders)
        {
            // Every call uses a fresh session, so the changed settings do not carry over to the
            // next call.
            using (PluginSession s = new PluginSession(connect: false))
            {
                SmartOcoSetting setting = s.Plugin.CommonSettings.SMART_OCO_Setting;
                setting.TradeThroughSortedType = sorted;
                setting.TradeNotThroughSortedType = sorted;
                setting.TradeThroughSendAll = sendAll;
                OCOGroupOrders oco = new OCOGroupOrders(s.Plugin);
                Dictionary<int, double> prices = new Dictionary<int, double>();
                // Each returned OCOOrder is matched back to its input by quantity and action to
                // recover the limit price, so inputs in one call must differ in one or the other.
                foreach (OCOOrder o in oco.InsertOrder(1, orders, 17000, PluginSession.Account, PluginSession.Sym, null))
                    prices[o.SN] = Array.Find(orders, x => x.Quantity == o.Qty && x.Action == o.SOrder3.Action).LimitPrice;
                // SendOrders holds the orders chosen to go out, in send order.
                return oco.SendOrders.ConvertAll(o => string.Format("{0}{1}", prices[o.SN], o.isConnvertToMarket ? "M" : ""));
            }
        }

        [Fact]
        public void InsertOrderSendsTradeThroughOrdersInTheSortedOrder()
        {
            MTPA_SOrder3[] orders =
            {
                Limit(MTPA_OrdrActn.BID, 17010, 3),
                Limit(MTPA_OrdrActn.BID, 17020, 1, MTPA_OrdrType.ClosePosition),
                Limit(MTPA_OrdrActn.ASK, 16990, 2),
                Limit(MTPA_OrdrActn.BID, 16950, 4),
            };
            // Against 17000, the buys at 17010 and 17020 and the sell at 16990 trade through,
            // while the buy at 16950 does not. Without send-all, one through order per side goes
            // out at market. The sort option picks the buy: 17020 under 價格, and 17010 (3 lots,
            // opening) under the other two. With send-all, all three go, 17020 first.
            Assert.Equal(new[] { "17020M", "16990M" }, Insert(SMART_OCO_SortedType.價格, false, orders));
            Assert.Equal(new[] { "17010M", "16990M" }, Insert(SMART_OCO_SortedType.數量價格, false, orders));
            Assert.Equal(new[] { "17010M", "16990M" }, Insert(SMART_OCO_SortedType.入場價格, false, orders));
            Assert.Equal(new[] { "17020M", "17010M", "16990M" }, Insert(SMART_OCO_SortedType.價格, true, orders));
        }

        [Fact]
        public void InsertOrderWithNothingThroughSendsTheNearestLimitOrders()
        {
            // Nothing trades through 17000, so the nearest order on each side goes out as a plain
            // limit: the sell at 17050 rather than 17080, and the buy at 16950 rather than 16900.
            Assert.Equal(new[] { "17050", "16950" }, Insert(SMART_OCO_SortedType.價格, false,
                Limit(MTPA_OrdrActn.ASK, 17050, 1), Limit(MTPA_OrdrActn.ASK, 17080, 2),
                Limit(MTPA_OrdrActn.BID, 16950, 3), Limit(MTPA_OrdrActn.BID, 16900, 4)));
        }

        [Fact]
        public void CancelListLeavesOutTheOrderItself()
        {
            using (PluginSession s = new PluginSession(connect: false))
            {
                OCOGroupOrders oco = new OCOGroupOrders(s.Plugin);
                List<OCOOrder> orders = oco.InsertOrder(1, new[] { Limit(MTPA_OrdrActn.BID, 16950, 1), Limit(MTPA_OrdrActn.ASK, 17050, 1), Limit(MTPA_OrdrActn.ASK, 17080, 1) },
                    17000, PluginSession.Account, PluginSession.Sym, null);
                // The group ID and order IDs 101 to 103 are set by hand so the lookups have a
                // group to work from.
                int group = oco.GetOCOGroupID();
                for (int i = 0; i < orders.Count; i++)
                {
                    orders[i].MCOrderID = 101 + i;
                    orders[i].OCOGroupID = group;
                    oco.KeepOrders.Add(orders[i].MCOrderID, orders[i]);
                }
                // The group map holds its member IDs as a comma-separated string.
                oco.SetGroupIDMap(group, "101,102,103");

                // The cancel list for 101 holds only the other members, while the same-group list
                // for 102 includes 102 itself.
                Assert.Equal(new[] { 102, 103 }, oco.GetCancelOrderList(101).ConvertAll(o => o.MCOrderID));
                Assert.Equal(new[] { 101, 102, 103 }, oco.GetSameGroupOrder(102).ConvertAll(o => o.MCOrderID));
            }
        }
    }
}
