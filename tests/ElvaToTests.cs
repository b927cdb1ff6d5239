/*
 * Runs the module's discount, bonus and cancel jobs against receipts built by a Host from one JSON
 * text that gives the cash profile, client, promotions, coupons and items. Each test starts its
 * own Host, so receipts, stored promotion rows and coupons are not shared between tests. The tests
 * call CalcDiscount before CalcBonus, because the bonus sums they expect are worked out on cost
 * less the discount. Sums are read back through each item's OfferSum, ReceiptDiscountSum, BonusSum
 * and ReceiptBonusSum, and promotion keys through the numbered SalesExtData entries of the items
 * and the receipt.
 */
using System;
using Xunit;

namespace ElvaToTests
{
    /// <summary>
    /// The module's jobs, through ElvaTo joined to the stand-in host by the example's Host, as a user's file
    /// joins them.
    /// </summary>
    public class ElvaToTests
    {
        /// <summary>
        /// All three profile parameters are on, so offers, receipt discounts and bonuses add up
        /// instead of competing.
        /// </summary>
        private const string AllOn = """{ "ACTIONS_IS_ADDITIONAL": true, "ACTIONS_ROUND_IS_ADDITIONAL": true, "ACTIONS_RECEIPT_ROUND_IS_ADDITIONAL": true }""";
        /// <summary>
        /// Only ACTIONS_ROUND_IS_ADDITIONAL is off, so an item keeps either its offers or the
        /// receipt discount, whichever sum is larger.
        /// </summary>
        private const string LargestWins = """{ "ACTIONS_IS_ADDITIONAL": true, "ACTIONS_ROUND_IS_ADDITIONAL": false, "ACTIONS_RECEIPT_ROUND_IS_ADDITIONAL": true }""";

        /// <summary>
        /// The raw string uses $$, so single braces stay literal JSON and only {{...}}
        /// interpolates; each argument must already be valid JSON text, such as "null" or "[]".
        /// Client 7 is the default, which the client test treats as a client with no stored row.
        /// </summary>
        private static ElvaToExample.Host Start(string profile, string actions, string items, int client = 7, string coupons = "[]")
        {
            return ElvaToExample.Host.Start($$"""{ "profile": {{profile}}, "client": {{client}}, "actions": {{actions}}, "coupons": {{coupons}}, "items": {{items}} }""");
        }

        [Fact]
        public void CalcDiscountGivesArticleAndGroupOffersAndTheReceiptDiscount()
        {
            // Item 1 costs 100 and 20% gives 20, beating the 10 of the receipt discount; item 2
            // costs 12 and its -3 beats 1.2; item 3 costs 30 and has only the receipt discount,
            // 10% of 30, which is 3.
            var host = Start(LargestWins,
                """{ "discount": [ { "art": [1], "value": "20%", "key": "A1" }, { "grp": [5], "value": "-3", "key": "G5" }, { "value": "10%", "key": "R1" } ] }""",
                """[ { "article": 1, "price": 50, "count": 2 }, { "article": 2, "price": 12, "count": 1, "groups": [5] }, { "article": 3, "price": 30, "count": 1 } ]""");
            var items = host.Receipt.ReceiptItems;

            host.Module.CalcDiscount(host.Receipt, false);

            Assert.Equal(new[] { 20m, 3m, 0m }, items.ConvertAll(item => item.OfferSum.Value));
            Assert.Equal(new[] { 0m, 0m, 3m }, items.ConvertAll(item => item.ReceiptDiscountSum.Value));
            Assert.Equal(new[] { "A1", "G5", "" }, items.ConvertAll(item => item.SalesExtData[2001]));
            Assert.Equal("R1", host.Receipt.SalesExtData[2003]);
        }

