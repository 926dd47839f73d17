/*
 * Converts symbol records to and from pipe-delimited ID strings and tells whether a category
 * counts as a stock category. The MTPA_MCSymbolInfo overload of MakeMCSymbolID first copies into
 * an MTPA_MCSymbolInfo2 with fixed defaults, so its IDs always end in big point value 1. The two
 * parsers return false and blank SymbolName when a string is empty, too short, or has a bad
 * category or date.
 */
using System;
using ATPluginInterface;

namespace MCTP
{
    /// <summary>MCTP的工具</summary>
    public class MCTPTools
    {
        /// <summary>產生MCSymbol的ID</summary>
        /// <param name="MCSymbolInfo"></param>
        /// <returns></returns>
        public static string MakeMCSymbolID(ref MTPA_MCSymbolInfo MCSymbolInfo)
        {
            // An unnamed symbol yields an empty ID without building the converted copy.
            if (string.IsNullOrEmpty(MCSymbolInfo.SymbolName)) return string.Empty;
            MTPA_MCSymbolInfo2 v = ToMCSymbolInfo2(MCSymbolInfo);
            return MakeMCSymbolID(ref v);
        }  

        public static string MakeMCSymbolID(ref MTPA_MCSymbolInfo2 MCSymbolInfo)
        {
            if (string.IsNullOrEmpty(MCSymbolInfo.SymbolName)) return string.Empty;
            // Five fields: category 2 with big point 50 gives "2|exch|name|<expiry>|50". The '/'
            // in the date format is the current culture's date separator, so IDs depend on
            // culture.
            return string.Format("{0}|{1}|{2}|{3:yyyy/MM/dd}|{4}",
               (int)MCSymbolInfo.SymbolCategory, MCSymbolInfo.SymbolExchange, MCSymbolInfo.SymbolName, MCSymbolInfo.SymbolExpiry, MCSymbolInfo.BigPointValue);
        }

        /// <summary>轉換字串成MCSymbolInfo</summary>
        /// <param name="MCSymbolInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool MakeMCSymbolInfo(ref MTPA_MCSymbolInfo MCSymbolInfo, string value)
        {
            // The while runs at most once, because every path inside either breaks to the failure
            // code or returns true.
            while (!string.IsNullOrEmpty(value))
            {
                string[] param = value.Split(new char[] { '|' });
                int cat;
                if (param.Length < 4 || !int.TryParse(param[0], out cat)) break;
                MCSymbolInfo.SymbolCategory = (MTPA_MCSymbolCategories)cat;
                MCSymbolInfo.SymbolExchange = param[1];
                MCSymbolInfo.SymbolName = param[2];
                // Fields already assigned stay set when the expiry fails to parse; only SymbolName
                // is blanked below.
                if (!DateTime.TryParse(param[3], out MCSymbolInfo.SymbolExpiry)) break;               
                return true;
            }
            MCSymbolInfo.SymbolName = string.Empty;
            return false;
        }

        /// <summary>轉換字串成MCSymbolInfo2</summary>
        /// <param name="MCSymbolInfo2"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool MakeMCSymbolInfo2(ref MTPA_MCSymbolInfo2 MCSymbolInfo2, string value)
        {
            while (!string.IsNullOrEmpty(value))
            {
                string[] param = value.Split(new char[] { '|' });
                int cat;
                if (param.Length < 4 || !int.TryParse(param[0], out cat)) break;
                MCSymbolInfo2.SymbolCategory = (MTPA_MCSymbolCategories)cat;
                MCSymbolInfo2.SymbolExchange = param[1];
                // More than six fields selects a longer layout with name at 4, expiry at 6 and big
                // point value at 8. Otherwise the short layout that MakeMCSymbolID writes is used.
                if (param.Length > 6)
                {
                    try
                    {
                        MCSymbolInfo2.SymbolName = param[4];
                        // A failed parse sets BigPointValue to 0 but does not fail the call.
                        double.TryParse(param[8], out MCSymbolInfo2.BigPointValue);
                        if (!DateTime.TryParse(param[6], out MCSymbolInfo2.SymbolExpiry)) break;
                    }
                    catch (Exception _e)
                    {
                        // Any exception here, such as seven or eight fields with no index 8, is
                        // logged and ends in failure.
                        BaseImplMCTP.Writelog("ToolsMCTP.MakeMCSymbolInfo2 Erro:" + value + ",Exception:" + _e.Message);
                        break;
                    }
                }
                else
                {
                    MCSymbolInfo2.SymbolName = param[2];
                    // A fifth field, as MakeMCSymbolID writes, supplies the big point value. With
                    // exactly four fields, BigPointValue keeps whatever the caller's struct held.
                    if (param.Length > 4)
                        double.TryParse(param[4], out MCSymbolInfo2.BigPointValue);
                    if (!DateTime.TryParse(param[3], out MCSymbolInfo2.SymbolExpiry)) break;
                }
                return true;
            }
            MCSymbolInfo2.SymbolName = string.Empty;
            return false;
        }

        /// <summary>轉換</summary>
        /// <param name="source"></param>
        /// <returns></returns>
        private static MTPA_MCSymbolInfo2 ToMCSymbolInfo2(MTPA_MCSymbolInfo source)
        {
            // Fields MTPA_MCSymbolInfo lacks get fixed values: big point 1.0, min move 1, price
            // scale 0.01, put/call 0 and strike 0.
            MTPA_MCSymbolInfo2 result = default(MTPA_MCSymbolInfo2);
            result.SymbolName = source.SymbolName;
            result.SymbolCategory = source.SymbolCategory;
            result.SymbolDescription = source.SymbolDescription;
            result.SymbolExchange = source.SymbolExchange;
            result.SymbolExpiry = source.SymbolExpiry;
            result.SymbolRoot = source.SymbolRoot;
            result.BigPointValue = 1.0;
            result.MinMove = 1;
            result.PriceScale = 0.01;
            result.PutOrCall = 0;
            result.StrikePrice = 0.0;
            return result;
        }

        /// <summary>是否股票類別?</summary>
        /// <param name="categories"></param>
        /// <returns></returns>
        public static bool IsStockCategory(MTPA_MCSymbolCategories categories)
        {
            // Only these three categories return true; every other value, including undefined
            // casts, falls through to false.
            switch (categories)
            {
                case MTPA_MCSymbolCategories.SysIndex:  //指數
                case MTPA_MCSymbolCategories.Indu:      //產業
                case MTPA_MCSymbolCategories.Sec:       //個股
                    return true;
            }
            return false;
        }
    }
}
