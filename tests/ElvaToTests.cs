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
        private const string AllOn = """{ "ACTIONS_IS_ADDITIONAL": true, "ACTIONS_ROUND_IS_ADDITIONAL": true, "ACTIONS_RECEIPT_ROUND_IS_ADDITIONAL": true }""";
        private const string LargestWins = """{ "ACTIONS_IS_ADDITIONAL": true, "ACTIONS_ROUND_IS_ADDITIONAL": false, "ACTIONS_RECEIPT_ROUND_IS_ADDITIONAL": true }""";

        private static ElvaToExample.Host Start(string profile, string actions, string items, int client = 7, string coupons = "[]")
        {
            return ElvaToExample.Host.Start($$"""{ "profile": {{profile}}, "client": {{client}}, "actions": {{actions}}, "coupons": {{coupons}}, "items": {{items}} }""");
        }

        [Fact]
        public void CalcDiscountGivesArticleAndGroupOffersAndTheReceiptDiscount()
        {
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
    }
}