        [Fact]
        public void CalcBonusGivesTheItemAndTheReceiptBonusToAClientCard()
        {
            // The 20% discount brings item 1 from 100 down to 80, and the bonus sums are then
            // taken on that 80.
            var host = Start(AllOn,
                """{ "discount": [ { "art": [1], "value": "20%" } ], "bonus": [ { "art": [1], "value": "10%", "key": "B10" }, { "value": "2%", "key": "RB2" } ] }""",
                """[ { "article": 1, "price": 50, "count": 2 }, { "article": 2, "price": 40, "count": 1 } ]""");
            var items = host.Receipt.ReceiptItems;

            host.Module.CalcDiscount(host.Receipt, false);
            host.Module.CalcBonus(host.Receipt);

            // Both bonuses are worked out on the cost less the discount: 10% and 2% of 80, 2% of 40.
            Assert.Equal(new[] { 8m, 0m }, items.ConvertAll(item => item.BonusSum.Value));
            Assert.Equal(new[] { 1.6m, 0.8m }, items.ConvertAll(item => item.ReceiptBonusSum.Value));
            Assert.Equal(new[] { "B10", "" }, items.ConvertAll(item => item.SalesExtData[2002]));
            Assert.Equal("RB2", host.Receipt.SalesExtData[2004]);
        }

        /// <summary>
        /// One offer on article 1 that depends on the coupon code SPRING.
        /// </summary>
        private const string CouponActions = """{ "discount": [ { "art": [1], "coupon": "SPRING", "value": "=8", "key": "C" } ] }""";
        /// <summary>
        /// Three units at 10, so a unit price of 8 leaves an offer of 3 × 2 = 6.
        /// </summary>
        private const string CouponItems = """[ { "article": 1, "price": 10, "count": 3 } ]""";

        [Fact]
        public void ACouponPromotionAppliesAndRedeemsTheCouponOnceAcrossRecalculations()
        {
            var host = Start(AllOn, CouponActions, CouponItems, coupons: """[ { "code": "SPRING" } ]""");

            // Calling CalcDiscount twice on the same receipt checks that a recalculation reuses
            // the redemption it already made.
            host.Module.CalcDiscount(host.Receipt, false);
            host.Module.CalcDiscount(host.Receipt, false);

            // A second redemption would be refused by the service, and the promotion dropped.
            Assert.Equal(6m, host.Receipt.ReceiptItems[0].OfferSum.Value);
            // Coupons[0] is the service's own object, not the copy that GetCoupon returns, so its
            // state shows the redemption.
            Assert.Equal(Phoenix.OS.Globals.Entities.CouponState.DoNotUsed, host.CouponService.Coupons[0].CouponState);
        }

        [Fact]
        public void ReceiptCanceledGivesTheRedeemedCouponBack()
        {
            var host = Start(AllOn, CouponActions, CouponItems, coupons: """[ { "code": "SPRING" } ]""");
            host.Module.CalcDiscount(host.Receipt, false);

            // The coupon can only become Active again through CancelCoupon, using the transaction
            // that redeemed it.
            host.Module.ReceiptCanceled(host.Receipt);

            Assert.Equal(Phoenix.OS.Globals.Entities.CouponState.Active, host.CouponService.Coupons[0].CouponState);
        }

        [Fact]
        public void WithoutAdditionTheLargestSumWinsAndTiesGoToTheEarlierOfferOrTheReceiptDiscount()
        {
            // Both items cost 100. On item 1, O1 (10%) and O2 (-10) each give 10, and the
            // receipt's 10% gives 10 as well. On item 2, O3 gives 20 against the receipt's 10.
            var host = Start(LargestWins,
                """{ "discount": [ { "art": [1], "value": "10%", "key": "O1" }, { "art": [1], "value": "-10", "key": "O2" }, { "art": [2], "value": "20%", "key": "O3" }, { "value": "10%", "key": "R" } ] }""",
                """[ { "article": 1, "price": 100, "count": 1 }, { "article": 2, "price": 100, "count": 1 } ]""");
            var items = host.Receipt.ReceiptItems;

            host.Module.CalcDiscount(host.Receipt, false);

            // Item 1: the offers tie and O1 keeps the item; the receipt discount ties with it and wins.
            // Item 2: its offer is larger, so the receipt discount is dropped with its keys.
            Assert.Equal("O1", items[0].SalesExtData[2001]);
            Assert.Equal(new[] { 0m, 20m }, items.ConvertAll(item => item.OfferSum.Value));
            Assert.Equal(new[] { 10m, 0m }, items.ConvertAll(item => item.ReceiptDiscountSum.Value));
            // The receipt-level entry is an empty string here, not a missing key.
            Assert.Equal("", host.Receipt.SalesExtData[2003]);
        }

