// 替身 (stand-in): MultiCharts 的 ATPluginInterface interop 組件。
// 只宣告本插件用到的 MTPA_ 介面、結構與列舉，沒有任何邏輯；真正的實作在 MultiCharts 主程式。
using System;

namespace ATPluginInterface
{
    #region 列舉
    public enum MTPA_OrdrCtgry
    {
        Market = 0, MARKET = Market,
        Limit = 1, LIMIT = Limit, MTPA_OrdrCtgry_Limit = Limit,
        Stop = 2, STOP = Stop,
        StopLimit = 3, STOPLIMIT = StopLimit, MTPA_OrdrCtgry_SLimit = StopLimit,
        MarketIfTouched = 4,
    }

    public enum MTPA_OrdrActn { Buy = 0, BID = Buy, Sell = 1, ASK = Sell }

    public enum MTPA_OrdrType { OpenPosition = 0, MTPA_OrdrType_IOC = OpenPosition, ClosePosition = 1 }

    public enum MTPA_OrdrsStatus { Connected = 0, Canceled = 1, PartialFilled = 2, Filled = 3, Rejected = 4 }

    [Flags]
    public enum MTPA_ModifiableOrderFields { None = 0, Quantity = 1, LimitPrice = 2, StopPrice = 4 }

    public enum MTPA_MCSymbolCategories { Future = 0, Sec = 2, SysIndex = 4, Indu = 5 }

    public enum MTPA_OrdrsProcessingBasis { TransactionID = 0, OPB_MARKETZERO = 1 }

    public enum MTPA_MessageType { Notify, Warning, Error }

    public enum MTPA_ErrorCodes { NoError, FailToConnect, InvalidOrder }

    public enum MTPA_RTPriceType { TradePrice, BuyPrice, SellPrice }

    public enum MTPA_ConnectionState { Disconnected, Connecting, Connected }

    public enum MTPA_AccountAttribites { CashLedger, EquityWithLoan, TotalProfitLoss }

    public enum MTPA_UpdatableItems { OpenPositionUpdates, PendingOrderUpdates }

    public enum MTPA_PositionAttribites { OpenPL }

    public enum MTPA_TraderProperties { Account }
    #endregion

    #region 結構
    public struct MTPA_SOrder
    {
    }

    public struct MTPA_SOrder3
    {
        public MTPA_OrdrCtgry Category;
        public MTPA_OrdrActn Action;
        public MTPA_OrdrType Type;
        public int Quantity;
        public double LimitPrice;
        public double StopPrice;
        public int FromEntryID;
        public int tag;
    }

    public struct MTPA_MCSymbolInfo
    {
        public string SymbolName;
        public string SymbolRoot;
        public string SymbolDescription;
        public string SymbolExchange;
        public MTPA_MCSymbolCategories SymbolCategory;
        public DateTime SymbolExpiry;
    }

    public struct MTPA_MCSymbolInfo2
    {
        public string SymbolName;
        public string SymbolRoot;
        public string SymbolDescription;
        public string SymbolExchange;
        public MTPA_MCSymbolCategories SymbolCategory;
        public DateTime SymbolExpiry;
        public double BigPointValue;
        public int MinMove;
        public double PriceScale;
        public int PutOrCall;
        public double StrikePrice;
    }
    #endregion

    #region 插件實作的介面
    public interface MTPA_ITradingPluginInfo
    {
        MTPA_OrdrsProcessingBasis OrdresProcessingBasis { get; }
        string PropertyWindowCLSID { get; }
    }

    public interface MTPA_ITradingPluginInfo2
    {
        string[] AccountNames { get; }
        string[] Accounts { get; }
    }

    public interface MTPA_ITradingPlugin
    {
        void Initialize(MTPA_HOST_ITradingPluginEvents Host);
        void Uninitialize();
        void CreateTrader(string BrokerSymbolName, int TraderID);
        void DeleteTrader(int TraderID);
        int PlaceOrder(int TraderID, string BrokerSymbolName, object AdditionalParams, MTPA_SOrder Order);
        void CancelOrder(int TraderID, int OrderID);
        void Connect(object ConnectionParams);
        void Disconnect();
        bool IsConnected { get; }
    }

    public interface MTPA_ITradingPlugin3
    {
        int PlaceOrder(int TraderId, string BrokerSymbolName, string Account, object AdditionalParams, MTPA_SOrder3 Order);
        void RequestUpdates(MTPA_UpdatableItems _update_cat);
    }

