// A stand-in for the host (the cash-desk program that loads the module): its gateway to the online coupon
// service, and that service as an in-memory one.
using System;

namespace Phoenix.OS.OnlineServices
{
    public interface ICouponServiceGateway
    {
        Phoenix.OS.Globals.Entities.Coupon GetCoupon(int sareaId, int cashDeskId, int cashierId, string couponCode);
        void AcceptCoupon(int sareaId, int cashDeskId, int cashierId, long couponId, Guid transactionId);
        void CancelCoupon(int sareaId, int cashDeskId, int cashierId, long couponId, Guid transactionId);
    }

    /// <summary>
    /// The coupon service in memory: it holds coupons, redeems a usable one under a transaction and
    /// gives it back when that transaction is cancelled.
    /// </summary>
    public class InMemoryCouponService : ICouponServiceGateway
    {
        private readonly System.Collections.Generic.Dictionary<Guid, long> acceptedTransactions = new System.Collections.Generic.Dictionary<Guid, long>();
        public System.Collections.Generic.List<Phoenix.OS.Globals.Entities.Coupon> Coupons { get; } = new System.Collections.Generic.List<Phoenix.OS.Globals.Entities.Coupon>();

        /// <summary>
        /// Returns a copy of the coupon with that code, or null when there is none.
        /// </summary>
        public Phoenix.OS.Globals.Entities.Coupon GetCoupon(int sareaId, int cashDeskId, int cashierId, string couponCode)
        {
            var coupon = this.Coupons.Find(item => item.CouponCode == couponCode);
            if (coupon == null)
                return null;
            return new Phoenix.OS.Globals.Entities.Coupon { CouponID = coupon.CouponID, CouponCode = coupon.CouponCode, CouponState = coupon.CouponState, CouponStopTime = coupon.CouponStopTime };
        }
        public void AcceptCoupon(int sareaId, int cashDeskId, int cashierId, long couponId, Guid transactionId)
        {
            var coupon = this.Coupons.Find(item => item.CouponID == couponId);
            if (coupon == null || coupon.CouponState == Phoenix.OS.Globals.Entities.CouponState.DoNotUsed || (coupon.CouponStopTime.HasValue && coupon.CouponStopTime.Value < DateTime.Now))
                throw new InvalidOperationException("Coupon " + couponId + " can't be used.");
            coupon.CouponState = Phoenix.OS.Globals.Entities.CouponState.DoNotUsed;
            this.acceptedTransactions.Add(transactionId, couponId);
        }
        public void CancelCoupon(int sareaId, int cashDeskId, int cashierId, long couponId, Guid transactionId)
        {
            long acceptedCouponId;
            if (!this.acceptedTransactions.TryGetValue(transactionId, out acceptedCouponId) || acceptedCouponId != couponId)
                throw new InvalidOperationException("Transaction " + transactionId + " did not redeem coupon " + couponId + ".");
            this.acceptedTransactions.Remove(transactionId);
            this.Coupons.Find(item => item.CouponID == couponId).CouponState = Phoenix.OS.Globals.Entities.CouponState.Active;
        }
    }
}