        [Fact]
        public void WithAdditionOffersAddUpAndTheMinPriceCutsTheReceiptDiscountWhichItsParameterTurnsOff()
        {
            // Cost 100 with a minimum price of 80. The offers give 10 + 5 = 15, which leaves room
            // for only 100 − 15 − 80 = 5 of the receipt's 10.
            var host = Start(AllOn,
                """{ "discount": [ { "art": [1], "value": "10%", "key": "O1" }, { "art": [1], "value": "-5", "key": "O2" }, { "value": "10%", "key": "R" } ] }""",
                """[ { "article": 1, "price": 100, "count": 1, "minPrice": 80 } ]""");
            var item = host.Receipt.ReceiptItems[0];

            host.Module.CalcDiscount(host.Receipt, false);

            Assert.Equal(15m, item.OfferSum.Value);
            Assert.Equal("O1,O2", item.SalesExtData[2001]);
            Assert.Equal(5m, item.ReceiptDiscountSum.Value);

            // The parameter is changed on the live profile, and the next CalcDiscount call reads
            // the new value.
            host.Receipt.CurrentCashProfile.Parameters[Phoenix.OS.Globals.CashDesk.CashPvg.ACTIONS_RECEIPT_ROUND_IS_ADDITIONAL_PARAMETER_NAME] = false;
            host.Module.CalcDiscount(host.Receipt, false);

            Assert.Equal(15m, item.OfferSum.Value);
            Assert.Equal(0m, item.ReceiptDiscountSum.Value);
        }

        [Fact]
        public void PromotionsLoadOnlyFromALiveNonBlankRowOfTheReceiptsClient()
        {
            const string offer = """{ "discount": [ { "art": [1], "value": "-5" } ] }""";
            // Promotions come from the stored rows, not from the JSON. The third StoreActions
            // argument marks a row as deleted when it is 1, as the loop's comment below shows.
            var host = Start(AllOn, "null", """[ { "article": 1, "price": 50, "count": 1 } ]""");
            host.StoreActions(8, "  ", 0);
            host.StoreActions(9, offer, 1);
            host.StoreActions(10, offer, 0);
            var offers = new System.Collections.Generic.List<decimal>();

            // Client 7 has no row, 8 blank data, 9 a deleted row; 10 has the offer.
            foreach (var client in new[] { 7, 8, 9, 10 })
            {
                // The same receipt is reused with a new client id, so each pass must load that
                // client's promotions again and not keep the previous result.
                host.Receipt.ReceiptDiscount.Client.ClientId = client;
                host.Module.CalcDiscount(host.Receipt, false);
                offers.Add(host.Receipt.ReceiptItems[0].OfferSum.Value);
            }

            Assert.Equal(new[] { 0m, 0m, 0m, 5m }, offers);
        }

        [Fact]
        public void AReceiptWithAPaymentKeepsItsSums()
        {
            var host = Start(AllOn, """{ "discount": [ { "art": [1], "value": "10%" } ] }""", """[ { "article": 1, "price": 50, "count": 1 } ]""");
            var item = host.Receipt.ReceiptItems[0];
            host.Module.CalcDiscount(host.Receipt, false);

            // Once a payment is set, raising the count to 2 leaves the offer at 10% of 50, that is
            // 5, not 10.
            host.Receipt.Payments = new[] { new Phoenix.Globals.Units.Money(20) };
            item.Count = 2;
            host.Module.CalcDiscount(host.Receipt, false);

            Assert.Equal(5m, item.OfferSum.Value);
        }

