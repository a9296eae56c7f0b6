using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Forms;
using EsnafKasa.Models;
using Xunit;

namespace EsnafKasa.Tests
{
    // IadeForm, DuzeltSecimForm, ProductForm — formlar gösterilmeden (modal yok) kendi metotlarıyla sürülür.
    [Collection("db")]
    public class ProductFormTests : IDisposable
    {
        /// <summary>
        /// A field initializer gives each test its own database directory, which Dispose deletes.
        /// </summary>
        private readonly string _db = TestDb.Fresh();   // yeni DB (6 örnek ürün), oturum boş
        private readonly ProductRepository _products = new ProductRepository();

        public void Dispose()
        {
            // Cleanup errors are ignored so they never fail a test.
            try { Directory.Delete(Path.GetDirectoryName(_db), true); } catch { }
        }

        [Fact]
        public void IadeForm_CapsQuantity_CarriesPaidPrice_AndRefundMatchesSaveReturn()
        {
            var sales = new SaleRepository();
            var ekmek = _products.All().First(p => p.Name == "Ekmek");
            var sale = new Sale { SaleNo = "T-1", Total = 29m, PaymentType = PaymentType.Cash };
            // 3 × 10,00 − 1,00 indirim = 29,00 → birim başına ödenen 9,6667
            sale.Items.Add(new SaleItem { ProductId = ekmek.Id, Name = "Ekmek", Quantity = 3, UnitPrice = 10m, UnitCost = 6.5m, TaxRate = 1, LineDiscount = 1m });
            long saleId = sales.Save(sale);

            using (var first = new IadeForm(sales.GetById(saleId), sales.ReturnedQtyByItem(saleId)))
            {
                // 1.7 becomes 1, so fractions are cut down, not rounded.
                Assert.Equal(1m, first.SetReturnQty(0, 1.7m));          // adet: tam sayı
                sales.SaveReturn(saleId, first.SelectedLines, PaymentType.Cash, first.RefundTotal, null);
            }

            using (var f = new IadeForm(sales.GetById(saleId), sales.ReturnedQtyByItem(saleId)))
            {
                // A new form selects nothing until a quantity is set.
                Assert.Empty(f.SelectedLines);
                Assert.Equal(2m, f.SetReturnQty(0, 5m));                 // kalan 2'den fazlası olmaz
                var line = Assert.Single(f.SelectedLines);
                Assert.Equal(ekmek.Id, line.ProductId);
                Assert.Equal(2m, line.ReturnQty);
                // 29 / 3 = 9.666… is kept to four decimal places.
                Assert.Equal(9.6667m, line.UnitPrice);
                Assert.Equal(6.5m, line.UnitCost);
                Assert.Equal(1m, line.TaxRate);
                // 2 × 9.6667 rounds to 19.33. With the earlier one-unit refund, the line's 29.00
                // is not exceeded.
                Assert.Equal(19.33m, f.RefundTotal);

                long retId = sales.SaveReturn(saleId, f.SelectedLines, PaymentType.Cash, f.RefundTotal, null);
                // The return row's total is the negative of the refund.
                Assert.Equal(-f.RefundTotal, sales.GetById(retId).Total);
            }
            // İki iade toplamı satırın ödenen tutarını aşmaz; artık iade edilecek bir şey kalmaz.
            Assert.Equal(3m, sales.ReturnedQtyByItem(saleId).Values.Single());
            using (var done = new IadeForm(sales.GetById(saleId), sales.ReturnedQtyByItem(saleId)))
                Assert.Equal(0m, done.SetReturnQty(0, 1m));
        }

        [Theory]
        [InlineData("Ödeme Tipini", DuzeltSecim.Odeme, DialogResult.OK)]
        [InlineData("Satış İçeriğini", DuzeltSecim.Icerik, DialogResult.OK)]
        [InlineData("Vazgeç", DuzeltSecim.Vazgec, DialogResult.Cancel)]
        public void DuzeltSecimForm_ButtonsMapToChoice(string text, DuzeltSecim expected, DialogResult result)
        {
            using (var f = new DuzeltSecimForm())
            {
                // Choice defaults to Vazgec before any button is pressed.
                Assert.Equal(DuzeltSecim.Vazgec, f.Choice);
                f.Show();
                Application.DoEvents();
                // The buttons sit in the Fill-docked root panel, not directly on the form.
                var root = f.Controls.Cast<Control>().First(c => c.Dock == DockStyle.Fill);
                root.Controls.OfType<Button>().Single(b => b.Text.StartsWith(text)).PerformClick();
                Assert.Equal(expected, f.Choice);
                Assert.Equal(result, f.DialogResult);
            }
        }

        [Fact]
        public void ProductForm_RefusesBarcodeOrStokNoOfAnotherProduct()
        {
            int before = _products.All(false).Count;
            using (var f = new ProductForm(true))
            {
                // The padded barcode still collides with the seed, so codes are compared after
                // trimming. A non-null result is the error.
                f.LoadCard(new Product { Name = "Kopya", Barcode = " 8690000000017 ", Price = 5m });
                Assert.NotNull(f.TrySave());
                f.LoadCard(new Product { Name = "", Price = 5m });
                Assert.NotNull(f.TrySave());                              // ad zorunlu
            }
            var other = _products.All().First(p => p.Name == "Su 0.5L");
            other.StokNo = "STK-7";
            _products.Update(other);
            using (var f = new ProductForm(false))
            {
                // Stock numbers are compared regardless of case.
                f.LoadCard(new Product { Name = "Başka", StokNo = "stk-7" });
                Assert.NotNull(f.TrySave());
            }
            // Refused saves must not insert any row.
            Assert.Equal(before, _products.All(false).Count);
        }

        [Fact]
        public void ProductForm_ValidSave_InsertsPricesPinImage_ThenUpdates()
        {
            byte[] img;
            using (var big = new Bitmap(800, 400)) img = ProductForm.ShrinkImage(big);
            using (var ms = new MemoryStream(img)) using (var back = Image.FromStream(ms))
                Assert.Equal(new Size(240, 120), back.Size);

            var card = new Product { Name = "Test Peynir", Barcode = "1234567890128", StokNo = "P-1", Category = "Yeni Kategori", UnitType = UnitType.Weight, TaxRate = 10, CostPrice = 80m, IsPinned = true, Image = img };
            for (int i = 1; i <= 10; i++) card.SetPrice(i, 100m + i);
            long id;
            using (var f = new ProductForm(true))
            {
                f.LoadCard(card);
                // Null means success, and SavedId then holds the new row's id.
                Assert.Null(f.TrySave());
                id = f.SavedId;
            }
            var p = _products.Get(id);
            Assert.Equal("Test Peynir", p.Name);
            Assert.Equal(UnitType.Weight, p.UnitType);
            for (int i = 1; i <= 10; i++) Assert.Equal(100m + i, p.GetPrice(i));
            Assert.True(p.IsPinned);
            Assert.Equal(img, _products.GetImage(id));
            // An unknown category name is created on save.
            Assert.Contains(new CategoryRepository().All(), c => c.Name == "Yeni Kategori");

            using (var f = new ProductForm(false))
            {
                f.LoadCard(p);                                            // mevcut ürün: güncelle, yeni satır yok
                Assert.Null(f.TrySave());
                Assert.Equal(id, f.SavedId);
            }
            // Saving a loaded product updates it in place and never creates a second row.
            Assert.Single(_products.All(false), x => x.Name == "Test Peynir");
        }
    }
}
