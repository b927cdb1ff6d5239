// A stand-in for the host (the cash-desk program that loads the module): its standard discount, which the
// module extends, and its parser of promotion texts. The parser's text formats are the stand-in's own:
//   date       empty, or yyyy-MM-dd..yyyy-MM-dd (inclusive, either end may be empty), against today
//   time       empty, or HH:mm..HH:mm (inclusive, either end may be empty), against now
//   condition  empty, or sum>=N: the cost of the receipt's items that are not cancelled is at least N
//   value      N% Percent, =N Price (the new unit price), -N Money (N off the cost), sum=N Newsum (the new
//              cost), LK PriceLevel K, LSK PriceLevelAsSum K; a prefix Q* (as in 2*=40) makes it an article
//              set of Q units, which holds only where the item's count is at least Q
// Numbers use a point for decimals.
using System;
using System.Linq;

namespace Phoenix.OS.CashDesk.Discount
{
    /// <summary>
    /// Keys of the data that discounts attach to a receipt or a receipt item.
    /// </summary>
    public static class ReceiptEnvironments
    {
        public static readonly Guid ArtSetCounts = new Guid("1d119dfd-4e73-4be3-bd5b-4cd1534199ff");
        public static readonly Guid ArtSetGroupCounts = new Guid("5dbaa46c-a5bf-4bd1-af40-d39103e4b8fa");
        public static readonly Guid ArtSetRest = new Guid("b44ba054-1733-41a1-93de-56c6b664b850");
        public static readonly Guid BonusArtSetCounts = new Guid("035d29f6-2264-4c21-9586-b9f439cbb474");
        public static readonly Guid BonusArtSetGroupCounts = new Guid("85a8c414-07ba-4e81-8b11-9eaefcd0a10c");
        public static readonly Guid BonusArtSetRest = new Guid("2e497a71-0ba7-4c4d-a7e4-1e36ba145165");
        public static readonly Guid ReceiptSchemeForReceiptPositionCondition = new Guid("e1244e3e-6a1a-45f0-ad71-bdaebd2b6549");
        public static readonly Guid ReceiptSchemeForReceiptOfferPositionCondition = new Guid("fd36d1bf-c269-4641-a517-dac06b017b20");
        public static readonly Guid ReceipNumberForRandomCondition = new Guid("896b267d-010a-41a3-a501-c3506ddb59be");
        public static readonly Guid ReceipNumberForRandomClientCondition = new Guid("19815866-4f64-4840-b768-fcc3a1069de5");
        public static readonly Guid AutoDiscountSum = new Guid("1a38856b-2c5d-40ea-8a02-7bb85341159b");
        public static readonly Guid AutoOfferDiscountSum = new Guid("b9053c76-8593-4a2e-aadb-18b3f62869bc");
    }

    public class DiscParser
    {
        public enum DiscValueType
        {
            Newsum,
            Price,
            Percent,
            Money,
            PriceLevel,
            PriceLevelAsSum
        }

        /// <summary>
        /// A parsed promotion value: its type, its number (a price, a percent or a sum) or price level, and
        /// the article set it needs.
        /// </summary>
        public class DiscValue
        {
            public DiscValueType Type { get; set; }
            public decimal Value { get; set; }
            public int PrcLevel { get; set; }
            public bool IsArticleSet { get; set; }
            public Phoenix.Globals.Units.Quantity ArticleSetQuantity { get; set; }
        }

        private static readonly System.Text.RegularExpressions.Regex ValuePattern = new System.Text.RegularExpressions.Regex(@"^(?:(?<set>\d+(?:\.\d+)?)\*)?(?:(?<Percent>\d+(?:\.\d+)?)%|=(?<Price>\d+(?:\.\d+)?)|-(?<Money>\d+(?:\.\d+)?)|sum=(?<Newsum>\d+(?:\.\d+)?)|LS(?<PriceLevelAsSum>\d+)|L(?<PriceLevel>\d+))$");