        [Fact]
        public void NoPromotionBonusWithoutAClientCardAndWithoutAdditionTheLargestBonusWins()
        {
            // Item 1 costs 50 and has item bonuses of 1, 3 and 2. The receipt bonus RB gives 2 on
            // either item.
            const string actions = """{ "discount": [ { "art": [1], "value": "-5", "key": "D" } ], "bonus": [ { "art": [1], "value": "-1", "key": "B1" }, { "art": [1], "value": "-3", "key": "B3" }, { "art": [1], "value": "-2", "key": "B2" }, { "value": "-2", "key": "RB" } ] }""";
            const string items = """[ { "article": 1, "price": 50, "count": 1 }, { "article": 2, "price": 40, "count": 1 } ]""";
            // Client 0 counts as no client card: the discount still applies, but no bonus sum or
            // bonus key is written.
            var noCard = Start(AllOn, actions, items, client: 0);
            noCard.Module.CalcDiscount(noCard.Receipt, false);
            noCard.Module.CalcBonus(noCard.Receipt);
            var item = noCard.Receipt.ReceiptItems[0];
            Assert.Equal(5m, item.OfferSum.Value);
            Assert.Equal(0m, item.BonusSum.Value + item.ReceiptBonusSum.Value);
            Assert.False(item.SalesExtData.ContainsKey(2002));
            Assert.False(noCard.Receipt.SalesExtData.ContainsKey(2004));

            // With only ACTIONS_IS_ADDITIONAL off, item 1 keeps its largest bonus, B3 at 3, which
            // beats the receipt bonus of 2.
            var largest = Start("""{ "ACTIONS_IS_ADDITIONAL": false, "ACTIONS_ROUND_IS_ADDITIONAL": true, "ACTIONS_RECEIPT_ROUND_IS_ADDITIONAL": true }""", actions, items);
            var bonusItems = largest.Receipt.ReceiptItems;
            largest.Module.CalcDiscount(largest.Receipt, false);
            largest.Module.CalcBonus(largest.Receipt);

            // Item 1: the largest item bonus beats the receipt bonus. Item 2: with no item bonus, the receipt bonus stays.
            Assert.Equal(new[] { 3m, 0m }, bonusItems.ConvertAll(bonusItem => bonusItem.BonusSum.Value));
            Assert.Equal(new[] { 0m, 2m }, bonusItems.ConvertAll(bonusItem => bonusItem.ReceiptBonusSum.Value));
            Assert.Equal("B3", bonusItems[0].SalesExtData[2002]);
            Assert.Equal("RB", largest.Receipt.SalesExtData[2004]);
        }

