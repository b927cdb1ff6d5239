// A stand-in for the host (the cash-desk program that loads the module): its receipt, article and
// discount-value domain, as plain state.
using System;

namespace Phoenix.OS.CashDesk.CashDeskSys.Domain
{
    public class Article
    {
        public Article(int articleId)
        {
            this.ArticleId = articleId;
        }
        public int ArticleId { get; }
        public System.Collections.Generic.List<int> Groups { get; } = new System.Collections.Generic.List<int>();
        public System.Collections.Generic.Dictionary<int, Package.PriceLevel> PriceLevels { get; } = new System.Collections.Generic.Dictionary<int, Package.PriceLevel>();
        public bool ContainsGroup(int groupId)
        {
            return this.Groups.Contains(groupId);
        }

        public class Package
        {
            public class PriceLevel
            {
                public Phoenix.Globals.Units.Money Price { get; set; }
                public Phoenix.Globals.Units.Money MinPrice { get; set; }
                public Phoenix.Globals.Units.Money? ExtMinPrice { get; set; }
            }
        }
    }

    /// <summary>
    /// The date, time, condition and value texts of one promotion, for discounts and for bonuses.
    /// </summary>
    public class DiscValues
    {
        public DiscValues(int dateId, int timeId, int conditionId, int valueId)
        {
            this.Ids = new[] { dateId, timeId, conditionId, valueId };
        }
        public int[] Ids { get; }
        public string DiscDate { get; set; }
        public string DiscTime { get; set; }
        public string DiscCondition { get; set; }
        public string DiscValue { get; set; }
        public string BonusDate { get; set; }
        public string BonusTime { get; set; }
        public string BonusCondition { get; set; }
        public string BonusValue { get; set; }
    }

    public class Client
    {
        public int ClientId { get; set; }
    }

    /// <summary>
    /// The receipt's discount data: the client card on it.
    /// </summary>
    public class ReceiptDiscount
    {
        public Client Client { get; set; }
    }

    public class CashProfile
    {
        public ProfileParameters Parameters { get; } = new ProfileParameters();

        /// <summary>
        /// The profile's yes/no parameters by name; a name not set is false.
        /// </summary>
        public class ProfileParameters
        {
            private readonly System.Collections.Generic.Dictionary<string, bool> values = new System.Collections.Generic.Dictionary<string, bool>();
            public bool this[string name]
            {
                get { return this.values.TryGetValue(name, out var value) && value; }
                set { this.values[name] = value; }
            }
        }
    }

    public class Receipt
    {
        public System.Collections.Generic.List<ReceiptItem> ReceiptItems { get; } = new System.Collections.Generic.List<ReceiptItem>();
        public Phoenix.Globals.Units.Money[] Payments { get; set; } = new Phoenix.Globals.Units.Money[0];
        public System.Collections.Generic.List<Receipt> NestedReceipts { get; } = new System.Collections.Generic.List<Receipt>();
        public bool HasNestedReceipts { get { return this.NestedReceipts.Count > 0; } }
        public bool IsNestedReceipt { get; set; }
        public bool IsPaymentMode { get; set; }
        public Phoenix.OS.Globals.CashDesk.CashDeskPaymentType CurrentPaymentType { get; set; }
        public CashProfile CurrentCashProfile { get; set; } = new CashProfile();
        public ReceiptDiscount ReceiptDiscount { get; set; }
        public int CurrentSareaId { get; set; }
        public int CurrentCashDeskId { get; set; }
        public int CurrentCashierId { get; set; }
        public bool ReceiptDiscountActive { get; set; }
        public bool ReceiptBonusActive { get; set; }
        public System.Collections.Generic.Dictionary<Guid, object> ReceiptEnvironment { get; } = new System.Collections.Generic.Dictionary<Guid, object>();
        public System.Collections.Generic.Dictionary<Guid, object> ReceiptTmpEnvironment { get; } = new System.Collections.Generic.Dictionary<Guid, object>();
        public System.Collections.Generic.Dictionary<int, string> SalesExtData { get; } = new System.Collections.Generic.Dictionary<int, string>();
        public void ResetArticleSetCount()
        {
            foreach (var item in this.ReceiptItems)
                item.ArticleSetCount = 0;
        }
        public void ResetBonusArticleSetCount()
        {
            foreach (var item in this.ReceiptItems)
                item.BonusArticleSetCount = 0;
        }

