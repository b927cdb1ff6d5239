// A stand-in for the host (the cash-desk program that loads the module): its global constants, entities
// and domain exception.
using System;

namespace Phoenix.OS.Globals
{
    public static class SyncConst
    {
        public const string DelFlagField = "DELFLAG";
    }
}

namespace Phoenix.OS.Globals.CashDesk
{
    /// <summary>
    /// Names of the cash profile's parameters.
    /// </summary>
    public static class CashPvg
    {
        public const string ACTIONS_IS_ADDITIONAL_PARAMETER_NAME = "ACTIONS_IS_ADDITIONAL";
        public const string ACTIONS_ROUND_IS_ADDITIONAL_PARAMETER_NAME = "ACTIONS_ROUND_IS_ADDITIONAL";
        public const string ACTIONS_RECEIPT_ROUND_IS_ADDITIONAL_PARAMETER_NAME = "ACTIONS_RECEIPT_ROUND_IS_ADDITIONAL";
    }

    public enum CashDeskPaymentType
    {
        Total,
        Cash,
        Card
    }
}

namespace Phoenix.OS.Globals.Entities
{
    public enum CouponState
    {
        Active,
        DoNotUsed
    }

    public class Coupon
    {
        public long CouponID { get; set; }
        public string CouponCode { get; set; }
        public CouponState CouponState { get; set; }
        public DateTime? CouponStopTime { get; set; }
    }
}

namespace Phoenix.OS.CashDesk.Globals.Exceptions
{
    public class MPDomainException : Exception
    {
        public MPDomainException(string message) : base(message)
        {
        }
    }
}
