/*
 * Registers a fixed list of Taiwan futures product codes with a trading center. All of them share
 * one market object. It also builds full contract ids from a product code and the near delivery
 * month, which it finds from the third Wednesday of the month.
 */
using System;
using Fenvivia;

namespace Cubic.CSTC.TW
{
    public enum MarketSupport { TAIFEX, Futures }

    /// <summary>
    /// 台灣期貨交易所 (TAIFEX) 的期貨商品與近月合約
    /// </summary>
    public static class MarketLoader
    {
        /// <summary>
        /// One instance shared by every product registered in Initialize.
        /// </summary>
        static readonly SymbolMarket TwFutSymbolMarket_ = new SymbolMarket("台灣期貨");

        // 臺股期貨, 小型臺指, 微型臺指, 電子期貨, 金融期貨
        static readonly string[] Products_ = { "TXF", "MXF", "TMF", "TE", "TF" };

        public static SymbolMarket TwFutSymbolMarket
        {
            get { return TwFutSymbolMarket_; }
        }

        /// <summary>載入期貨商品; 有交易中心時登記到交易中心</summary>
        public static void Initialize(BaseTradingCenter tc, MarketSupport support)
        {
            // Without a trading center nothing is registered.
            if (tc == null)
                return;
            foreach (string product in Products_)
            {
                BrokerSymbol bsymb = new BrokerSymbol(product);
                bsymb.SymbolMarket = TwFutSymbolMarket_;
                tc.AddBrokerSymbol(bsymb);
            }
        }

        /// <summary>完整的期貨商品代號: 商品代號/近月年月 (如 TXF/2612)</summary>
        public static string GetTwFutSymbolIDFull(BrokerSymbol bsymb)
        {
            // Uses today's date, not anything from bsymb; yyMM gives the two-digit year and month
            // of the near contract.
            return bsymb.SymbolKey + "/" + NearDeliveryMonth(DateTime.Today).ToString("yyMM");
        }

        /// <summary>近月合約: 每月第三個星期三到期, 到期日之後為次月</summary>
        public static DateTime NearDeliveryMonth(DateTime day)
        {
            DateTime first = new DateTime(day.Year, day.Month, 1);
            // Days to the first Wednesday plus 14 gives the third Wednesday. If the 1st is a
            // Friday (5), then (3 - 5 + 7) % 7 = 5, so the first Wednesday is day 6 and expiry is
            // day 20.
            DateTime expiry = first.AddDays(((int)DayOfWeek.Wednesday - (int)first.DayOfWeek + 7) % 7 + 14);
            // Dates are compared without time of day: day 20 keeps this month and day 21 returns
            // the first day of the next month.
            return day.Date > expiry ? first.AddMonths(1) : first;
        }
    }
}