        [Fact]
        public void ARejectedCouponIsNotAskedForAgainAndNoCouponServiceAppliesNoCoupon()
        {
            // UNKNOWN has no coupon in the service, USED is already DoNotUsed and OLD has a stop
            // time in the past, so all three offers are refused.
            var host = Start(AllOn,
                """{ "discount": [ { "art": [1], "coupon": "UNKNOWN", "value": "-1" }, { "art": [1], "coupon": "USED", "value": "-2" }, { "art": [1], "coupon": "OLD", "value": "-4" } ] }""",
                """[ { "article": 1, "price": 50, "count": 1 } ]""",
                coupons: """[ { "code": "USED", "state": "DoNotUsed" }, { "code": "OLD", "stopTime": "2000-01-01T00:00:00" } ]""");
            var item = host.Receipt.ReceiptItems[0];
            host.Module.CalcDiscount(host.Receipt, false);
            Assert.Equal(0m, item.OfferSum.Value);

            // Once the service would accept all three, the same receipt still does not ask it again.
            host.CouponService.Coupons.Add(new Phoenix.OS.Globals.Entities.Coupon { CouponID = 3, CouponCode = "UNKNOWN" });
            host.CouponService.Coupons[0].CouponState = Phoenix.OS.Globals.Entities.CouponState.Active;
            host.CouponService.Coupons[1].CouponStopTime = null;
            host.Module.CalcDiscount(host.Receipt, false);
            Assert.Equal(0m, item.OfferSum.Value);

            var noService = Start(AllOn, CouponActions, CouponItems, coupons: """[ { "code": "SPRING" } ]""");
            var services = noService.Module.ServiceContainer;
            // The new container holds only the database service, so no coupon gateway can be
            // found.
            noService.Module.ServiceContainer = new Phoenix.Globals.ServiceContainer();
            noService.Module.ServiceContainer.Add(services.GetService<Phoenix.OS.BCA.BCACashDesk.Services.IDataBaseService>());
            noService.Module.CalcDiscount(noService.Receipt, false);
            Assert.Equal(0m, noService.Receipt.ReceiptItems[0].OfferSum.Value);

            // Without a service the code is not marked bad, so it applies once the service is back.
            noService.Module.ServiceContainer = services;
            // Restoring the original container brings back the coupon gateway, and the SPRING
            // offer gives its 6.
            noService.Module.CalcDiscount(noService.Receipt, false);
            Assert.Equal(6m, noService.Receipt.ReceiptItems[0].OfferSum.Value);
        }

        [Fact]
        public void AnUnreadablePromotionIsLoggedAndSkippedWhileTheOthersApply()
        {
            var host = Start(AllOn, """{ "discount": [ { "art": [1], "value": "ten", "key": "BAD" }, { "art": [1], "value": "-5", "key": "OK" } ] }""", """[ { "article": 1, "price": 50, "count": 1 } ]""");
            // Console.Error is global, so it is set back in finally even when CalcDiscount throws;
            // otherwise later output would keep going to this writer.
            var log = new System.IO.StringWriter();
            var error = Console.Error;
            Console.SetError(log);
            try
            {
                host.Module.CalcDiscount(host.Receipt, false);
            }
            finally
            {
                Console.SetError(error);
            }

            // The log is expected to contain the unreadable value itself.
            Assert.Contains("ten", log.ToString());
            Assert.Equal(5m, host.Receipt.ReceiptItems[0].OfferSum.Value);
            Assert.Equal("OK", host.Receipt.ReceiptItems[0].SalesExtData[2001]);
        }

        [Fact]
        public void PriceLevelAndArticleSetPromotions()
        {
            // The three items test three forms of promotion value: L2 on article 1, LS2 on article
            // 2 and 2*=40 on article 3.
            var host = Start(AllOn,
                """{ "discount": [ { "art": [1], "value": "L2", "key": "L" }, { "art": [2], "value": "LS2", "key": "LS" }, { "art": [3], "value": "2*=40", "key": "SET" } ] }""",
                """[ { "article": 1, "price": 50, "count": 2, "priceLevels": { "2": { "price": 45, "minPrice": 0 } } }, { "article": 2, "price": 50, "count": 2, "priceLevels": { "2": { "price": 42, "minPrice": 0 } } }, { "article": 3, "price": 50, "count": 3 } ]""");
            var items = host.Receipt.ReceiptItems;

            host.Module.CalcDiscount(host.Receipt, false);

            // L2 changes the price; LS2 keeps it and gives the difference as an offer; the set covers two units.
            Assert.Equal(new[] { 90m, 100m, 150m }, items.ConvertAll(item => item.Cost.Value));
            Assert.Equal(new[] { 0m, 16m, 20m }, items.ConvertAll(item => item.OfferSum.Value));
            Assert.Equal(new int?[] { 2, 2, null }, items.ConvertAll(item => item.PriceLevel));
            Assert.Equal(new[] { "L", "LS", "SET" }, items.ConvertAll(item => item.SalesExtData[2001]));
            // ArticleSetCount is 2 because the set covers two of the three units.
            Assert.Equal(2m, items[2].ArticleSetCount.Value);
        }
    }
}