        /// <summary>
        /// The discount value of a promotion, or null where its date, time or condition does not hold. The
        /// stand-in reads offers and receipt discounts alike, so isOffer changes nothing.
        /// </summary>
        public DiscValue GetDisconutValue(Phoenix.OS.CashDesk.CashDeskSys.Domain.DiscValues values, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem item, bool isOffer)
        {
            return this.GetValue(values.DiscDate, values.DiscTime, values.DiscCondition, values.DiscValue, receipt, item);
        }
        public DiscValue GetBonusValue(Phoenix.OS.CashDesk.CashDeskSys.Domain.DiscValues values, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem item, bool isOffer)
        {
            return this.GetValue(values.BonusDate, values.BonusTime, values.BonusCondition, values.BonusValue, receipt, item);
        }
        /// <summary>
        /// The stand-in keeps nothing between calls, so there is nothing to drop.
        /// </summary>
        public void Clear()
        {
        }

        private DiscValue GetValue(string date, string time, string condition, string value, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem item)
        {
            var match = ValuePattern.Match(value ?? string.Empty);
            if (!match.Success)
                throw new Phoenix.OS.CashDesk.Globals.Exceptions.MPDomainException("Can't read the value '" + value + "'.");
            // Each kind of value is a group of the pattern named after its type.
            var discValue = new DiscValue();
            discValue.Type = Enum.GetValues<DiscValueType>().First(type => match.Groups[type.ToString()].Success);
            var number = match.Groups[discValue.Type.ToString()].Value;
            if (discValue.Type == DiscValueType.PriceLevel || discValue.Type == DiscValueType.PriceLevelAsSum)
                discValue.PrcLevel = int.Parse(number, System.Globalization.CultureInfo.InvariantCulture);
            else
                discValue.Value = ParseNumber(number);
            if (match.Groups["set"].Success)
            {
                discValue.IsArticleSet = true;
                discValue.ArticleSetQuantity = ParseNumber(match.Groups["set"].Value);
            }
            if (!InRange(date, "yyyy-MM-dd", DateTime.Today) || !InRange(time, "HH:mm", DateTime.Now) || !ConditionHolds(condition, receipt))
                return null;
            if (discValue.IsArticleSet && item.Count.Value < discValue.ArticleSetQuantity.Value)
                return null;
            return discValue;
        }
        private static bool InRange(string text, string format, DateTime now)
        {
            if (string.IsNullOrWhiteSpace(text))
                return true;
            var ends = text.Split(new[] { ".." }, StringSplitOptions.None).Select(item => item.Trim()).ToArray();
            DateTime parsed;
            if (ends.Length != 2 || ends.Any(item => item.Length > 0 && !DateTime.TryParseExact(item, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed)))
                throw new Phoenix.OS.CashDesk.Globals.Exceptions.MPDomainException("Can't read the range '" + text + "'.");
            // Both ends and now are written in the same fixed-width format, so they compare as text.
            var current = now.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
            return (ends[0].Length == 0 || string.CompareOrdinal(ends[0], current) <= 0) && (ends[1].Length == 0 || string.CompareOrdinal(current, ends[1]) <= 0);
        }
        private static bool ConditionHolds(string condition, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt)
        {
            if (string.IsNullOrWhiteSpace(condition))
                return true;
            const string prefix = "sum>=";
            if (!condition.Trim().StartsWith(prefix, StringComparison.Ordinal))
                throw new Phoenix.OS.CashDesk.Globals.Exceptions.MPDomainException("Can't read the condition '" + condition + "'.");
            var sum = receipt.ReceiptItems.Where(item => !item.IsCancel).Sum(item => item.Cost.Value);
            return sum >= ParseNumber(condition.Trim().Substring(prefix.Length));
        }
        private static decimal ParseNumber(string text)
        {
            decimal number;
            if (!decimal.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out number))
                throw new Phoenix.OS.CashDesk.Globals.Exceptions.MPDomainException("Can't read the number '" + text + "'.");
            return number;
        }
    }

    /// <summary>
    /// The host's standard discount. The stand-in has no standard discounts of its own: each calculation
    /// starts the items afresh, and the helpers work out prices, costs and sums for the promotions.
    /// </summary>
    public class StdDiscount
    {
        protected readonly object discountGuard = new object();
        protected DiscParser conditionalParser = new DiscParser();
        protected System.Collections.Generic.List<Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem> itemsForAbsDiscount = new System.Collections.Generic.List<Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem>();
        protected System.Collections.Generic.List<Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem> itemsForAbsBonus = new System.Collections.Generic.List<Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem>();
        protected DiscParser.DiscValue discValuesForAbsDiscout;
        protected DiscParser.DiscValue discValuesForAbsBonus;
        protected bool isPriceLevelChanged;
        protected int receipNumberForRandomCondition;
        protected int receipNumberForRandomClientCondition;

        /// <summary>
        /// The host's services, set by the host.
        /// </summary>
        public Phoenix.Globals.ServiceContainer ServiceContainer { get; set; }
        public bool BlockCalcAutoDiscount { get; set; }
        public virtual string DiscountName { get { return "StdDiscount"; } }

        /// <summary>
        /// Unless the receipt has a payment or is nested, every item starts afresh: its own price, and no
        /// offer or receipt discount.
        /// </summary>
        public virtual void CalcDiscount(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt, bool isPaymentMode)
        {
            if ((receipt.Payments.Length > 0) || receipt.IsNestedReceipt)
                return;
            foreach (var item in receipt.ReceiptItems)
            {
                item.ResetPriceLevel();
                item.OfferSum = new Phoenix.Globals.Units.Money(0);
                item.ReceiptDiscountSum = new Phoenix.Globals.Units.Money(0);
            }
        }
        public virtual void CalcBonus(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt)
        {
            foreach (var item in receipt.ReceiptItems)
            {
                item.BonusSum = new Phoenix.Globals.Units.Money(0);
                item.ReceiptBonusSum = new Phoenix.Globals.Units.Money(0);
            }
        }
        /// <summary>
        /// The host's automatic discounts are its own business and are not stood in for: this does nothing.
        /// </summary>
        public void CalcAutoDiscount(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt, Phoenix.OS.Globals.CashDesk.CashDeskPaymentType paymentType)
        {
        }
        public virtual void ReceiptCanceled(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt)
        {
        }

        protected Phoenix.Globals.Units.Money GetNewPrice(DiscParser.DiscValue value, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem item, Phoenix.Globals.Units.Money minPrice)
        {
            return this.GetNewPrice(value, item, new Phoenix.Globals.Units.Money(0), minPrice);
        }
        /// <summary>
        /// The new unit price, worked out on the price less the unit discount sum, never below minPrice nor
        /// above that price, with the discount sum added back.
        /// </summary>
        protected Phoenix.Globals.Units.Money GetNewPrice(DiscParser.DiscValue value, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem item, Phoenix.Globals.Units.Money discountSum, Phoenix.Globals.Units.Money minPrice)
        {
            var price = item.Price.Value - discountSum.Value;
            var newPrice = price;
            if (value.Type == DiscParser.DiscValueType.Percent)
                newPrice = price * (100 - value.Value) / 100;
            else if (value.Type == DiscParser.DiscValueType.Price)
                newPrice = value.Value;
            return new Phoenix.Globals.Units.Money(Math.Min(Math.Max(newPrice, minPrice.Value), price) + discountSum.Value);
        }
        protected Phoenix.Globals.Units.Money GetNewCost(DiscParser.DiscValue value, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem item, Phoenix.Globals.Units.Money minPrice)
        {
            return this.GetNewCost(value, item, new Phoenix.Globals.Units.Money(0), minPrice);
        }
        /// <summary>
        /// The new cost, worked out on the cost less the discount sum, never below minPrice times the count
        /// nor above that cost, with the discount sum added back.
        /// </summary>
        protected Phoenix.Globals.Units.Money GetNewCost(DiscParser.DiscValue value, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem item, Phoenix.Globals.Units.Money discountSum, Phoenix.Globals.Units.Money minPrice)
        {
            var count = item.Count.Value;
            var cost = item.Cost.Value - discountSum.Value;
            var newCost = cost;
            if (value.Type == DiscParser.DiscValueType.Money)
                newCost = cost - value.Value;
            else if (value.Type == DiscParser.DiscValueType.Newsum)
                newCost = value.Value;
            else if (value.Type == DiscParser.DiscValueType.Price || value.Type == DiscParser.DiscValueType.Percent)
            {
                var unitDiscount = count == 0 ? 0 : discountSum.Value / count;
                newCost = (this.GetNewPrice(value, item, new Phoenix.Globals.Units.Money(unitDiscount), minPrice).Value - unitDiscount) * count;
            }
            return new Phoenix.Globals.Units.Money(Math.Min(Math.Max(newCost, minPrice.Value * count), cost) + discountSum.Value);
        }
        /// <summary>
        /// The sum rounded to 0.01, cut so that the cost less the sum stays at least minPrice times the count.
        /// </summary>
        protected Phoenix.Globals.Units.Money RoundSum(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem item, Phoenix.Globals.Units.Money sum, Phoenix.Globals.Units.Money minPrice)
        {
            var rounded = Math.Round(sum.Value, 2, MidpointRounding.AwayFromZero);
            return new Phoenix.Globals.Units.Money(Math.Min(rounded, item.Cost.Value - minPrice.Value * item.Count.Value));
        }
        /// <summary>
        /// False where the item's article lacks the price level; else a Price value of the level's price,
        /// and the level.
        /// </summary>
        protected bool GetPrcLevelAsSumData(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem item, int level, out DiscParser.DiscValue value, out Phoenix.OS.CashDesk.CashDeskSys.Domain.Article.Package.PriceLevel priceLevel)
        {
            value = null;
            if (!item.GetArticle().PriceLevels.TryGetValue(level, out priceLevel))
                return false;
            value = new DiscParser.DiscValue { Type = DiscParser.DiscValueType.Price, Value = priceLevel.Price.Value };
            return true;
        }
        /// <summary>
        /// Brings the cost less the offer of the items queued for a Newsum receipt discount to that sum.
        /// </summary>
        protected void CalcAfterReceiptDiscount(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt)
        {
            SpreadNewsum(this.itemsForAbsDiscount, this.discValuesForAbsDiscout, item => item.Cost - item.OfferSum, (item, sum) => item.ReceiptDiscountSum = sum);
        }
        /// <summary>
        /// Brings the cost less the discounts of the items queued for a Newsum receipt bonus to that sum.
        /// </summary>
        protected void CalcAfterReceiptBonus(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt)
        {
            SpreadNewsum(this.itemsForAbsBonus, this.discValuesForAbsBonus, item => item.Cost - item.TotalDiscountSum, (item, sum) => item.ReceiptBonusSum = sum);
        }
        /// <summary>
        /// Spreads the difference between the items' amounts and the new sum over them in proportion to
        /// their amounts, rounded to 0.01, the last item taking the rest. A new sum above the amounts gives
        /// nothing, as a Newsum never raises a cost.
        /// </summary>
        private static void SpreadNewsum(System.Collections.Generic.List<Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem> queued, DiscParser.DiscValue value, Func<Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem, Phoenix.Globals.Units.Money> amountOf, Action<Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem, Phoenix.Globals.Units.Money> setSum)
        {
            var items = queued.Distinct().ToList();
            if (items.Count == 0)
                return;
            var total = items.Sum(item => amountOf(item).Value);
            var difference = Math.Max(total - value.Value, 0);
            var rest = difference;
            for (int i = 0; i < items.Count; i++)
            {
                var share = (i == items.Count - 1 || total == 0) ? rest : Math.Round(difference * amountOf(items[i]).Value / total, 2, MidpointRounding.AwayFromZero);
                setSum(items[i], new Phoenix.Globals.Units.Money(share));
                rest -= share;
            }
        }
    }
}
