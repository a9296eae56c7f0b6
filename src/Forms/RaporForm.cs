/*
 * Builds a reporting window that, for a date range set with two pickers or the quick buttons,
 * fills a strip of summary cards, four grids (daily revenue, top products, per-cashier sales,
 * shifts) and a bottom end-of-day line. The constructor builds the controls and then calls
 * QuickRange(0), which sets both pickers to today and calls LoadReport. LoadReport is the one
 * method that queries the repositories and redraws all of these. Cash in/out entries and a
 * database backup are started from the top bar, and a saved cash entry calls LoadReport again so
 * the end-of-day figures include it. The end-of-day line covers only the "to" date, never the
 * whole range.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Models;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    public class RaporForm : Form
    {
        /// <summary>
        /// Source of the period summary, daily breakdown, top products and per-user sales, and of
        /// the single-day summary for the end-of-day line.
        /// </summary>
        private readonly ReportRepository _rep = new ReportRepository();
        /// <summary>
        /// Written by CashMove and read through NetForDay for the cash figure in the end-of-day
        /// line.
        /// </summary>
        private readonly CashRepository _cash = new CashRepository();
        /// <summary>
        /// Used only for the open-receivables card, whose value does not depend on the chosen
        /// dates.
        /// </summary>
        private readonly ICustomerRepository _customers = new CustomerRepository();
        ShiftRepository _shifts = new ShiftRepository();

        // Vardiya geçmişi de aynı tarih aralığını göstermeli (bkz. LoadReport()).
        private DateTimePicker _dpFrom, _dpTo;
        /// <summary>
        /// Emptied and refilled with new cards on every LoadReport.
        /// </summary>
        private FlowLayoutPanel _cards;
        private DataGridView _gridDaily;
        private DataGridView _gridTop;
        private DataGridView _gridCashier;
        private DataGridView _gridShift;
        /// <summary>
        /// Rewritten on every LoadReport with the figures for the "to" date only.
        /// </summary>
        private Label _lblZ;

        public RaporForm()
        {
            Text = "Raporlar — Ciro / Kar / Stok";
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Ekran küçükse sığdır.
            Width = Math.Min(1040, wa.Width - 8);
            Height = Math.Min(760, wa.Height - 8);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 11F);
            BackColor = Theme.LightBg;
            ForeColor = Theme.LightText;

            // BuildUi has to run first because QuickRange writes to the pickers, and LoadReport
            // fills the cards, grids and label that BuildUi creates.
            BuildUi();
            QuickRange(0);
        }

        /// <summary>
        /// Stacks a toolbar, the card strip and the end-of-day label. The remaining space goes to a
        /// horizontal split whose two halves are vertical splits, each holding two titled grids.
        /// </summary>
        private void BuildUi()
        {
            var top = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 56,
                ColumnCount = 12,
                RowCount = 1,
                Padding = new Padding(8, 0, 8, 0),
                BackColor = Theme.LightBg
            };
            top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // 12 sütunlu layout (indeksler 0-11):
            // 0:tarih1, 1:'-'etiket, 2:tarih2, 3:Getir, 4:Bugün, 5:Bu Hafta, 6:boşluk(büyür), 7:Bu Ay, 8:Kasa-, 9:Kasa+, 10:Yedek Al, 11(boş)
            for (int i = 0; i < 12; i++)
                top.ColumnStyles.Add(new ColumnStyle(i == 6 ? SizeType.Percent : SizeType.AutoSize, i == 6 ? 100 : 0));

            _dpFrom = new DateTimePicker { Anchor = AnchorStyles.Left, Width = 120, Format = DateTimePickerFormat.Short, Font = new Font("Segoe UI", 11F) };
            _dpTo = new DateTimePicker { Anchor = AnchorStyles.Left, Width = 120, Format = DateTimePickerFormat.Short, Font = new Font("Segoe UI", 11F) };
            var rapor = MakeBtn("Getir", Theme.Accent, Color.White, 70);
            rapor.Click += (s, e) => LoadReport();
            var bugun = QuickBtn("Bugun", 0); var hafta = QuickBtn("Bu Hafta", 1);
            var ay = QuickBtn("Bu Ay", 2);
            var kasaOut = MakeBtn("Kasa -", Theme.Danger, Color.White, 84);
            kasaOut.Click += (s, e) => CashMove(CashMovementType.Out);
            var kasaIn = MakeBtn("Kasa +", Theme.PayCash, Color.White, 84);
            kasaIn.Click += (s, e) => CashMove(CashMovementType.In);
            var btnBackup = MakeBtn("Yedek Al", Theme.DarkPanel, Theme.TextPrimary, 100);
            btnBackup.Click += (s, e) => Backup();
            top.Controls.Add(_dpFrom, 0, 0);
            top.Controls.Add(new Label { Text = "-", Anchor = AnchorStyles.Left, AutoSize = true, Margin = new Padding(4, 0, 4, 0), ForeColor = Theme.LightText }, 1, 0);
            top.Controls.Add(_dpTo, 2, 0);
            top.Controls.Add(rapor, 3, 0);
            top.Controls.Add(bugun, 4, 0);
            top.Controls.Add(hafta, 5, 0);
            // Column 6 is skipped here because it serves as the stretching gap.
            top.Controls.Add(ay, 7, 0);
            top.Controls.Add(kasaOut, 8, 0);
            top.Controls.Add(kasaIn, 9, 0);
            top.Controls.Add(btnBackup, 10, 0);

            _cards = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 200,
                Padding = new Padding(8),
                WrapContents = true,
                AutoScroll = true,
                BackColor = Theme.LightBg
            };

            _lblZ = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 76,
                BackColor = Theme.DarkBg,
                ForeColor = Theme.TextPrimary,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(16, 0, 16, 0),
                Font = new Font("Consolas", 12F, FontStyle.Bold)
            };

            _gridDaily = MakeGrid();
            _gridTop = MakeGrid();

            var splitMid = new SplitContainer { Dock = DockStyle.Fill, BackColor = Theme.LightBg };
            var pDaily = new Panel { Dock = DockStyle.Fill, BackColor = Theme.LightBg };
            pDaily.Controls.Add(_gridDaily);
            pDaily.Controls.Add(new Label { Text = "Günlük Ciro", Dock = DockStyle.Top, Height = 28, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Theme.TextSecondary, BackColor = Theme.LightBg });
            // BringToFront moves the grid to the top of the z-order, so it is docked last and its
            // Fill takes only the space left under the title label. The same pattern repeats for
            // the other three grids.
            _gridDaily.BringToFront();
            var pTop = new Panel { Dock = DockStyle.Fill, BackColor = Theme.LightBg };
            pTop.Controls.Add(_gridTop);
            pTop.Controls.Add(new Label { Text = "Çok Satan Ürünler", Dock = DockStyle.Top, Height = 28, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Theme.TextSecondary, BackColor = Theme.LightBg });
            _gridTop.BringToFront();
            splitMid.Panel1.Controls.Add(pDaily);
            splitMid.Panel2.Controls.Add(pTop);

            var splitBottom = new SplitContainer { Dock = DockStyle.Fill, BackColor = Theme.LightBg };
            _gridCashier = MakeGrid();
            _gridShift = MakeGrid();
            var pCashier = new Panel { Dock = DockStyle.Fill, BackColor = Theme.LightBg };
            pCashier.Controls.Add(_gridCashier);
            pCashier.Controls.Add(new Label { Text = "Kasiyer Bazlı Satış", Dock = DockStyle.Top, Height = 28, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Theme.TextSecondary, BackColor = Theme.LightBg });
            _gridCashier.BringToFront();
            var pShift = new Panel { Dock = DockStyle.Fill, BackColor = Theme.LightBg };
            pShift.Controls.Add(_gridShift);
            pShift.Controls.Add(new Label { Text = "Vardiya Geçmişi", Dock = DockStyle.Top, Height = 28, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Theme.TextSecondary, BackColor = Theme.LightBg });
            _gridShift.BringToFront();
            splitBottom.Panel1.Controls.Add(pCashier);
            splitBottom.Panel2.Controls.Add(pShift);

            var outer = new    SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                BackColor = Theme.LightBg
            };
            // Each half keeps at least 120 pixels, which bounds the splitter position computed in
            // Shown.
            outer.Panel1MinSize = 120;
            outer.Panel2MinSize = 120;
            outer.Panel1.Controls.Add(splitMid);
            outer.Panel2.Controls.Add(splitBottom);
            // The split is set in Shown because only then does outer have its final height. A
            // SplitterDistance outside the allowed range throws an exception, so the value is
            // clamped and any exception is swallowed.
            Shown += (s, e) =>
            {
                try
                {
                    var h = outer.Height;
                    if (h <= 0) return;
                    var min1 = outer.Panel1MinSize;
                    var max1 = h - outer.Panel2MinSize - outer.SplitterWidth;
                    // If the window is too short to honour both minimum sizes, the default
                    // splitter position is kept.
                    if (max1 <= min1) return;
                    // For example, with h = 400 and a splitter width of 4, max1 = 400 − 120 − 4 =
                    // 276 and desired = 220, which lies inside 120..276, so the top half gets 55%.
                    var desired = (int)(h * 0.55);
                    if (desired < min1) desired = min1;
                    if (desired > max1) desired = max1;
                    outer.SplitterDistance = desired;
                }
                catch { /* son çare: varsayılan bölme */ }
            };
            // Docking runs from the last-added control to the first, so top is placed first at the
            // top edge, then _cards under it, then _lblZ at the bottom, and outer fills what
            // remains.
            Controls.Add(outer);
            Controls.Add(_lblZ);
            Controls.Add(_cards);
            Controls.Add(top);
        }

        /// <summary>
        /// Returns a flat, rounded, 44-pixel-high button; callers attach their own Click handlers.
        /// </summary>
        private Button MakeBtn(string text, Color back, Color fore, int width)
        {
            var b = new Button
            {
                Text = text,
                Anchor = AnchorStyles.Left,
                Width = width,
                Height = 44,
                Font = Theme.FontButtonSmall,
                Margin = new Padding(4, 0, 0, 0)
            };
            Theme.StyleFlatButton(b, back, fore, back, 0);
            Theme.MakeRounded(b, 8);
            return b;
        }

        /// <summary>
        /// The mode is passed unchanged to QuickRange when the button is clicked.
        /// </summary>
        private Button QuickBtn(string text, int mode) // 0=bugün,1=hafta,2=ay
        {
            Button b = MakeBtn(text, Theme.DarkPanel, Theme.TextPrimary, 92);
            b.Click += (s, e) => QuickRange(mode);
            return b;
        }

        /// <summary>
        /// The grids are read-only with no new-row line, and their columns stretch to share the
        /// full width.
        /// </summary>
        private DataGridView MakeGrid()
        {
            var g = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            Theme.StyleGrid(g);
            return g;
        }

        /// <summary>
        /// Sets the start date by mode and the end date to today, then reloads. Any mode other than
        /// 1 or 2 means today only.
        /// </summary>
        private void QuickRange(int mode)
        {
            var now = DateTime.Now;
            DateTime from;
            switch (mode)
            {
                case 1:
                    int dow = (int)now.DayOfWeek;
                    // DayOfWeek counts Sunday as 0, so (dow + 6) % 7 is the number of days since
                    // Monday. On Sunday it is 6 and on Wednesday (3) it is 2.
                    from = now.AddDays(-((dow + 6) % 7)).Date; // Pazartesi
                    break;
                case 2:
                    from = new DateTime(now.Year, now.Month, 1);
                    break;
                default:
                    from = now.Date;
                    break;
            }
            // No ValueChanged handler is attached to the pickers, so setting them does not reload;
            // LoadReport is called explicitly below.
            _dpFrom.Value = from;
            _dpTo.Value = now.Date;
            LoadReport();
        }

        /// <summary>
        /// Reads both picker dates without their time parts, refreshes the cards and the four grids
        /// for that range, then builds the end-of-day line from the "to" day's summary plus its net
        /// cash movement.
        /// </summary>
        private void LoadReport()
        {
            var from = _dpFrom.Value.Date;
            var to = _dpTo.Value.Date;
            RevenueSummary sm = _rep.Summary(from, to);

            // Disposing a control removes it from its parent, so Controls[0] moves to the next
            // card on each pass until the strip is empty. The label fonts that Card creates are
            // disposed first.
            while (_cards.Controls.Count > 0)
            {
                foreach (Control l in _cards.Controls[0].Controls) l.Font.Dispose();
                _cards.Controls[0].Dispose();
            }
            _cards.Controls.Add(Card("Ciro (KDV dahil)", Helpers.Money(sm.Total), Theme.PayCash));
            _cards.Controls.Add(Card("Brüt Kâr (yaklaşık)", Helpers.Money(sm.Profit), Theme.PayCard));
            _cards.Controls.Add(Card("Satış Adedi", sm.SaleCount.ToString(), Theme.NeutralBtn));
            _cards.Controls.Add(Card("Sepet Ort.", Helpers.Money(sm.AverageBasket), Theme.NeutralBtn));
            _cards.Controls.Add(Card("Toplam KDV", Helpers.Money(sm.Tax), Theme.CloseGray));
            _cards.Controls.Add(Card("Nakit / Kart", Helpers.Money(sm.Cash) + " / " + Helpers.Money(sm.Card), Color.FromArgb(94, 53, 177)));
            _cards.Controls.Add(Card("Veresiye (donem)", Helpers.Money(sm.Account), Theme.Accent));
            // This total comes from the customer repository and ignores the from/to range.
            _cards.Controls.Add(Card("Toplam Alacak (açık hesap)", Helpers.Money(_customers.GetTotalReceivables()), Theme.Danger));

            List<DailyRevenue> daily = _rep.DailyBreakdown(from, to);
            // Setting DataSource to null before assigning the new list makes the grid rebuild its
            // columns from the new anonymous-type rows.
            _gridDaily.DataSource = null;
            _gridDaily.DataSource = daily.ConvertAll(d => new { d.Day, d.Count, Ciro = Helpers.Money(d.Total) });

            // At most 15 products are requested for the range.
            List<ProductSales> top = _rep.TopProducts(from, to, 15);
            _gridTop.DataSource = null;
            _gridTop.DataSource = top.ConvertAll(t => new { t.Name, Adet = Helpers.Qty(t.Quantity), Ciro = Helpers.Money(t.Revenue) });

            List<CashierSales> cashiers = _rep.SalesByUser(from, to);
            _gridCashier.DataSource = null;
            _gridCashier.DataSource = cashiers.ConvertAll(c => new { Kullanici = c.Ad, Adet = c.Adet, Ciro = Helpers.Money(c.Ciro), Iade = Helpers.Money(c.Iade), Net = Helpers.Money(c.Net) });

            List<ShiftRow> shifts = _shifts.ListShifts(from, to);
            _gridShift.DataSource = null;
            // A missing close time, counted cash or difference is shown as a dash. Status is
            // compared case-insensitively with "acik", and any other value is shown as closed.
            _gridShift.DataSource = shifts.ConvertAll(sh => new
            {
                Kullanici = sh.Ad,
                Acilis = sh.OpenedAt.ToString("dd.MM.yyyy HH:mm"),
                Kapanis = sh.ClosedAt.HasValue ? sh.ClosedAt.Value.ToString("dd.MM.yyyy HH:mm") : "—",
                Devir = Helpers.Money(sh.OpenCash),
                Sayim = sh.CountedCash.HasValue ? Helpers.Money(sh.CountedCash.Value) : "—",
                Fark = sh.Diff.HasValue ? Helpers.Money(sh.Diff.Value) : "—",
                Durum = string.Equals(sh.Status, "acik", StringComparison.OrdinalIgnoreCase) ? "Açık" : "Kapalı"
            });

            // The end-of-day figures use a one-day range (to, to), even when the cards and grids
            // cover several days.
            RevenueSummary todaySm = _rep.Summary(to, to);
            decimal cashMove = _cash.NetForDay(to);
            // Only cash sales count toward the drawer. For example, 1,500 in cash sales and a
            // NetForDay of −200 give 1,300, with card and account sales left out.
            decimal expectedCash = todaySm.Cash + cashMove;
            // The account-sales part is added to the line only when that day's account total is
            // above zero.
            string veresiyeZ = todaySm.Account > 0 ? "   Veresiye: " + Helpers.Money(todaySm.Account) : "";
            _lblZ.Text = $"GUN SONU (Z) {to:dd.MM.yyyy}   |   Satis: {todaySm.SaleCount}   Ciro: {Helpers.Money(todaySm.Total)}   " +
                         "Nakit: " + Helpers.Money(todaySm.Cash) + "   Kart: " + Helpers.Money(todaySm.Card) + veresiyeZ + "   " +
                         "Kasa hareketi: " + Helpers.Money(cashMove) + "   ==>  Kasada olmasi gereken nakit: " + Helpers.Money(expectedCash);
        }

        /// <summary>
        /// Builds a 232×84 white rounded card. The value label fills the card and the title label
        /// is docked on top above it. Each label gets its own Font, which LoadReport disposes when
        /// it clears the strip.
        /// </summary>
        private Control Card(string title, string value, Color accent)
        {
            var p = new Panel { Width = 232, Height = 84, Margin = new Padding(6), BackColor = Color.White };
            Theme.MakeRounded(p, 10);
            p.Controls.Add(new Label
            {
                Text = value,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 17F, FontStyle.Bold),
                ForeColor = accent,
                Padding = new Padding(12, 0, 8, 0)
            });
            p.Controls.Add(new Label
            {
                Text = title,
                Dock = DockStyle.Top,
                Height = 26,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.TextSecondary,
                Font = new Font("Segoe UI", 9.5F),
                Padding = new Padding(12, 6, 0, 0)
            });
            return p;
        }

        /// <summary>
        /// Opens a small modal dialog for an amount and a description. On OK with a positive parsed
        /// amount, it records the movement of the given type and reloads the report so the
        /// end-of-day cash includes it. Cancelling, or entering an amount of zero or less, saves
        /// nothing.
        /// </summary>
        private void CashMove(CashMovementType type)
        {
            string prompt = type == CashMovementType.In ? "Kasaya giren tutar:" : "Kasadan cikan tutar:";
            using (var f = new Form
            {
                Text = "Kasa Hareketi",
                Width = 360,
                Height = 200,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false
            })
            {
                var l = new Label { Text = prompt, Dock = DockStyle.Top, Height = 28, Padding = new Padding(12, 10, 0, 0) };
                var tb = new TextBox { Dock = DockStyle.Top, Margin = new Padding(12), Font = new Font("Segoe UI", 14F) };
                var desc = new TextBox { Dock = DockStyle.Top, Font = new Font("Segoe UI", 11F) };
                var dLabel = new Label { Text = "Açıklama:", Dock = DockStyle.Top, Height = 24, Padding = new Padding(12, 4, 0, 0) };
                var ok = new Button { Text = "Kaydet", Dock = DockStyle.Bottom, Height = 40, DialogResult = DialogResult.OK };
                // Pressing Enter anywhere in the dialog triggers Kaydet, which closes it with OK.
                f.AcceptButton = ok;
                // Controls added later are docked first. This gives a top-to-bottom order of
                // prompt, amount box, description label and description box, with the button at
                // the bottom.
                f.Controls.Add(desc);
                f.Controls.Add(dLabel);
                f.Controls.Add(tb);
                f.Controls.Add(l);
                f.Controls.Add(ok);
                if (f.ShowDialog() != DialogResult.OK) return;
                decimal amt = Helpers.ParseDecimal(tb.Text);
                if (amt <= 0) return;
                // The amount is always positive here; the type alone says whether money goes in or
                // out.
                _cash.Add(type, amt, desc.Text);
                LoadReport();
            }
        }

        /// <summary>
        /// Asks for a target folder, then shows the path returned by Database.BackupTo. Any
        /// exception during the backup is reported in a warning box instead of propagating.
        /// </summary>
        private void Backup()
        {
            using (var fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Yedegin kaydedilecegi klasoru secin";
                fbd.ShowNewFolderButton = true;
                if (fbd.ShowDialog() != DialogResult.OK) return;
                try
                {
                    string path = Data.Database.BackupTo(fbd.SelectedPath);
                    ThemedBox.Show("Yedek alindi:\n\n" + path, "Yedek", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    ThemedBox.Show("Yedek alinamadi:\n" + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }
}
