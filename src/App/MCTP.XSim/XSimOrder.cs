/*
 * Registers a simulated-trading broker for the TAIFEX market and defines its order type.
 * BrokerCreater adds a connection creator and a restorer keyed by XSimOrder.PersistentName, so
 * saved orders are rebuilt through OnBrokerOrderRestore. XSimOrder adds three strings to
 * BrokerOrder: a time-in-force code, a price text and a symbol ID. They are filled either from a
 * persisted record or by the constructors for new, squaring and price-change orders.
 */
using System;
using System.Linq;

using Fenvivia;
using Cubic.CSTC;
using Cubic.CSTC.TW;

namespace XSim
{
    public class BrokerCreater : IBrokerCreater
    {
        public static readonly MarketSupport MarketSupport = MarketSupport.TAIFEX;

        public void LoadMarketConfig()
        {
            // Market data is loaded for TAIFEX only, with null passed as the first argument.
            MarketLoader.Initialize(null, MarketSupport);
        }

        public void Initialize(BrokerConnectionsTradingCenter tradingCenter)
        {
            InitializeBroker(tradingCenter);
        }

        public static void InitializeBroker(BrokerConnectionsTradingCenter tradingCenter)
        {
            tradingCenter.AddBrokerConnectionCreater("模擬交易", new XSimConnectionCreater());

            // 注册会从Persistent直接生成BrokerOrder的Constructor
            BrokerOrder.AddRestorer(XSimOrder.PersistentName, new BrokerOrderRestoreHandler(OnBrokerOrderRestore));
        }

        // 根据Persisten生成XSimOrder
        private static BrokerOrder OnBrokerOrderRestore(IBrokerOrderOwner owner, AccRec accRec, BrokerSymbol bsymb, PersistentSplitter ps)
        {
            return new XSimOrder(owner, accRec, bsymb, ps);
        }
    }

    /// <summary>
    /// XSim Order同时处理3 Order Type
    /// </summary>
    public class XSimOrder : BrokerOrder
    {
        public static readonly string PersistentName = "XSim";

        public string TIF_;
        public string StrPri_;
        public string OrdSymbID_;

        public override string RestorerName
        {
            get { return XSimOrder.PersistentName; }
        }

        // 根据Persistent生成BrokerOrder
        public XSimOrder(IBrokerOrderOwner owner, AccRec accRec, BrokerSymbol bsymb, PersistentSplitter ps)
            : base(owner, accRec, bsymb, ps)
        {
            // The three strings are read in the same order BuildPersistentString appends them
            // after the base data; changing one side alone would misalign every restored order.
            TIF_ = ps.FetchStr();
            StrPri_ = ps.FetchStr();
            OrdSymbID_ = ps.FetchStr();
        }

        protected override void BuildPersistentString(PersistentBuilder sb)
        {
            base.BuildPersistentString(sb);
            sb.Append(TIF_);
            sb.Append(StrPri_);
            sb.Append(OrdSymbID_);
        }

        /// <summary>
        /// 新单
        /// </summary>
        public XSimOrder(IBrokerOrderOwner owner, AccRec accRec, BrokerSymbol bsymb, OrderPType ptype,
            double pri, int qty, OrderEType etype)
            : base(owner, accRec, bsymb, pri, qty, etype)
        {
            // Only limit and stop types get "R"; every other type, market and limit-close
            // included, gets "I".
            TIF_ = (ptype == OrderPType.ORDER_LIMIT || ptype == OrderPType.ORDER_STOP) ? "R" : "I";   // Rest of the Day / Immediate
            switch (ptype)
            {
                case OrderPType.ORDER_MARKET: StrPri_ = "M"; break;
                case OrderPType.ORDER_LIMITCLOSE: StrPri_ = pri.ToString() + "/M"; break;
                // For stop orders the owner must be an APOrder, because its StopLimitPrice forms
                // the second half of the text; with pri 17500 and a stop-limit of 17510 the text
                // is "17500/17510". Limit and any unlisted type fall through to the plain price.
                case OrderPType.ORDER_STOP: StrPri_ = pri.ToString() + "/" + (owner as APOrder).StopLimitPrice.ToString(); break;
                case OrderPType.ORDER_LIMIT:
                default: StrPri_ = pri.ToString(); break;
            }

            OrdSymbID_ = MarketLoader.GetTwFutSymbolIDFull(bsymb);
            
            ChgNewPtype = ptype;// 先初始化
            
        }

        /// <summary>
        /// Order Squaring
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="accRec"></param>
        /// <param name="bsymb"></param>
        /// <param name="newDeliveryYYYYMM"></param>
        /// <param name="qtyInventory"></param>
        public XSimOrder(IBrokerOrderOwner owner, AccRec accRec, BrokerSymbol bsymb, int newDeliveryYYYYMM, int qtyInventory)
            : base(owner, accRec, bsymb, qtyInventory)
        {
            TIF_ = "R";
            StrPri_ = "M";
            // The delivery value is cut to its last four digits and zero-padded, so 100203 % 10000
            // = 203 gives "/0203". Zero leaves the bare symbol key.
            OrdSymbID_ = BrokerSymbolKey + (newDeliveryYYYYMM == 0 ? "" : string.Format("/{0:D4}", newDeliveryYYYYMM % 10000));
        }

        
        /// <summary>
        ///Order Squaring, Limit/Market.
        /// </summary>
        public XSimOrder(IBrokerOrderOwner owner, AccRec accRec, BrokerSymbol bsymb, int newDeliveryYYYYMM, int qtyInventory, OrderEType etype)
            : base(owner, accRec, bsymb, qtyInventory, etype)
        {
            TIF_ = "R";
            StrPri_ = "M";

            OrdSymbID_ = BrokerSymbolKey + (newDeliveryYYYYMM == 0 ? "" : string.Format("/{0:D4}", newDeliveryYYYYMM % 10000));
        }

        #region 改价、改量
        public override BrokerOrder CreateChgPriOrder(uint qty, OrderPType ptype, double newPri)
        {
            // The replacement keeps the owner, account, symbol key and original entry type. The
            // unsigned quantity becomes positive when the original side is "B" and negative
            // otherwise, so qty 3 on a sell gives -3.
            return new XSimOrder(BrokerOrderOwner, AccRec, new BrokerSymbol(BrokerSymbolKey), ptype, newPri,
                StrOrigBS == "B" ? (int)qty : -(int)qty, OrigEType);
        }

        #endregion
    }
}
