using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EsnafKasa.Data;
using EsnafKasa.Models;
using EsnafKasa.Online;
using EsnafKasa.Services.Security;
using Microsoft.Data.Sqlite;
using Xunit;

namespace EsnafKasa.Tests
{
    /// <summary>
    /// The xUnit collection keeps these tests from running in parallel with other "db" tests that
    /// share the global database and settings.
    /// </summary>
    [Collection("db")]
    public class DataTests
    {
        private readonly ProductRepository _products = new ProductRepository();
        private readonly SaleRepository _sales = new SaleRepository();

        /// <summary>
        /// xUnit creates a new instance for every test, so each test starts on its own fresh
        /// database.
        /// </summary>
        public DataTests() { TestDb.Fresh(); }

        private Product P(string code) => _products.FindByCode(code);

        private static SaleItem Line(Product p, decimal qty, decimal discount = 0m) => new SaleItem
        {
            ProductId = p.Id, Name = p.Name, UnitType = p.UnitType, Quantity = qty,
            UnitPrice = p.Price, UnitCost = p.CostPrice, TaxRate = p.TaxRate, LineDiscount = discount
        };

        private long Sell(PaymentType type, long? shiftId, params SaleItem[] items)
        {
            // Twelve hex characters from a new GUID give every sale a distinct number, even when
            // one test sells several times.
            var s = new Sale { SaleNo = Guid.NewGuid().ToString("N").Substring(0, 12), PaymentType = type, ShiftId = shiftId };
            s.Items.AddRange(items);
            // Only Total, Discount and CashReceived are filled in, so cash sales have no change.
            // Subtotal and tax are left to the repository.
            s.Total = items.Sum(i => i.LineTotal);
            s.Discount = items.Sum(i => i.LineDiscount);
            if (type == PaymentType.Cash) s.CashReceived = s.Total;
            return _sales.Save(s);
        }

        [Fact]
        public void StartUpCreatesSchemaV18WithSeedProductsAndHashedAdmin()
        {
            // This literal must be raised together with LatestSchemaVersion on every migration.
            Assert.Equal(18, Database.SchemaVersion);
            Assert.Equal(Database.LatestSchemaVersion, Database.SchemaVersion);
            Assert.Equal(6, _products.All().Count);
            Assert.Equal("1", AppSettings.Get("show_product_images", ""));
            var users = new UserRepository();
            // Even after EnsureDefaultAdmin there must be exactly one user, and its default PIN
            // 1234 is stored only as a hash.
            users.EnsureDefaultAdmin();
            var admin = Assert.Single(users.All());
            Assert.True(admin.IsAdmin && admin.EffectiveIptal);
            Assert.True(PinHasher.IsHashed(admin.Pin));
            Assert.NotNull(users.Authenticate(admin.Id, "1234"));
        }

        [Fact]
        public void OldV2DatabaseMigratesToV18KeepingData()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ek-old-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "esnafkasa.db");
            using (var con = new SqliteConnection("Data Source=" + path))
            {
                con.Open();
                var cmd = con.CreateCommand();
                // This hand-built version 2 layout has an unaccented category "Icecek" and a
                // plain-text admin_pin, which the migration must rewrite.
                cmd.CommandText = @"
CREATE TABLE products (id INTEGER PRIMARY KEY AUTOINCREMENT, barcode TEXT, plu TEXT, name TEXT NOT NULL, category TEXT,
  unit_type INTEGER NOT NULL DEFAULT 0, price REAL NOT NULL DEFAULT 0, tax_rate REAL NOT NULL DEFAULT 0, stock REAL NOT NULL DEFAULT 0,
  cost_price REAL NOT NULL DEFAULT 0, min_stock REAL NOT NULL DEFAULT 0, is_active INTEGER NOT NULL DEFAULT 1, online_id TEXT,
  is_online INTEGER NOT NULL DEFAULT 0, is_pinned INTEGER NOT NULL DEFAULT 0, pin_order INTEGER NOT NULL DEFAULT 0, created_at TEXT NOT NULL);
CREATE TABLE sales (id INTEGER PRIMARY KEY AUTOINCREMENT, sale_no TEXT NOT NULL, subtotal REAL NOT NULL DEFAULT 0, discount REAL NOT NULL DEFAULT 0,
  tax_total REAL NOT NULL DEFAULT 0, total REAL NOT NULL DEFAULT 0, payment_type INTEGER NOT NULL DEFAULT 0, cash_received REAL NOT NULL DEFAULT 0,
  cash_change REAL NOT NULL DEFAULT 0, payment_breakdown TEXT, created_at TEXT NOT NULL);
CREATE TABLE sale_items (id INTEGER PRIMARY KEY AUTOINCREMENT, sale_id INTEGER NOT NULL, product_id INTEGER, name TEXT NOT NULL,
  unit_type INTEGER NOT NULL, quantity REAL NOT NULL, unit_price REAL NOT NULL, unit_cost REAL NOT NULL DEFAULT 0, tax_rate REAL NOT NULL, line_total REAL NOT NULL);
CREATE TABLE settings (key TEXT PRIMARY KEY, value TEXT);
INSERT INTO products (name, category, price, stock, created_at) VALUES ('Kola', 'Icecek', 20, 5, '2024-01-02 10:00:00');
INSERT INTO sales (sale_no, total, created_at) VALUES ('OLD-1', 20, '2024-01-02 10:05:00');
INSERT INTO sale_items (sale_id, product_id, name, unit_type, quantity, unit_price, tax_rate, line_total) VALUES (1, 1, 'Kola', 0, 1, 20, 10, 20);
INSERT INTO settings VALUES ('admin_pin', '4321');
PRAGMA user_version = 2;";
                cmd.ExecuteNonQuery();
            }
            // Releases the pooled connection to the file before Initialize migrates it and backs
            // it up.
            SqliteConnection.ClearAllPools();

