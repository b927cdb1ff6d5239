// The start: a short program that does the host's part for the module, so that each of its jobs runs on
// a receipt of the user's own. Run: dotnet run --project example -- FILE (FILE's format is in the README).
using System;
using System.Linq;

namespace ElvaToExample
{
    /// <summary>
    /// The shape the JSON receipt file is read into by Newtonsoft.Json; each property is filled
    /// from the JSON key of the same name, and a key the file leaves out keeps its default, null or
    /// 0.
    /// </summary>
    public class ReceiptFile
    {
        /// <summary>
        /// Yes/no parameters copied one by one onto the receipt's cash profile; null adds none.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, bool> Profile { get; set; }
        /// <summary>
        /// The client card number; 0 puts no card on the receipt, though an Actions row is still
        /// stored under it.
        /// </summary>
        public int Client { get; set; }
        /// <summary>
        /// Kept as a raw token so the file may give the actions either as a string, stored as it
        /// stands, or as any other JSON value, stored as compact JSON text.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken Actions { get; set; }
        public CouponData[] Coupons { get; set; }
        public ItemData[] Items { get; set; }
    }

    public class CouponData
    {
        public string Code { get; set; }
        public DateTime? StopTime { get; set; }
        public Phoenix.OS.Globals.Entities.CouponState State { get; set; }
    }

    public class ItemData
    {
        public int Article { get; set; }
        public decimal Price { get; set; }
        public decimal Count { get; set; }
        public decimal MinPrice { get; set; }
        public decimal ExtMinPrice { get; set; }
        public int[] Groups { get; set; }
        /// <summary>
        /// Keyed by price-level number; each entry becomes a level of the item's article.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, PriceLevelData> PriceLevels { get; set; }
    }

    public class PriceLevelData
    {
        public decimal Price { get; set; }
        public decimal MinPrice { get; set; }
        /// <summary>
        /// Null leaves the level with no extended minimum price.
        /// </summary>
        public decimal? ExtMinPrice { get; set; }
    }

    /// <summary>
    /// The host's part: a fresh SQLite database made from CLNTACTIONS.sql, the in-memory coupon service,
    /// both in the service container handed to the module, and the receipt.
    /// </summary>
    public class Host
    {
        public global::ElvaTo.ElvaTo Module { get; private set; }
        public Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt Receipt { get; private set; }
        public Phoenix.OS.OnlineServices.InMemoryCouponService CouponService { get; private set; }
        /// <summary>
        /// The host's own connection to the database, which lives in memory as long as this one is open.
        /// </summary>
        public Microsoft.Data.Sqlite.SqliteConnection DataBase { get; private set; }

