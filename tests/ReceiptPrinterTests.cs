using System;
using System.IO;
using System.Linq;
using System.Threading;
using EsnafKasa.Online;
using EsnafKasa.Services.Printing;
using Xunit;

namespace EsnafKasa.Tests
{
    // Fiş, CUPS'taki "FisYazici" PDF yazıcısına basılır (.ci/run ve README kurar); çıktı kullanıcının ev klasöründe PDF/ altına düşer.
    [Collection("db")]
    public class ReceiptPrinterTests
    {
        public ReceiptPrinterTests() { TestDb.Fresh(); }

        [Fact]
        public void ReceiptPrintsOnTheChosenPrinterAndReportsAMissingOne()
        {
            // A fresh database has no receipt printer set, so the test print returns a message
            // instead of printing, and auto-print stays off.
            Assert.Equal("Fiş yazıcısı seçilmemiş.", ReceiptPrinter.TryPrintTest());
            Assert.False(ReceiptPrinter.AutoPrintEnabled);

            AppSettings.Set("receipt_printer", "YokBoyleYazici");
            Assert.Equal("Yazıcı bulunamadı: YokBoyleYazici", ReceiptPrinter.TryPrintTest());   // satış akışı çökmez

            // cups-pdf, işin sahibinin passwd'deki ev klasörüne yazar (HOME başka yeri gösterse de).
            string home = File.ReadLines("/etc/passwd").Select(l => l.Split(':')).First(f => f[0] == Environment.UserName)[5];
            string outDir = Path.Combine(home, "PDF");
            Directory.CreateDirectory(outDir);
            // Files already in the folder are excluded, so only the PDF from this print counts.
            var before = Directory.GetFiles(outDir).ToList();
            AppSettings.Set("receipt_printer", "FisYazici");
            Assert.True(ReceiptPrinter.AutoPrintEnabled);
            Assert.Null(ReceiptPrinter.TryPrintTest());

            string pdf = null;
            // Printing through CUPS is asynchronous, so the folder is polled up to 60 times at 500
            // ms, allowing about 30 seconds for the PDF.
            for (int i = 0; i < 60 && pdf == null; i++)
            {
                Thread.Sleep(500);
                pdf = Directory.GetFiles(outDir).Except(before).FirstOrDefault();
            }
            Assert.NotNull(pdf);
            // The file can appear before it is fully written, so a short pause lets its length
            // settle before the size check.
            Thread.Sleep(500);
            Assert.True(new FileInfo(pdf).Length > 1000);

            AppSettings.Set("receipt_autoprint", "0");
            Assert.False(ReceiptPrinter.AutoPrintEnabled);
        }
    }
}
