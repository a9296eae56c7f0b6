using System;
using System.Linq;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Forms;
using EsnafKasa.Models;
using Xunit;

namespace EsnafKasa.Tests
{
    // Satış ekranı ve giriş: formlar Xvfb altında oluşturulur, gösterilmez.
    [Collection("db")]
    public class MainFormTests : IDisposable
    {
        private readonly ProductRepository _products = new ProductRepository();
        private readonly MainForm _main;

        public MainFormTests()
        {
            TestDb.Fresh();
            _main = new MainForm();
        }

        public void Dispose() => _main.Dispose();

        [Fact]
        public void CodesAddByBarcodeOrStockNumberAndRepeatsRaiseTheQuantity()
        {
            _products.Insert(new Product { Name = "Çay", StokNo = "S-1", Price = 5m, TaxRate = 20 });
            Assert.True(_main.AddByCode("8690000000017"));
            // Scanning the same barcode again raises that line's quantity instead of adding a
            // line, so the cart has 2 lines.
            Assert.True(_main.AddByCode("8690000000017"));
            Assert.True(_main.AddByCode("S-1"));
            // An unknown code returns false and leaves the cart unchanged.
            Assert.False(_main.AddByCode("yok-boyle-kod"));

            Assert.Equal(2, _main.CartCount);
            var sale = _main.BuildSale(PaymentType.Cash);
            Assert.Equal(2m, sale.Items[0].Quantity);
            // 2 × 10 + 5 = 25.
            Assert.Equal(25m, sale.Total);
        }

        [Fact]
        public void CustomerPriceLevelAppliesAndFallsBackToRetail()
        {
            var p = new Product { Name = "Peynir", Barcode = "111", Price = 100m, CostPrice = 60m, TaxRate = 10 };
            p.SetPrice(2, 80m);
            _products.Insert(p);
            _main.AddByCode("111");

            _main.SetCustomer(new Customer { Id = 7, Ad = "Toptancı", FiyatSeviyesi = 2 });
            var sale = _main.BuildSale(PaymentType.Account);
            // Level 2 uses its own price of 80, while the cost stays at the card's 60.
            Assert.Equal(80m, sale.Total);
            Assert.Equal(7, sale.CustomerId);
            Assert.Equal(60m, sale.Items[0].UnitCost);

            _main.SetCustomer(new Customer { Id = 8, Ad = "Nakitçi", FiyatSeviyesi = 3 });
            // Level 3 has no price of its own, so the retail price of 100 applies. Changing the
            // customer reprices the cart.
            Assert.Equal(100m, _main.BuildSale(PaymentType.Cash).Total);
            _main.SetCustomer(null);
            Assert.Null(_main.BuildSale(PaymentType.Cash).CustomerId);
        }

        [Fact]
        public void BuiltSaleSplitsVatAndDiscountsAndLoadsBackForEdit()
        {
            var ekmek = _products.FindByCode("8690000000017");     // KDV %1
            var su = _products.FindByCode("8690000000024");        // KDV %10
            var old = new Sale { SaleNo = "E-1", PaymentType = PaymentType.Cash };
            old.Items.Add(new SaleItem { ProductId = ekmek.Id, Name = ekmek.Name, Quantity = 3, UnitPrice = 10m, TaxRate = 1, LineDiscount = 3m });
            old.Items.Add(new SaleItem { ProductId = su.Id, Name = su.Name, Quantity = 2, UnitPrice = 7.5m, TaxRate = 10 });
            _main.AddByCode("8690000000017");

            // Loading a sale replaces the existing cart, so the item added first is gone.
            _main.LoadSaleForEdit(old);

            Assert.Equal(2, _main.CartCount);
            var sale = _main.BuildSale(PaymentType.Card);
            // (3 × 10 − 3) + 2 × 7.5 = 27 + 15 = 42.
            Assert.Equal(42m, sale.Total);
            Assert.Equal(3m, sale.Discount);
            // VAT is inside the prices and rounded per line: 27 × 1/101 ≈ 0.27 and 15 × 10/110 ≈
            // 1.36.
            Assert.Equal(0.27m + 1.36m, sale.TaxTotal);
            Assert.Equal(sale.Total - sale.TaxTotal, sale.Subtotal);
        }

        [Fact]
        public void VeresiyeSaleIsSavedAndWritesTheCustomerDebt()
        {
            var customers = new CustomerRepository();
            long cid = customers.Insert(new Customer { Ad = "Mehmet" });
            _main.SetCustomer(customers.Get(cid));
            _main.AddByCode("8690000000024");

            // An account sale with a customer writes that customer's debt and links it to the sale
            // id.
            long id = _main.FinishSale(_main.BuildSale(PaymentType.Account));

            Assert.True(id > 0);
            Assert.Equal(7.5m, customers.GetBalance(cid));
            Assert.Equal(cid, customers.FindCustomerIdBySale(id));
            // One unit sold from the seeded stock.
            Assert.Equal(299m, _products.FindByCode("8690000000024").Stock);
        }

        [Fact]
        public void CashPaymentOpensOnTheAmountBoxAndReadsAThousandsDot()
        {
            using (var f = new CashPaymentForm(1500m))
            {
                f.Show();
                // Lets the form process its activation so ActiveControl is set.
                Application.DoEvents();
                var box = Assert.IsType<TextBox>(f.ActiveControl);
                // The dot is read as a thousands separator: 2000 − 1500 = 500,00 change.
                box.Text = "2.000";
                Assert.Contains(f.Controls.OfType<Label>(), l => l.Text.StartsWith("Para Üstü") && l.Text.Contains("500,00"));
            }
        }

        [Fact]
        public void LoginSetsTheSessionOnlyForTheRightPinAndAuditsBoth()
        {
            var users = new UserRepository();
            users.EnsureDefaultAdmin();
            var admin = users.All().Single();
            using (var login = new LoginForm(users, "KULLANICI GİRİŞİ", "Seçin"))
            {
                Assert.False(login.TryLogin(admin, "0000"));
                Assert.Null(Session.CurrentUser);
                Assert.True(login.TryLogin(admin, "1234"));
            }
            Assert.Equal(admin.Id, Session.CurrentUser.Id);
            // Newest first: the successful login comes before the failed one.
            Assert.Equal(new[] { "giris", "giris-hata" }, Audit.Recent(5).Select(r => r.Islem));
        }
    }
}
