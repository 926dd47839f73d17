/*
 * Declares two integer enums used by the plug-in; several order-status names are aliases sharing
 * one value, e.g. Filled and FullFilled are both 7, and TriggeredPRICE equals CancelSending.
 */
namespace MCTP
{
    public enum GvType : int
    {
        Gv_bool = 0,
        Gv_int = 1,
        Gv_float = 2,
        Gv_double = 3,
        Gv_string = 4,
    }

    public enum WashOrderStatus : int
    {
        None = 0,
        CancelSending = 1,
        TriggeredPRICE = CancelSending,
        TriggeredTIME = CancelSending,
        Canceled = 2,
        NewOrderSending = 3,
        PreSubmitted = 4,
        Submitted = 5,
        PartialFilled = 6,
        PartialFill = PartialFilled,
        FullFilled = 7,
        Filled = FullFilled,
        Rejected = 8,
    }
}