            Database.Initialize(path);

            Assert.Equal(18, Database.SchemaVersion);
            var kola = Assert.Single(_products.All());
            Assert.Equal("İçecek", kola.Category);
            Assert.Equal(20m, _sales.GetById(1).Items[0].LineTotal);
            Assert.Equal("İçecek", Assert.Single(new CategoryRepository().All()).Name);
            string pin = AppSettings.Get("admin_pin", "");
            Assert.True(PinHasher.IsHashed(pin) && PinHasher.Verify("4321", pin));
            // The pre-migration file is kept once under "yedek", and its name carries the old
            // version number.
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "yedek"), "esnafkasa-*-v2.db"));
        }

        [Fact]
        public void SaleLowersStockAndWritesMovements()
        {
            var ekmek = P("8690000000017");
            long id = Sell(PaymentType.Cash, null, Line(ekmek, 3));
            // Saving a card loaded before the sale must not write its stale stock back. Stock is
            // still expected to drop by 3.
            _products.Update(ekmek);                                      // satıştan önce açılmış kart kaydedilir
            Assert.Equal(ekmek.Stock - 3, _products.Get(ekmek.Id).Stock);
            var mv = Assert.Single(new StockRepository().Movements(DateTime.Today, DateTime.Today));
            Assert.Equal("Satis", mv.Type);
            Assert.Equal(-3m, mv.Qty);
            Assert.Equal(30m, _sales.GetById(id).Total);
            Assert.Equal(1, _sales.DailySummary(DateTime.Today).Count);
        }

        [Fact]
        public void ReturnAndPaymentFixFollowTheirRules()
        {
            var ekmek = P("8690000000017");
            // Line discount 2 spread over 2 units means 9 was paid per unit, which is the price
            // used by the return below.
            long id = Sell(PaymentType.Cash, null, Line(ekmek, 2, 2m));   // 2 x 10 - 2 = 18

            _sales.ChangePaymentType(id, PaymentType.Card);
            Assert.Equal(PaymentType.Card, _sales.GetById(id).PaymentType);
            // Changing to the payment type the sale already has is rejected.
            Assert.Throws<InvalidOperationException>(() => _sales.ChangePaymentType(id, PaymentType.Card));

            var item = _sales.GetById(id).Items[0];
            var line = new ReturnLine { ProductId = ekmek.Id, Name = ekmek.Name, ReturnQty = 1, UnitPrice = 9m, TaxRate = 1 };
            _sales.SaveReturn(id, new List<ReturnLine> { line }, PaymentType.Card, 9m, null);

            // Returned quantities are keyed by sale item id, not by product id.
            Assert.Equal(1m, _sales.ReturnedQtyByItem(id)[item.Id]);
            Assert.Throws<InvalidOperationException>(() => _sales.Void(id, "x"));     // iadeli satış iptal edilmez
            // Sold 2 and returned 1, so net stock is one unit lower.
            Assert.Equal(ekmek.Stock - 1, _products.Get(ekmek.Id).Stock);
            var listed = _sales.List(DateTime.Today, DateTime.Today);
            // The original sale keeps its total and records the refund. The return is a separate
            // row with a negative total.
            Assert.Equal(9m, listed.Single(s => s.Id == id).RefundedTotal);
            Assert.Equal(-9m, listed.Single(s => s.IsReturn).Total);
            Assert.Throws<InvalidOperationException>(() => _sales.ChangePaymentType(id, PaymentType.Cash));
            // A sale with returns no longer accepts a payment change, and an empty return list is
            // rejected.
            Assert.Throws<InvalidOperationException>(() => _sales.SaveReturn(id, new List<ReturnLine>(), PaymentType.Cash, 0, null));
        }

        [Fact]
        public void VoidRestoresStockOnceAndLeavesTheDayTotal()
        {
            var su = P("8690000000024");
            long id = Sell(PaymentType.Cash, null, Line(su, 4));
            _sales.Void(id, "Yönetici");

            var s = _sales.GetById(id);
            Assert.True(s.IsVoided);
            Assert.Equal("Yönetici", s.VoidedBy);
            Assert.Equal(su.Stock, _products.Get(su.Id).Stock);
            // A voided sale is removed from the daily summary while the row stays marked as
            // voided.
            Assert.Equal(0, _sales.DailySummary(DateTime.Today).Count);
            Assert.Contains(new StockRepository().Movements(DateTime.Today, DateTime.Today), m => m.Type == "Iade/Iptal Girisi" && m.Qty == 4);
            // Voiding twice, or changing the payment of a voided sale, throws, so stock is
            // restored only once.
            Assert.Throws<InvalidOperationException>(() => _sales.Void(id, "x"));
            Assert.Throws<InvalidOperationException>(() => _sales.ChangePaymentType(id, PaymentType.Card));
        }

        [Fact]
        public void CustomerBalanceAndStatement()
        {
            var repo = new CustomerRepository();
            long id = repo.Insert(new Customer { Ad = "Ayşe", FiyatSeviyesi = 2, RiskLimiti = 500 });
            repo.AddTransaction(id, CustomerTxnType.Borc, 100m, null, "Veresiye");
            repo.AddTransaction(id, CustomerTxnType.Tahsilat, 30m, null, "Tahsilat");

            Assert.Equal(70m, repo.GetBalance(id));
            // Kalan is the running balance after each transaction in order: 100, then 100 − 30.
            Assert.Equal(new[] { 100m, 70m }, repo.GetStatement(id).Select(t => t.Kalan));
            Assert.True(repo.GetStatement(id)[0].IsBorc);
            Assert.Equal(70m, repo.Get(id).Bakiye);
            Assert.Equal(70m, repo.GetTotalReceivables());
            // Transaction types are checked strings, and an unknown type throws.
            Assert.Throws<ArgumentException>(() => repo.AddTransaction(id, "hediye", 1m, null, null));
        }

        [Fact]
        public void StockEntryWasteAndCountAreLabelled()
        {
            var stock = new StockRepository();
            var kiyma = P("0010");
            stock.AddDelta(kiyma.Id, StockMovementType.Purchase, 10m, "Mal girisi");
            stock.AddDelta(kiyma.Id, StockMovementType.Waste, -2m, "Fire");
            // SetStock writes the absolute value and logs the difference from the current stock as
            // a correction.
            stock.SetStock(kiyma.Id, 50m);

            Assert.Equal(50m, _products.Get(kiyma.Id).Stock);
            var types = stock.Movements(DateTime.Today, DateTime.Today).Select(m => m.Type + ":" + m.Qty).ToList();
            // The label comes from the movement type, not the note text: "Mal girisi" is stored as
            // "Mal Girisi".
            Assert.Contains("Mal Girisi:10", types);
            Assert.Contains("Fire:-2", types);
            Assert.Contains("Sayim/Duzeltme:17", types);   // 25 + 10 - 2 = 33 -> 50
        }

        [Fact]
        public void ReportSumsSkipVoidedAndCountReturnsNegative()
        {
            var ekmek = P("8690000000017");
            var su = P("8690000000024");
            long a = Sell(PaymentType.Cash, null, Line(ekmek, 2));            // 20, maliyet 13
            Sell(PaymentType.Card, null, Line(su, 1));                         // 7.5, maliyet 4
            Sell(PaymentType.Account, null, Line(su, 2));                      // 15 veresiye, maliyet 8
            _sales.Void(Sell(PaymentType.Cash, null, Line(ekmek, 5)), "x");    // sayılmaz
            _sales.SaveReturn(a, new List<ReturnLine> { new ReturnLine { ProductId = ekmek.Id, Name = "Ekmek", ReturnQty = 1, UnitPrice = 10m, UnitCost = 6.5m, TaxRate = 1 } },
                PaymentType.Cash, 10m, null);

            var sm = new ReportRepository().Summary(DateTime.Today, DateTime.Today);
            // 20 + 7.5 + 15 − 10 returned = 32.5. The voided 50 is left out.
            Assert.Equal(32.5m, sm.Total);
            // Neither the voided sale nor the return row is counted as a sale.
            Assert.Equal(3, sm.SaleCount);
            // The cash refund is deducted from cash: 20 − 10.
            Assert.Equal(10m, sm.Cash);
            Assert.Equal(7.5m, sm.Card);
            Assert.Equal(15m, sm.Account);
            Assert.Equal(7m + 3.5m + 7m - 3.5m, sm.Profit);

            var top = new ReportRepository().TopProducts(DateTime.Today, DateTime.Today, 5);
            // Quantities are net of returns (Ekmek 2 − 1). Invariant culture keeps "22.5"
            // independent of the machine culture.
            Assert.Equal(new[] { "Su 0.5L:3:22.5", "Ekmek:1:10" }, top.Select(t => t.Name + ":" + t.Quantity + ":" + t.Revenue.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            var cashier = Assert.Single(new ReportRepository().SalesByUser(DateTime.Today, DateTime.Today));
            // Gross 20 + 7.5 + 15 = 42.5, refunds 10, net 32.5.
            Assert.Equal(new[] { 42.5m, 10m, 32.5m }, new[] { cashier.Ciro, cashier.Iade, cashier.Net });
            Assert.Equal(32.5m, Assert.Single(new ReportRepository().DailyBreakdown(DateTime.Today, DateTime.Today)).Total);
        }

        [Fact]
        public void ShiftCloseWritesTheSnapshot()
        {
            var shifts = new ShiftRepository();
            long sid = shifts.Open(1, 100m);
            // Opening while a shift is already open returns the open shift's id.
            Assert.Equal(sid, shifts.Open(1, 50m));
            var ekmek = P("8690000000017");
            Sell(PaymentType.Cash, sid, Line(ekmek, 2));
            Sell(PaymentType.Card, sid, Line(ekmek, 1));
            Sell(PaymentType.Account, sid, Line(ekmek, 3));
            Sell(PaymentType.Split, sid, Line(ekmek, 2));                      // nakit kısmı 0: tamamı kart
            // Only the plain cash sale of 2 × 10 counts as cash. The split sale adds nothing here.
            Assert.Equal(20m, new ReportRepository().SummaryForShift(sid).Cash);

            // Expected cash 120 = opening 100 + cash 20. Counting 115 gives −5.
            shifts.Close(sid, 1, 115m, 120m, -5m);

            Assert.Null(shifts.GetOpen(1));
            var s = shifts.ListRecent().Single(x => x.Id == sid);
            Assert.False(s.IsOpen);
            // 8 loaves × 10 = 80. Card 30 = card 10 + split 20, so split is also inside the card
            // figure.
            Assert.Equal(new[] { 80m, 20m, 30m, 20m, 30m, -5m }, new[] { s.TotalSales, s.CashSales, s.CardSales, s.SplitSales, s.CreditSales, s.Diff.Value });
        }

        [Fact]
        public void CategoryRenameAndDeleteMoveProducts()
        {
            var cats = new CategoryRepository();
            Assert.True(cats.Add("Sebze"));
            Assert.True(cats.Add("Kasap"));
            // Category names are unique regardless of case, for both add and rename.
            Assert.False(cats.Add("sebze"));
            long sebze = cats.All().Single(c => c.Name == "Sebze").Id;
            long kasap = cats.All().Single(c => c.Name == "Kasap").Id;

            Assert.True(cats.Rename(sebze, "Manav"));
            Assert.False(cats.Rename(kasap, "MANAV"));
            // Deleting Kasap moves its products into Manav, leaving Manav as the only category.
            Assert.True(cats.Delete(kasap, "Manav"));

            Assert.Equal(4, _products.All().Count(p => p.Category == "Manav"));
            Assert.Equal(4, Assert.Single(cats.All()).ProductCount);
        }

        [Fact]
        public void DailyBackupIsReadableAndCopiedToTheExtraFolder()
        {
            string extra = Path.Combine(Path.GetTempPath(), "ek-extra-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(extra);
            AppSettings.Set("backup_extra_dir", extra);
            string file;
            // Daily backs up through an open connection and returns the path of the written file.
            using (var cn = Database.GetConnection()) { cn.Open(); file = DbBackup.Daily(cn, Database.DbPath); }

            Assert.StartsWith(Database.BackupDir(), file);
            foreach (var f in new[] { file, Path.Combine(extra, Path.GetFileName(file)) })
                using (var con = new SqliteConnection("Data Source=" + f + ";Mode=ReadOnly"))
                {
                    con.Open();
                    var cmd = con.CreateCommand();
                    cmd.CommandText = "SELECT COUNT(*) FROM products;";
                    Assert.Equal(6L, (long)cmd.ExecuteScalar());
                }
        }
    }
}
