/*
 * Prints a non-fiscal receipt for a sale on the printer named in settings, returning an error
 * message instead of throwing. TryPrint validates its input and creates a PrintDocument. Its
 * PrintPage handler calls Render once per page, and a captured index carries the next unprinted
 * item from one page to the next. Render draws the header only when starting at item 0 and breaks
 * to a new page when items run out of room. The totals footer comes only after every item is
 * drawn. TryPrintTest builds a sample sale and sends it down the same path.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using EsnafKasa.Models;
using EsnafKasa.Online;

namespace EsnafKasa.Services.Printing
{
    /// <summary>
    /// Satış sonrası bilgi fişi (mali değeri yok), seçili fiş yazıcısına basılır.
    /// </summary>
    public static class ReceiptPrinter
    {
        public static string PrinterName
        {
            get
            {
                // An empty value means no printer is selected; it is read fresh on every access.
                return AppSettings.Get("receipt_printer", "");
            }
        }

        /// <summary>Automatic printing is on when a receipt printer is selected and the setting is not turned off.</summary>
        public static bool AutoPrintEnabled
        {
            // The setting defaults to "1", so only an explicit "0" turns auto-print off.
            get { return !string.IsNullOrWhiteSpace(PrinterName) && AppSettings.Get("receipt_autoprint", "1") != "0"; }
        }

        /// <summary>Prints the sale; success=null, otherwise returns the error message.</summary>
        public static string TryPrint(Sale sale, string cashierName)
        {
            // Failures come back as user-facing Turkish messages; null alone means success.
            if (sale == null) return "Satış boş.";
            string printer = PrinterName;
            if (string.IsNullOrWhiteSpace(printer)) return "Fiş yazıcısı seçilmemiş.";
            try
            {
                int itemIndex = 0;
                using (PrintDocument pd = new PrintDocument())
                {
                    // Mono bilinmeyen yazıcı adında atar; adı yine de alır, IsValid aşağıda yakalar.
                    try { pd.PrinterSettings.PrinterName = printer; } catch (NullReferenceException) { }
                    // Returning here still disposes the document through the using block.
                    if (!pd.PrinterSettings.IsValid) return "Yazıcı bulunamadı: " + printer;
                    pd.DocumentName = "Fiş " + sale.SaleNo;
                    // Margins are in hundredths of an inch: 4 left and right, 8 top and bottom.
                    pd.DefaultPageSettings.Margins = new Margins(4, 4, 8, 8);
                    // Render returns the index to resume from, and the closure keeps it between
                    // PrintPage events. The second page therefore starts where the first one
                    // stopped rather than at item 0.
                    pd.PrintPage += (s, e) => { itemIndex = Render(e, sale, cashierName, itemIndex); };
                    pd.Print();
                }
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Receipt test — the Settings "Test printer" button.</summary>
        public static string TryPrintTest()
        {
            // The sample is consistent with itself: 2 × 12.5 plus 1.250 kg × 20 makes 50, Subtotal
            // plus TaxTotal makes 50, and 100 received leaves 50 change. It covers both a piece
            // line and a weight line.
            Sale sale = new Sale
            {
                SaleNo = "TEST-0001",
                CreatedAt = DateTime.Now,
                Subtotal = 45.37m,
                TaxTotal = 4.63m,
                Total = 50m,
                PaymentType = PaymentType.Cash,
                CashReceived = 100m,
                CashChange = 50m,
                Items =
                {
                    new SaleItem { Name = "Deneme Ürünü", UnitType = UnitType.Piece, Quantity = 2, UnitPrice = 12.5m, TaxRate = 10 },
                    new SaleItem { Name = "Tartılı Deneme (kg)", UnitType = UnitType.Weight, Quantity = 1.250m, UnitPrice = 20m, TaxRate = 10 },
                }
            };
            return TryPrint(sale, AppSettings.Get("operator_name", "Kasiyer"));
        }

        /// <summary>Draws one page of the receipt.
        /// Returns the item index to continue from.</summary>
        private static int Render(PrintPageEventArgs e, Sale sale, string cashier, int startItem)
        {
            Graphics g = e.Graphics;
            RectangleF mb = e.MarginBounds;
            // Mono (libgdiplus) yazıcı yüzeyinde metni punto biriminde konumlar; çizgiler de aynı birime alınır.
            if (Type.GetType("Mono.Runtime") != null)
            {
                g.PageUnit = GraphicsUnit.Point;
                // Margin bounds are in hundredths of an inch and a point is 1/72 inch, so
                // multiplying by 0.72 converts them. For example, 300 becomes 216.
                mb = new RectangleF(mb.X * 0.72f, mb.Y * 0.72f, mb.Width * 0.72f, mb.Height * 0.72f);
            }
            float w = mb.Width, x = mb.Left, y = mb.Top;
            // Keeps 8 units clear above the bottom margin.
            float bottom = mb.Bottom - 8;
            using (Font fTitle = new Font("Segoe UI", 11f, FontStyle.Bold))
            using (Font fSmall = new Font("Segoe UI", 8.5f))
            using (Font fBold = new Font("Segoe UI", 8.5f, FontStyle.Bold))
            using (Font fTotal = new Font("Segoe UI", 12f, FontStyle.Bold))
            using (Font fTiny = new Font("Segoe UI", 7.5f))
            using (SolidBrush br = new SolidBrush(Color.Black))
            // NoClip: Mono'nun yazıcı yüzeyi görünür alanı 0 bildirir; kırpma açıkken kutulu metin hiç basılmaz.
            using (StringFormat left = new StringFormat(StringFormatFlags.NoClip))
            using (StringFormat cen = new StringFormat(StringFormatFlags.NoClip) { Alignment = StringAlignment.Center })
            using (StringFormat far = new StringFormat(StringFormatFlags.NoClip) { Alignment = StringAlignment.Far })
            using (StringFormat trim = new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.NoClip) { Trimming = StringTrimming.EllipsisCharacter })
            {
                // Draws a dashed line across the full width at the given height; a new pen is
                // created and disposed on each call.
                Action<float> rule = yy =>
                {
                    using (Pen pen = new Pen(Color.Black, 0.6f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                        g.DrawLine(pen, x, yy, x + w, yy);
                };

                // Only the first page carries the business name, the date, the receipt number and
                // the cashier.
                if (startItem == 0)
                {
                    string bizName = AppSettings.Get("business_name", "").Trim();
                    if (bizName.Length == 0) bizName = "ESNAF KASA"; // fallback if unset
                    g.DrawString(bizName, fTitle, br, new RectangleF(x, y, w, 22), cen);
                    y += 24;
                    g.DrawString(sale.CreatedAt.ToString("dd.MM.yyyy HH:mm") + "   Fiş: " + (sale.SaleNo ?? "-"),
                        fSmall, br, new RectangleF(x, y, w, 14), cen); y += 14;
                    if (!string.IsNullOrWhiteSpace(cashier))
                    { g.DrawString("Kasiyer: " + cashier, fSmall, br, new RectangleF(x, y, w, 14), cen); y += 14; }
                    y += 2; rule(y); y += 6;
                }

                for (int i = startItem; i < sale.Items.Count; i++)
                {
                    // Breaks the page when less than 60 units remain and returns i, so this item
                    // starts the next page. The footer is skipped on this page. Each item uses 28
                    // units (13 + 15).
                    if (y > bottom - 60) { e.HasMorePages = true; return i; }
                    SaleItem it = sale.Items[i];
                    // NoWrap with ellipsis trimming keeps a long name on a single line.
                    g.DrawString(it.Name ?? "", fBold, br, new RectangleF(x, y, w, 13), trim);
                    y += 13;
                    // Weight lines show three decimals, for example "1.250 kg x 20". Piece lines
                    // use Helpers.Qty with "ad". A line discount is appended in parentheses only
                    // when it is greater than zero.
                    string line = (it.UnitType == UnitType.Weight
                        ? it.Quantity.ToString("0.000") + " kg"
                        : Helpers.Qty(it.Quantity) + " ad") + " x " + Helpers.Money(it.UnitPrice)
                        + (it.LineDiscount > 0 ? "  (-" + Helpers.Money(it.LineDiscount) + ")" : "");
                    g.DrawString(line, fSmall, br, new RectangleF(x + 6, y, w - 6, 13), left);
                    // Drawn right-aligned across the full width, so it shares the row with the
                    // left-aligned text.
                    g.DrawString(Helpers.Money(it.LineTotal), fSmall, br, new RectangleF(x, y, w, 13), far);
                    y += 15;
                }

                y += 2; rule(y); y += 6;
                // The subtotal is rebuilt as Total + Discount: a total of 90 with a discount of 10
                // prints 100, then -10.
                if (sale.Discount > 0)
                {
                    g.DrawString("Ara Toplam", fSmall, br, new RectangleF(x, y, w * 0.6f, 13), left);
                    g.DrawString(Helpers.Money(sale.Total + sale.Discount), fSmall, br, new RectangleF(x, y, w, 13), far); y += 14;
                    g.DrawString("İskonto", fSmall, br, new RectangleF(x, y, w * 0.6f, 13), left);
                    g.DrawString("-" + Helpers.Money(sale.Discount), fSmall, br, new RectangleF(x, y, w, 13), far); y += 14;
                }
                g.DrawString("KDV (dâhil)", fSmall, br, new RectangleF(x, y, w * 0.6f, 13), left);
                g.DrawString(Helpers.Money(sale.TaxTotal), fSmall, br, new RectangleF(x, y, w, 13), far); y += 16;
                g.DrawString("TOPLAM", fTotal, br, new RectangleF(x, y, w * 0.5f, 20), left);
                g.DrawString(Helpers.Money(sale.Total), fTotal, br, new RectangleF(x, y, w, 20), far); y += 24;

                // Any payment type not listed falls back to the generic label "Ödeme".
                string pay = sale.PaymentType == PaymentType.Cash ? "Nakit"
                    : sale.PaymentType == PaymentType.Card ? "Kart"
                    : sale.PaymentType == PaymentType.Split ? "Parçalı"
                    : sale.PaymentType == PaymentType.Account ? "Veresiye"
                    : "Ödeme";
                g.DrawString("Ödeme: " + pay, fSmall, br, new RectangleF(x, y, w, 13), left); y += 14;
                // Received and change amounts appear only for cash sales where a received amount
                // was entered.
                if (sale.PaymentType == PaymentType.Cash && sale.CashReceived > 0)
                { g.DrawString("Alınan: " + Helpers.Money(sale.CashReceived) + "   Para Üstü: " + Helpers.Money(sale.CashChange), fSmall, br, new RectangleF(x, y, w, 13), left); y += 14; }

                y += 4; rule(y); y += 6;
                g.DrawString("BİLGİ FİŞİDİR — MALİ DEĞERİ YOKTUR", fBold, br, new RectangleF(x, y, w, 14), cen); y += 15;
                g.DrawString("Teşekkür ederiz, yine bekleriz.", fTiny, br, new RectangleF(x, y, w, 12), cen);
            }
            // Returning Items.Count moves the captured index past the last item and ends the job.
            e.HasMorePages = false;
            return sale.Items.Count;
        }
    }
}
