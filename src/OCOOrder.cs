/*
 * Wraps one plugin order (MTPA_SOrder3) with the account, broker symbol, trader ID and extra
 * parameter it arrived with, and tracks its smart-OCO type, state, group number and send/modify
 * flags. Price, Price2, Qty and EntryType are read from the wrapped order on every access, so
 * setSOrder3 and setModify change what they report. Instances compare by SN, so sorting a list of
 * them puts it in SN order.
 */
using System;

namespace MCTP
{
    public class OCOOrder : IComparable
    {
        System.String account_ = string.Empty;
        int MCOrderID_ = 0;
        int MCTraderID_ = 0;
        public System.String BrokerSymbolName_ = string.Empty;
        /// <summary>
        /// The wrapped order. setSOrder3 and setModify replace it as a whole, and every derived
        /// price and quantity property reads from it.
        /// </summary>
        ATPluginInterface.MTPA_SOrder3 order_;
        System.Object AddionalParam_  = string.Empty;
        /// <summary>
        /// True while the order counts as actually sent. setSend sets it directly, and
        /// setState(Done) resets it to false.
        /// </summary>
        bool isRealSend_ = false;
        Fenvivia.SMARTOCO_OrderType OrderType_;
        Fenvivia.SMARTOCO_OrderState State_;
        public int MatchQty = 0;
        /// <summary>
        /// Set to the wrapped order's Quantity in the constructor. MatchQty starts at zero.
        /// </summary>
        public int leaveQty = 0;
        public int SN = 0;
        public int OCOGroupID = 0;
        public bool isModifyChg = false;
        public bool isLastOrderInGroup = false;
        public bool isConnvertToMarket = false;
        public ATPluginInterface.MTPA_ModifiableOrderFields ModifyFields;
        public bool isNeedModify;

        public System.String Account
        {
            get { return account_; }
        }
        public Fenvivia.SMARTOCO_OrderState State
        {
            get { return State_; }

        }
        public Fenvivia.SMARTOCO_OrderType Type
        {
            get { return OrderType_; }

        }
        public int MCTraderID
        {
            get { return MCTraderID_; }
        }
        public string BrokerSymbolName
        {
            get { return BrokerSymbolName_; }
        }
        public System.Object AddionalParams
        {
            get { return AddionalParam_; }
        }

        public ATPluginInterface.MTPA_SOrder3 SOrder3
        {
            get { return order_; }
        }
        public int MCOrderID
        {
            get { return MCOrderID_; }
            set { MCOrderID_ = value; }
        }
        public bool isRealSend
        {
            get
            {
                return isRealSend_;
            }
        }
        /// <summary>
        /// Limit-category orders report LimitPrice. Every other category, stop-limit included,
        /// reports StopPrice. For a stop-limit order, Price is therefore the trigger and Price2 is
        /// the limit.
        /// </summary>
        public double Price
        {
            get 
            {
                if (SOrder3.Category == ATPluginInterface.MTPA_OrdrCtgry.MTPA_OrdrCtgry_Limit)
                {
                    return SOrder3.LimitPrice;
                }
                else
                {
                    return SOrder3.StopPrice;
                }
            }
        }
        /// <summary>
        /// Non-zero only for the SLimit category, where it returns the limit price. Any other
        /// category gives 0.
        /// </summary>
        public double Price2
        {
            get
            {
                if (SOrder3.Category == ATPluginInterface.MTPA_OrdrCtgry.MTPA_OrdrCtgry_SLimit)
                {
                    return SOrder3.LimitPrice;
                }
                else
                {
                    return 0;
                }
            }
        }
        public int Qty
        {
            get { return SOrder3.Quantity; }
        }
        /// <summary>
        /// IOC plugin orders map to IOC. Every other plugin order type maps to ROD.
        /// </summary>
        public Fenvivia.OrderEntryType EntryType
        {
            get
            {
                if (SOrder3.Type == ATPluginInterface.MTPA_OrdrType.MTPA_OrdrType_IOC)
                    return Fenvivia.OrderEntryType.IOC;
                else
                    return Fenvivia.OrderEntryType.ROD;
            }
        }

        /// <summary>
        /// leaveQty is seeded from order.Quantity. State and Type keep their enum defaults until
        /// setState and setType are called.
        /// </summary>
        public OCOOrder(int mcTraderID, ATPluginInterface.MTPA_SOrder3 order, System.String acc, System.String symbol, System.Object addionalParam)
        {
            MCTraderID_ = mcTraderID;            
            order_ = order;
            leaveQty = order.Quantity;
            account_ = acc;
            BrokerSymbolName_ = symbol;
            AddionalParam_ = addionalParam;

        }

        public void setSend(bool isSend)
        {
            isRealSend_ = isSend;
        }

        public void setState(Fenvivia.SMARTOCO_OrderState state)
        {
            State_ = state;
            if (state == Fenvivia.SMARTOCO_OrderState.Done)
            {
                isRealSend_ = false;
            }
        }
        public void setType(Fenvivia.SMARTOCO_OrderType type)
        {
            OrderType_ = type;
        }
        public void setSOrder3(ATPluginInterface.MTPA_SOrder3 order)
        {
            order_ = order;
        }
        /// <summary>
        /// Unlike setSOrder3, this also raises isNeedModify and stores which fields changed.
        /// Nothing in this class clears isNeedModify again.
        /// </summary>
        public void setModify(ATPluginInterface.MTPA_SOrder3 order, ATPluginInterface.MTPA_ModifiableOrderFields fields)
        {
            this.isNeedModify = true;
            order_ = order;
            ModifyFields = fields;
        }

        /// <summary>
        /// Orders ascending by SN. obj is expected to be another OCOOrder.
        /// </summary>
        public int CompareTo(Object obj)
        {
            OCOOrder ocoOrder = obj as OCOOrder;
            return this.SN.CompareTo(ocoOrder.SN);
        }
    }
}
