using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Forms;
using EsnafKasa.Models;
using EsnafKasa.Services.Diagnostics;
using Xunit;

namespace EsnafKasa.Tests
{
    [Collection("db")]
    public class DisplayAndAuditTests
    {
        public DisplayAndAuditTests() { TestDb.Fresh(); }

        /// <summary>
        /// Flattens the control tree recursively, each parent before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        [Fact]
        public void CustomerDisplayShowsTheCartTotalAndTheLastItem()
        {
            var cart = new List<SaleItem>
            {
                new SaleItem { Name = "Domates", UnitType = UnitType.Weight, Quantity = 1.250m, UnitPrice = 24.90m },
                new SaleItem { Name = "Ekmek", Quantity = 2m, UnitPrice = 10m }
            };
            using (var cf = new CustomerForm())
            {
                // 1.250 × 24.90 = 31.125 plus 2 × 10 = 20 gives 51.125, which must be shown as
                // 51.12, not 51.13.
                cf.UpdateCart(cart, cart.Sum(i => i.LineTotal));
                var texts = All(cf).OfType<Label>().Select(l => l.Text).ToList();
                Assert.Contains(Helpers.Money(51.12m), texts);
                Assert.Contains("Ekmek", texts);
                // After payment the display switches to a thank-you message.
                cf.ShowThankYou(51.12m);
                Assert.Contains("Teşekkürler, yine bekleriz!", All(cf).OfType<Label>().Select(l => l.Text));
            }
        }

        [Fact]
        public void LayoutDumpWritesItsReportBesideTheDatabase()
        {
            LayoutAudit.Run();
            string report = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Database.DbPath), "layout-audit.txt"));
            Assert.Contains("EsnafKasa.Forms.MainForm", report);
            Assert.Contains("EsnafKasa.Forms.AyarlarForm", report);
            // This text in the report marks a form that failed to build.
            Assert.DoesNotContain("form kurulamadı", report);
        }
    }
}
