/*
 * Holds a trader's account fields and strategy name as a serializable class, plus a struct of
 * per-strategy flags for notifying on order sending and on order reports.
 */
using System;

namespace Fenvivia
{
    /// <summary>MC 交易員的參數: 帳號(分公司-帳號-子帳號)與交易模組名稱</summary>
    [Serializable]
    public class TraderAdditionalParams
    {
        public string BranchID { get; set; }
        public string AcNo { get; set; }
        public string SubAcNo { get; set; }
        public string StrategyName { get; set; }

        public TraderAdditionalParams()
        {
            // Starting empty rather than null lets callers read or compare every field without
            // null checks.
            BranchID = string.Empty;
            AcNo = string.Empty;
            SubAcNo = string.Empty;
            StrategyName = string.Empty;
        }
    }

    /// <summary>交易模組: 下單與回報是否通知 (簡訊/MSN/APP)</summary>
    public struct TraderStrategy
    {
        public string Name;
        public bool IsSMSOrderSend;
        public bool IsSMSOrderRpt;
        public bool IsMSNOrderSend;
        public bool IsMSNOrderRpt;
        public bool IsAPPOrderSend;
        public bool IsAPPOrderRpt;
    }
}
