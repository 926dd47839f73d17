/*
 * Holds trading-center options, each with a default in its field initializer, which Load
 * overwrites from named values under a current-user registry key. RegValue.Get converts each value
 * and falls back to the value already in the field when the key or value is absent or cannot be
 * converted. A partial or missing key therefore leaves the other settings unchanged.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace Fenvivia
{
    /// <summary>
    /// 交易中心的共用設定, 存在登錄檔 HKEY_CURRENT_USER\CommonRegKey; 沒有的值用預設
    /// </summary>
    public class CommonSettings
    {
        public double WashPriceRange = 0.5;
        public bool IsCheckWashPrice = true;
        public bool OrderReplacing = true;
        public bool IsOrderWaitDataFeed = false;
        public bool IsCheckCloseOrder = false;
        public bool IsSMART_OCO = false;
        public bool IsDisconnectDeny = false;
        public LogDetailFlags LogDetailFlag = LogDetailFlags.Normal;
        public SmartOcoSetting SMART_OCO_Setting = new SmartOcoSetting();

        public void Load(string regKey)
        {
            // OpenSubKey opens read-only and returns null for a missing key; RegValue then keeps
            // every current value, so a repeated Load changes only values present in the registry.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regKey))
            {
                WashPriceRange = RegValue.Get(key, "WashPriceRange", WashPriceRange);
                IsCheckWashPrice = RegValue.Get(key, "IsCheckWashPrice", IsCheckWashPrice);
                OrderReplacing = RegValue.Get(key, "OrderReplacing", OrderReplacing);
                IsOrderWaitDataFeed = RegValue.Get(key, "IsOrderWaitDataFeed", IsOrderWaitDataFeed);
                IsCheckCloseOrder = RegValue.Get(key, "IsCheckCloseOrder", IsCheckCloseOrder);
                IsSMART_OCO = RegValue.Get(key, "IsSMART_OCO", IsSMART_OCO);
                IsDisconnectDeny = RegValue.Get(key, "IsDisconnectDeny", IsDisconnectDeny);
                LogDetailFlag = RegValue.Get(key, "LogDetailFlag", LogDetailFlag);
                // The nested settings object is updated in place, not replaced, so existing
                // references to it see the new values.
                SmartOcoSetting oco = SMART_OCO_Setting;
                oco.TradeThroughSortedType = RegValue.Get(key, "SMART_OCO_TradeThroughSortedType", oco.TradeThroughSortedType);
                oco.TradeNotThroughSortedType = RegValue.Get(key, "SMART_OCO_TradeNotThroughSortedType", oco.TradeNotThroughSortedType);
                oco.TradeThroughSendAll = RegValue.Get(key, "SMART_OCO_TradeThroughSendAll", oco.TradeThroughSendAll);
                oco.TradeNotThroughSendAll = RegValue.Get(key, "SMART_OCO_TradeNotThroughSendAll", oco.TradeNotThroughSendAll);
            }
        }
    }

    /// <summary>SMART OCO 的排序與送單設定</summary>
    public class SmartOcoSetting
    {
        /// <summary>可成交的單子如何排序</summary>
        public SMART_OCO_SortedType TradeThroughSortedType = SMART_OCO_SortedType.價格;
        /// <summary>不可成交的單子如何排序</summary>
        public SMART_OCO_SortedType TradeNotThroughSortedType = SMART_OCO_SortedType.價格;
        /// <summary>可成交的單子全部送出 (否則只送第一張)</summary>
        public bool TradeThroughSendAll = false;
        /// <summary>不可成交的單子全部送出 (否則只送第一張)</summary>
        public bool TradeNotThroughSendAll = false;
    }

    /// <summary>讀登錄檔的值, 沒有或格式不對時用預設</summary>
    internal static class RegValue
    {
        public static T Get<T>(RegistryKey key, string name, T def)
        {
            object v = key == null ? null : key.GetValue(name);
            if (v == null)
                return def;
            try
            {
                // Enums are parsed from the value's string form, so the registry may hold the
                // member name or its number; Enum.Parse here is case-sensitive.
                if (typeof(T).IsEnum)
                    return (T)Enum.Parse(typeof(T), v.ToString());
                // Other types convert with invariant culture: a DWORD 1 for a bool field gives
                // true, and the string 0.5 for a double gives 0.5.
                return (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                // Any conversion failure, such as text stored for a bool, returns the default
                // instead of throwing.
                return def;
            }
        }
    }
}