    public interface MTPA_ITPSerializable
    {
        byte[] SerializeTraderAdditionalParams(object Val);
        object DeSerializeTraderAdditionalParams(byte[] Stream);
    }

    public interface MTPA_ITradingPluginSymbology
    {
        string get_BrokerSymbolName(MTPA_MCSymbolInfo MCSymbolInfo);
        void RequestMarketPosition(string BrokerSymbolName);
        void SubscribeToRT(string BrokerSymbolName);
        void UnsubscribeFromRT(string BrokerSymbolName);
    }

    public interface MTPA_ITradingPluginSymbology2
    {
        MTPA_MCSymbolCategories get_SymbolCategory(string BrokerSymbolName);
    }

    public interface MTPA_ITradingPluginSymbology3
    {
        string get_BrokerSymbolName(MTPA_MCSymbolInfo2 MCSymbolInfo);
        MTPA_MCSymbolInfo2 get_MCSymbolInfo(string BrokerSymbolName);
    }

    public interface MTPA_ITradingPluginOrdersModify
    {
        MTPA_ModifiableOrderFields ModifiableFields { get; }
        void ModifyOrder(int TraderId, int OrderID, string BrokerSymbolName, string Account, object AdditionalParams, MTPA_SOrder Order, MTPA_ModifiableOrderFields fFields);
    }

    public interface MTPA_ITradingPluginOrders3Modify
    {
        void ModifyOrder(int TraderId, int OrderID, string BrokerSymbolName, string Account, object AdditionalParams, MTPA_SOrder3 Order, MTPA_ModifiableOrderFields fFields);
    }

    public interface MTPA_ITraderPropertiesInfo
    {
        object get_Property(int TraderId, object _additional_params, MTPA_TraderProperties _property);
    }

    public interface MTPA_ITradingPluginPropertiesWindow
    {
        bool SetDefaultProperties(MTPA_HOST_ITradingPlugin Host, MTPA_MCSymbolInfo MCSymbolInfo);
        bool ShowProperties(ulong ParentHWND, MTPA_HOST_ITradingPlugin Host, MTPA_MCSymbolInfo MCSymbolInfo);
    }

    public interface MTPA_ITradingPluginPropertiesWindow2
    {
        bool SetDefaultProperties(MTPA_HOST_ITradingPlugin Host, MTPA_MCSymbolInfo2 _SymbolInfo);
        bool ShowProperties(ulong ParentHWND, MTPA_HOST_ITradingPlugin Host, MTPA_MCSymbolInfo2 _SymbolInfo);
    }
    #endregion

    #region 主程式 (MultiCharts) 實作的介面
    public interface MTPA_HOST_ITradingPlugin
    {
        object Plugin { get; }
        object TraderAdditionalParams { get; set; }
    }

    public interface MTPA_HOST_ITradingPluginEvents
    {
        void OnMessage(MTPA_MessageType Type, MTPA_ErrorCodes Code, string Text);
        void OnRealTime(string BrokerSymbolName, MTPA_RTPriceType Type, double Price);
    }

    public interface MTPA_HOST_ITradingPluginEvents3
    {
        void OnMessage(int TraderID, MTPA_MessageType Type, MTPA_ErrorCodes Code, string Text);
        void OnConnectionState(MTPA_ConnectionState State, string Text);
        void OnAccountListChanged(string[] Accounts);
        void OnAccountUpdates(string Account, MTPA_AccountAttribites Attribute, double Value);
        void OnOrderState(string BrokerSymbolName, string Account, int OrderID, MTPA_SOrder3 Order, MTPA_OrdrsStatus Status,
            int FilledContracts, double AvgFillPrice, double LastFillPrice, string BrokerOrderID, string ErrorMsg);
        void OnOrderState2(string BrokerSymbolName, string Account, int OrderID, MTPA_SOrder3 Order, MTPA_OrdrsStatus Status,
            int FilledContracts, double AvgFillPrice, double LastFillPrice, string BrokerOrderID, string ErrorMsg, string TraderID);
        void OnMarketPosition(string BrokerSymbolName, string Account, int Position, double AvgPrice);
        void OnPositionUpdates(string BrokerSymbolName, string Account, MTPA_PositionAttribites Attribute, double Value);
    }
    #endregion
}
