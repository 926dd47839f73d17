/*
 * Declares the shared enums for messages, orders, broker connections and positions, with no logic.
 * MessageLevel and APOrderType are flag sets whose bits combine. Several enums give more than one
 * name to the same number, so callers using different names still agree on one value.
 */
using System;

namespace Fenvivia
{
    /// <summary>
    /// 訊息等級 (旗標): Report 送到 MC 訊息視窗, MessageBox 跳出訊息;
    /// eMsgMsg < eMsgDbg < eMsgDtl 也是券商連線的記錄明細等級
    /// </summary>
    [Flags]
    public enum MessageLevel
    {
        /// <summary>
        /// The bits form three groups: severity in the low byte, output targets at 0x0100 and
        /// 0x0200, and detail levels from 0x1000 to 0x4000. One value can carry one from each
        /// group, e.g. Error | Report = 0x0108.
        /// </summary>
        Log = 0x0001,
        Debug = 0x0002,
        Warn = 0x0004,
        Error = 0x0008,
        Exception = 0x0010,
        Report = 0x0100,
        MessageBox = 0x0200,
        eMsgMsg = 0x1000,
        eMsgDbg = 0x2000,
        eMsgDtl = 0x4000,
    }

    /// <summary>交易中心記錄明細</summary>
    public enum LogDetailFlags { Normal = 0, Debug = 1, Detail = 2, RT = 3 }

    /// <summary>委託價格類別</summary>
    public enum OrderPType
    {
        /// <summary>
        /// Aliases share a number, so Limit, LimitMarket and ORDER_LIMIT compare equal, and which
        /// name ToString prints is not fixed. ORDER_STOP is StopLimit (3), not Stop (2).
        /// </summary>
        Market = 0, ORDER_MARKET = Market,
        Limit = 1, LimitMarket = Limit, ORDER_LIMIT = Limit,
        Stop = 2, StopMarket = Stop, ORDER_LIMITCLOSE = Stop,
        StopLimit = 3, ORDER_STOP = StopLimit,
    }

    public enum OrderEType { NewOpen = 0, Close = 1 }

    public enum OrderSide { Buy = 0, Sell = 1 }

    /// <summary>
    /// IOC and ENTRY are both 0, so the two cannot be told apart by value.
    /// </summary>
    public enum OrderEntryType { IOC = 0, ENTRY = IOC, ROD = 1 }

    public enum SMARTOCO_OrderType { None = 0, Send_Send, Type_Upper, Type_Lower }

    public enum SMARTOCO_OrderState { None = 0, Connected, Submitted, Pending, PartialFilled, Filled, Canceled, Rejected, Done }

    public enum SMART_OCO_SortedType { 價格 = 0, 數量價格 = 1, 入場價格 = 2 }

    /// <summary>
    /// Members without a number count on from 0, e.g. SignonFailed is 10; inserting a member in the
    /// middle renumbers every member after it.
    /// </summary>
    public enum BrokerConnectionState
    {
        Disconnected = 0,
        Connecting,
        Connected,
        Reconnecting,
        WaitingForReconnect,
        WaitingForDisconnect,
        Error,
        ConnectFail,
        ReconnectFail,
        LinkError,
        SignonFailed,
    }

    public enum BrokerCancelState { Canceled, CancelSending, NotFound, NotWorking, NotConnected }

    /// <summary>AP委託類別: TX1 直接送券商, TX2X 由交易中心保留(洗價機觸價後才送)</summary>
    [Flags]
    public enum APOrderType
    {
        /// <summary>
        /// TX1 and TX2X are separate bits, and the trigger and market-price bits can be OR-ed onto
        /// either, e.g. TX2X | MarketPriceOrder = 0x102.
        /// </summary>
        TX1 = 0x01,
        TX2X = 0x02,
        APOrderType_Trigger = 0x04,
        MarketPriceOrder = 0x100,
    }

    public enum APOrderStatus { Pending = 0, Working, PartialFilled, Completed, Canceled, Rejected }

    public enum BrokerResultCode { Successful = 0, UnableToSendOrder }

    public enum BrokerResultType { NewOrder = 0, CancelOrder }

    public enum MatchRptType { Match = 0 }

    /// <summary>券商委託的事件 (通知 IBrokerOrderOwner)</summary>
    public enum BrokerOrderEvent { Submitted, Rejected, Filled, Canceled, CancelFailed, TDayChanged }

    public enum InventoryRollOverMethod
    {
        PositionDay,
        CloseCurPreClose,
        CloseCurClose,
        CloseLongCurLong_CloseShortCurShort,
        CloseLongCurShort_CloseShortCurLong,
    }

    public enum CreateBrokerOrderResult { Successful = 0 }

    /// <summary>帳號市場 (券商登入回覆的十六進位碼)</summary>
    public enum AccMarket { }

    public enum LayoutType { AP = 0, AP2 = 1 }
}