        public static Host Start(string json)
        {
            var file = Newtonsoft.Json.JsonConvert.DeserializeObject<ReceiptFile>(json);
            var host = new Host();
            // The random name gives each run its own database, and the shared cache lets every
            // connection opened with this same string see it; with Mode=Memory it is dropped once
            // the last such connection closes, which is why the host keeps DataBase open.
            var connectionString = "Data Source=elvato-" + Guid.NewGuid().ToString("N") + ";Mode=Memory;Cache=Shared";
            host.DataBase = new Microsoft.Data.Sqlite.SqliteConnection(connectionString);
            host.DataBase.Open();
            using (var command = host.DataBase.CreateCommand())
            {
                // The schema script is read from the output directory and run as one command, so
                // the table exists before StoreActions inserts into it.
                command.CommandText = System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "CLNTACTIONS.sql"));
                command.ExecuteNonQuery();
            }
            // A missing or JSON-null Actions stores no row; otherwise one row goes in with delete
            // flag 0.
            if (file.Actions != null && file.Actions.Type != Newtonsoft.Json.Linq.JTokenType.Null)
                host.StoreActions(file.Client, file.Actions.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)file.Actions : file.Actions.ToString(Newtonsoft.Json.Formatting.None), 0);

            host.CouponService = new Phoenix.OS.OnlineServices.InMemoryCouponService();
            // IDs run 1, 2, 3 in file order, because each is the list's count before the coupon is
            // added.
            foreach (var coupon in file.Coupons ?? new CouponData[0])
                host.CouponService.Coupons.Add(new Phoenix.OS.Globals.Entities.Coupon { CouponID = host.CouponService.Coupons.Count + 1, CouponCode = coupon.Code, CouponState = coupon.State, CouponStopTime = coupon.StopTime });

            var services = new Phoenix.Globals.ServiceContainer();
            // The database service gets the connection string rather than the host's connection,
            // so it works on the same shared in-memory database through its own connections.
            services.Add<Phoenix.OS.BCA.BCACashDesk.Services.IDataBaseService>(new Phoenix.OS.BCA.BCACashDesk.Services.SqliteDataBaseService(connectionString));
            services.Add<Phoenix.OS.OnlineServices.ICouponServiceGateway>(host.CouponService);
            host.Module = new global::ElvaTo.ElvaTo();
            // The module's services must be set before any of its calculations is called.
            host.Module.ServiceContainer = services;

            host.Receipt = new Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt();
            foreach (var parameter in file.Profile ?? new System.Collections.Generic.Dictionary<string, bool>())
                host.Receipt.CurrentCashProfile.Parameters[parameter.Key] = parameter.Value;
            // With no client the receipt's discount data stays null.
            if (file.Client != 0)
                host.Receipt.ReceiptDiscount = new Phoenix.OS.CashDesk.CashDeskSys.Domain.ReceiptDiscount { Client = new Phoenix.OS.CashDesk.CashDeskSys.Domain.Client { ClientId = file.Client } };
            foreach (var item in file.Items ?? new ItemData[0])
            {
                // Each item gets its own Article, so two items with the same article number share
                // no groups or price levels.
                var article = new Phoenix.OS.CashDesk.CashDeskSys.Domain.Article(item.Article);
                article.Groups.AddRange(item.Groups ?? new int[0]);
                foreach (var level in item.PriceLevels ?? new System.Collections.Generic.Dictionary<int, PriceLevelData>())
                    article.PriceLevels[level.Key] = new Phoenix.OS.CashDesk.CashDeskSys.Domain.Article.Package.PriceLevel { Price = new Phoenix.Globals.Units.Money(level.Value.Price), MinPrice = new Phoenix.Globals.Units.Money(level.Value.MinPrice), ExtMinPrice = level.Value.ExtMinPrice.HasValue ? new Phoenix.Globals.Units.Money(level.Value.ExtMinPrice.Value) : (Phoenix.Globals.Units.Money?)null };
                // The item's count converts implicitly from decimal to Quantity.
                host.Receipt.ReceiptItems.Add(new Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem(article, new Phoenix.Globals.Units.Money(item.Price), item.Count, new Phoenix.Globals.Units.Money(item.MinPrice), new Phoenix.Globals.Units.Money(item.ExtMinPrice)));
            }
            return host;
        }

        /// <summary>
        /// Stores a client's CLNTACTIONS row: the text as UTF-8 bytes, under that delete flag.
        /// </summary>
        public void StoreActions(int clientId, string actionsData, int delFlag)
        {
            using (var command = this.DataBase.CreateCommand())
            {
                command.CommandText = "INSERT INTO CLNTACTIONS (CLNTID, DELFLAG, ACTIONSDATA) VALUES (@clientId, @delFlag, @actionsData)";
                command.Parameters.AddWithValue("@clientId", clientId);
                command.Parameters.AddWithValue("@delFlag", delFlag);
                command.Parameters.AddWithValue("@actionsData", System.Text.Encoding.UTF8.GetBytes(actionsData));
                command.ExecuteNonQuery();
            }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit code 2 marks a wrong call; 0 marks a finished run.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- FILE");
                return 2;
            }
            // A file that cannot be read or parsed ends the program with an exception.
            var host = Host.Start(System.IO.File.ReadAllText(args[0]));
            var receipt = host.Receipt;
            Console.WriteLine("Discount: " + host.Module.DiscountName);
            // Discounts are worked out before bonuses, outside payment mode; the sums printed next
            // are those the two calls leave on each item.
            host.Module.CalcDiscount(receipt, false);
            host.Module.CalcBonus(receipt);
            foreach (var item in receipt.ReceiptItems)
                Console.WriteLine("Article {0}: cost {1}, offer {2}, receipt discount {3}, bonus {4}, receipt bonus {5}, keys 2001 '{6}', 2002 '{7}'", item.ArticleId, item.Cost, item.OfferSum, item.ReceiptDiscountSum, item.BonusSum, item.ReceiptBonusSum, Key(item.SalesExtData, 2001), Key(item.SalesExtData, 2002));
            Console.WriteLine("Receipt: keys 2003 '{0}', 2004 '{1}'", Key(receipt.SalesExtData, 2003), Key(receipt.SalesExtData, 2004));
            object redeemed;
            // Nothing under this key means no coupon was redeemed and an empty list is printed.
            receipt.ReceiptEnvironment.TryGetValue(global::ElvaTo.Consts.ReceiptEnvironments.ActionsCoupons, out redeemed);
            // The stored value is cast to a dictionary keyed by coupon, and its keys give the
            // codes.
            var codes = redeemed == null ? new string[0] : ((System.Collections.Generic.Dictionary<Phoenix.OS.Globals.Entities.Coupon, Guid>)redeemed).Keys.Select(coupon => coupon.CouponCode);
            Console.WriteLine("Coupons redeemed: " + string.Join(", ", codes));
            // Called after the printing, so the coupon states listed next show what cancelling the
            // receipt did to the in-memory service's coupons.
            host.Module.ReceiptCanceled(receipt);
            Console.WriteLine("After ReceiptCanceled:");
            foreach (var coupon in host.CouponService.Coupons)
                Console.WriteLine("Coupon {0}: {1}", coupon.CouponCode, coupon.CouponState);
            return 0;
        }

        /// <summary>
        /// Gives "(none)" where the key was never set, so an absent value is told apart from an
        /// empty string.
        /// </summary>
        private static string Key(System.Collections.Generic.Dictionary<int, string> salesExtData, int key)
        {
            string value;
            return salesExtData.TryGetValue(key, out value) ? value : "(none)";
        }
    }
}
