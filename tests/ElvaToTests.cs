using System;
using Xunit;

namespace ElvaToTests
{
    public class ElvaToTests
    {
        /// <summary>
        /// Joins the module to the stand-in host: an SQLite database holding the client's CLNTACTIONS row,
        /// registered in the service container, and a receipt with that client's card.
        /// </summary>
        private static (global::ElvaTo.ElvaTo module, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt) Start(int clientId, string actionsData)
        {
            var connectionString = "Data Source=elvato-" + Guid.NewGuid().ToString("N") + ";Mode=Memory;Cache=Shared";
            var keeper = new Microsoft.Data.Sqlite.SqliteConnection(connectionString);
            keeper.Open();
            var command = keeper.CreateCommand();
            command.CommandText = "CREATE TABLE CLNTACTIONS (CLNTID INTEGER NOT NULL, DELFLAG INTEGER NOT NULL DEFAULT 0, ACTIONSDATA BLOB); INSERT INTO CLNTACTIONS VALUES (@clientId, 0, @data)";
            command.Parameters.AddWithValue("@clientId", clientId);
            command.Parameters.AddWithValue("@data", System.Text.Encoding.UTF8.GetBytes(actionsData));
            command.ExecuteNonQuery();
            var services = new Phoenix.Globals.ServiceContainer();
            services.Add<Phoenix.OS.BCA.BCACashDesk.Services.IDataBaseService>(new Phoenix.OS.BCA.BCACashDesk.Services.SqliteDataBaseService(connectionString));
            var module = new global::ElvaTo.ElvaTo();
            module.ServiceContainer = services;
            var receipt = new Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt();
            receipt.ReceiptDiscount = new Phoenix.OS.CashDesk.CashDeskSys.Domain.ReceiptDiscount { Client = new Phoenix.OS.CashDesk.CashDeskSys.Domain.Client { ClientId = clientId } };
            receipt.CurrentCashProfile.Parameters[Phoenix.OS.Globals.CashDesk.CashPvg.ACTIONS_RECEIPT_ROUND_IS_ADDITIONAL_PARAMETER_NAME] = true;
            return (module, receipt);
        }

        [Fact]
        public void CalcDiscountGivesTheArticleOfferAndTheReceiptDiscount()
        {
            var (module, receipt) = Start(7, "{\"discount\":[{\"art\":[1],\"value\":\"20%\",\"key\":\"A1\"},{\"value\":\"10%\",\"key\":\"R1\"}]}");
            var offered = new Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem(new Phoenix.OS.CashDesk.CashDeskSys.Domain.Article(1), new Phoenix.Globals.Units.Money(50), 2, new Phoenix.Globals.Units.Money(0), new Phoenix.Globals.Units.Money(0));
            var other = new Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem(new Phoenix.OS.CashDesk.CashDeskSys.Domain.Article(2), new Phoenix.Globals.Units.Money(30), 1, new Phoenix.Globals.Units.Money(0), new Phoenix.Globals.Units.Money(0));
            receipt.ReceiptItems.Add(offered);
            receipt.ReceiptItems.Add(other);

            module.CalcDiscount(receipt, false);

            Assert.Equal(20m, offered.OfferSum.Value);
            Assert.Equal(0m, offered.ReceiptDiscountSum.Value);
            Assert.Equal("A1", offered.SalesExtData[2001]);
            Assert.Equal(3m, other.ReceiptDiscountSum.Value);
            Assert.Equal("R1", receipt.SalesExtData[2003]);
        }
    }
}
