/*
 * Checks four separate simulator rules, with no state shared between tests: the shared-memory
 * cycle queue, the near-month contract date, trader id reuse and registry-backed settings. The
 * queue test opens a writer and a reader under one name and drives them through overflow,
 * wrap-around and two concurrent writers. It then deletes the queue's files from the temp
 * directory.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Cube.KFCLib;
using Cubic.CSTC.TW;
using Fenvivia;
using MCTP;
using Microsoft.Win32;
using Xunit;

namespace XSim.Tests
{
    /// <summary>佇列、近月合約與設定的規則</summary>
    public class RuleTests
    {
        [Fact]
        public void QueueKeepsOrderDropsWhenFullAndWrapsAround()
        {
            // A fresh name keeps runs apart, and Open returns null until Create has made the
            // queue.
            string name = "test-" + Guid.NewGuid().ToString("N");
            Assert.Null(CCycleQueueSM.Open(name));
            using (CCycleQueueSM writer = CCycleQueueSM.Create(name))
            using (CCycleQueueSM reader = CCycleQueueSM.Open(name))
            {
                // Each 64 KB message carries its index in the first byte. Of the 17 written, only
                // the first 15 come back, so the later ones are dropped rather than overwriting
                // older ones, and Peek then returns null.
                byte[] big = new byte[64 * 1024];
                for (int i = 0; i < 17; i++)
                {
                    big[0] = (byte)i;
                    writer.Add(big);
                }
                for (int i = 0; i < 15; i++)
                    Assert.Equal(i, reader.Peek()[0]);
                Assert.Null(reader.Peek());

                // Each pair is read back at once, which pushes the write position past the end of
                // the buffer.
                for (int i = 0; i < 20; i++)
                {
                    writer.Add(Encoding.Default.GetBytes("TXF|T|" + i));
                    writer.Add(big);
                    Assert.Equal("TXF|T|" + i, Encoding.Default.GetString(reader.Peek()));
                    Assert.Equal(big.Length, reader.Peek().Length);
                }

                // 同一佇列的兩個寫入者同時加入: 訊息都完整, 各自的順序不變
                using (CCycleQueueSM other = CCycleQueueSM.Open(name))
                {
                    Parallel.Invoke(
                        () => { for (int i = 0; i < 3000; i++) writer.Add(Encoding.Default.GetBytes("A" + i)); },
                        () => { for (int i = 0; i < 3000; i++) other.Add(Encoding.Default.GetBytes("B" + i)); });
                }
                int a = 0, b = 0;
                byte[] m;
                while ((m = reader.Peek()) != null)
                {
                    string t = Encoding.Default.GetString(m);
                    // Each writer's sequence must stay in order whatever the interleaving, and a
                    // total of 6000 means no message was lost.
                    Assert.Equal(t[0] == 'A' ? "A" + a++ : "B" + b++, t);
                }
                Assert.Equal(6000, a + b);
            }
            // Both files are deleted only after every handle has been disposed.
            string path = Path.Combine(Path.GetTempPath(), "CCycleQueueSM", name);
            File.Delete(path);
            File.Delete(path + ".lock");
        }

        [Fact]
        public void NearDeliveryMonthRollsAfterTheThirdWednesday()
        {
            // The first date is that month's third Wednesday and still maps to that month. The
            // next day rolls over to the following month, here across the year end.
            Assert.Equal(new DateTime(2026, 12, 1), MarketLoader.NearDeliveryMonth(new DateTime(2026, 12, 16)));
            Assert.Equal(new DateTime(2027, 1, 1), MarketLoader.NearDeliveryMonth(new DateTime(2026, 12, 17)));
            Assert.Equal(new DateTime(2027, 4, 1), MarketLoader.NearDeliveryMonth(new DateTime(2027, 3, 18)));
        }

        [Fact]
        public void SameAccountStrategyAndSymbolGetTheSameAPTraderBeforeAnyOrder()
        {
            MCTrader trader = new MCTrader(1);
            Assert.Equal(trader.tryGetAPTraderID("F001-1234567-", "S", "TXF"), trader.tryGetAPTraderID("F001-1234567-", "S", "TXF"));
        }

        [Fact]
        public void SettingsComeFromTheRegistryWithDefaults()
        {
            string regKey = @"Software\XSimTests\" + Guid.NewGuid().ToString("N");
            CommonSettings s = new CommonSettings();
            // The key does not exist yet, so these checks see the defaults.
            s.Load(regKey);
            Assert.Equal(0.5, s.WashPriceRange);
            Assert.True(s.IsCheckWashPrice && s.OrderReplacing);
            Assert.False(s.IsOrderWaitDataFeed || s.IsCheckCloseOrder || s.IsSMART_OCO || s.IsDisconnectDeny);

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(regKey))
            {
                // Values are stored as strings, the enum name included, so Load must parse them.
                key.SetValue("WashPriceRange", "0.1");
                key.SetValue("OrderReplacing", "False");
                key.SetValue("SMART_OCO_TradeThroughSortedType", "數量價格");
                key.CreateSubKey("Connection").SetValue("PassWD", "1234");
            }
            s.Load(regKey);
            Assert.Equal("1234", BrokerConnectionParam.Load(regKey).PassWD);
            // The key is gone before the checks below, so they rely on Load having copied the
            // values into the object.
            Registry.CurrentUser.DeleteSubKeyTree(regKey);
            Assert.Equal(0.1, s.WashPriceRange);
            Assert.False(s.OrderReplacing);
            Assert.Equal(SMART_OCO_SortedType.數量價格, s.SMART_OCO_Setting.TradeThroughSortedType);
        }
    }
}