        public class ReceiptItem
        {
            private readonly Article article;
            private readonly Phoenix.Globals.Units.Money ownPrice;
            private readonly Phoenix.Globals.Units.Money ownMinPrice;
            private readonly Phoenix.Globals.Units.Money ownExtMinPrice;
            public ReceiptItem(Article article, Phoenix.Globals.Units.Money price, Phoenix.Globals.Units.Quantity count, Phoenix.Globals.Units.Money minPrice, Phoenix.Globals.Units.Money extMinPrice)
            {
                this.article = article;
                this.Price = this.ownPrice = price;
                this.Count = count;
                this.MinPrice = this.ownMinPrice = minPrice;
                this.ExtMinPrice = this.ownExtMinPrice = extMinPrice;
            }
            public int ArticleId { get { return this.article.ArticleId; } }
            public Phoenix.Globals.Units.Money Price { get; private set; }
            public Phoenix.Globals.Units.Quantity Count { get; set; }
            public Phoenix.Globals.Units.Money MinPrice { get; private set; }
            public Phoenix.Globals.Units.Money ExtMinPrice { get; private set; }
            public Phoenix.Globals.Units.Money Cost { get { return this.Price * this.Count; } }
            public Phoenix.Globals.Units.Money OfferSum { get; set; }
            public Phoenix.Globals.Units.Money ReceiptDiscountSum { get; set; }
            public Phoenix.Globals.Units.Money TotalDiscountSum { get { return this.OfferSum + this.ReceiptDiscountSum; } }
            public Phoenix.Globals.Units.Money BonusSum { get; set; }
            public Phoenix.Globals.Units.Money ReceiptBonusSum { get; set; }
            public Phoenix.Globals.Units.Quantity ArticleSetCount { get; set; }
            public Phoenix.Globals.Units.Quantity BonusArticleSetCount { get; set; }
            /// <summary>
            /// The price level the item is on, or null for its own price.
            /// </summary>
            public int? PriceLevel { get; private set; }
            public bool IsCancel { get; set; }
            public bool IsAddition { get; set; }
            public System.Collections.Generic.Dictionary<int, string> SalesExtData { get; } = new System.Collections.Generic.Dictionary<int, string>();
            public System.Collections.Generic.Dictionary<Guid, object> ReceiptItemEnvironment { get; } = new System.Collections.Generic.Dictionary<Guid, object>();
            public Article GetArticle()
            {
                return this.article;
            }
            /// <summary>
            /// Puts the item on a price level of its article: with asSum false it takes the level's price
            /// and minimum prices, with true it keeps its price and only records the level.
            /// </summary>
            public void SetPriceLevel(int level, bool asSum)
            {
                Article.Package.PriceLevel priceLevel;
                if (!this.article.PriceLevels.TryGetValue(level, out priceLevel))
                    throw new Phoenix.OS.CashDesk.Globals.Exceptions.MPDomainException("Article " + this.ArticleId + " has no price level " + level + ".");
                if (!asSum)
                {
                    this.Price = priceLevel.Price;
                    this.MinPrice = priceLevel.MinPrice;
                    this.ExtMinPrice = priceLevel.ExtMinPrice ?? priceLevel.MinPrice;
                }
                this.PriceLevel = level;
            }
            public void ResetPriceLevel()
            {
                this.Price = this.ownPrice;
                this.MinPrice = this.ownMinPrice;
                this.ExtMinPrice = this.ownExtMinPrice;
                this.PriceLevel = null;
            }
        }
    }
}
