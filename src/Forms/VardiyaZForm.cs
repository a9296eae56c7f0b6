/*
 * A dialog for closing a shift with a cash count. On construction it loads the shift's sales
 * summary and the net cash movements since the shift opened. From these it fixes the expected cash
 * once, as opening cash plus cash sales plus that net. The user enters the counted amount on the
 * on-screen keypad or the keyboard into a text buffer, and each change re-parses the buffer and
 * shows the difference. Confirming passes counted, expected and difference to
 * ShiftRepository.Close and sets ShiftClosed and DialogResult OK; cancelling leaves the shift
 * untouched.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Models;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// Vardiya kapatma (Z) + kasa sayımı: beklenen nakit (açılış kasası + nakit satış
    /// + kasa hareketi net) ile sayılan nakit karşılaştırılır, fark kaydedilir.
    /// </summary>
    public class VardiyaZForm : Form
    {
        private readonly Shift _shift;
        /// <summary>
        /// Computed once in the constructor and not refreshed while the dialog stays open.
        /// </summary>
        private readonly decimal _expectedCash;
        private Label _lblCounted;
        private Label _lblDiff;
        /// <summary>
        /// Becomes true only after ShiftRepository.Close returns without throwing.
        /// </summary>
        public bool ShiftClosed { get; private set; }

        private readonly ReportRepository _rep = new ReportRepository();
        private readonly CashRepository _cash = new CashRepository();
        private readonly ShiftRepository _shifts = new ShiftRepository();
        /// <summary>
        /// Raw entry buffer of digits with at most one comma and at most 12 characters; both the
        /// display and the final close parse it.
        /// </summary>
        private string _text = "";

        public VardiyaZForm(Shift shift)
        {
            _shift = shift ?? throw new ArgumentNullException(nameof(shift));
            Text = "Vardiya Kapat (Z)";
            // Ekrana sigacak boyut.
            {
                var wa = Screen.PrimaryScreen.WorkingArea;
                // The requested 560x720 size shrinks to the screen's working area minus 8 pixels
                // when the screen is smaller.
                int w = Math.Min(560, wa.Width - 8);
                int h = Math.Min(720, wa.Height - 8);
                ClientSize = new Size(w, h);
            }
            Theme.MakeBorderlessDialog(this);
            MaximizeBox = false; MinimizeBox = false; ShowIcon = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.LightBg;
            ForeColor = Theme.LightText;
            Font = new Font("Segoe UI", 11f);
            // KeyPreview lets OnKeyDown receive digit keys even while a keypad button has focus.
            KeyPreview = true;

            var z = _rep.SummaryForShift(_shift.Id);
            // The range ends at the moment the dialog opens, so movements added afterwards are not
            // included.
            var cashMovNet = _cash.NetForRange(_shift.OpenedAt, DateTime.Now);
            // Example: opening cash 500, cash sales 1200 and movement net -150 give an expected
            // 1550.
            _expectedCash = _shift.OpenCash + z.Cash + cashMovNet;
            BuildUi(z, cashMovNet);
        }

        private void BuildUi(RevenueSummary z, decimal cashMovNet)
        {
            var lblZ = new Label
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.DarkBg, ForeColor = Theme.TextPrimary,
                Font = new Font("Consolas", 12f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(18, 10, 18, 8)
            };
            // The on-account line appears only when that amount is positive.
            string veresiyeSatir = z.Account > 0
                ? "\n  Veresiye        : " + Helpers.Money(z.Account)
                : "";
            lblZ.Text =
                "VARDİYA #" + _shift.Id + "   Açılış: " + _shift.OpenedAt.ToString("dd.MM.yyyy HH:mm") + "\n" +
                "  Satış adedi     : " + z.SaleCount + "\n" +
                "  Nakit / Kart    : " + Helpers.Money(z.Cash) + "  /  " + Helpers.Money(z.Card) + veresiyeSatir + "\n" +
                "  Ciro (KDV dâhil): " + Helpers.Money(z.Total);

            var lblExpected = new Label
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White, ForeColor = Theme.LightText,
                Font = new Font("Consolas", 12f),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(18, 8, 18, 8)
            };
            lblExpected.Text =
                "  Açılış kasası   : " + Helpers.Money(_shift.OpenCash) + "\n" +
                "  + Nakit satış   : " + Helpers.Money(z.Cash) + "  (iade dâhil)\n" +
                "  + Kasa hareketi : " + Helpers.Money(cashMovNet) + "  (giriş - çıkış)\n" +
                "  ---------------\n" +
                "  BEKLENEN NAKİT  : " + Helpers.Money(_expectedCash);

            var lblPrompt = new Label
            {
                Dock = DockStyle.Fill, Text = "Sayılan Nakit",
                Font = new Font("Segoe UI", 11f), ForeColor = Color.FromArgb(90, 96, 108),
                TextAlign = ContentAlignment.MiddleCenter
            };
            _lblCounted = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 24f, FontStyle.Bold),
                ForeColor = Theme.LightText, BackColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter
            };
            _lblDiff = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 15f, FontStyle.Bold),
                ForeColor = Theme.TextSecondary,
                TextAlign = ContentAlignment.MiddleCenter
            };

            // A 3x4 grid of equal cells: digits 1-9 in the top three rows, then comma, 0 and
            // delete.
            var pad = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, Padding = new Padding(20, 6, 20, 0) };
            for (int i = 0; i < 3; i++) pad.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            for (int i = 0; i < 4; i++) pad.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));

            Func<string, Color, Color, Button> kb = (t, back, fore) =>
            {
                var b = new Button
                {
                    Text = t, Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                    Margin = new Padding(4)
                };
                Theme.StyleFlatButton(b, back, fore, Theme.GridLine, 1);
                Theme.MakeRounded(b, 8);
                return b;
            };
            for (int i = 1; i <= 9; i++)
            {
                string d = i.ToString();
                var b = kb(d, Color.White, Theme.LightText);
                b.Click += (s, e) => AddChar(d);
                // Maps digit i to column (i-1)%3 and row (i-1)/3; for example 5 goes to column 1,
                // row 1 and 9 to column 2, row 2.
                pad.Controls.Add(b, (i - 1) % 3, (i - 1) / 3);
            }
            var bDot = kb(",", Color.White, Theme.LightText);
            bDot.Click += (s, e) => AddChar(",");
            pad.Controls.Add(bDot, 0, 3);
            var b0 = kb("0", Color.White, Theme.LightText);
            b0.Click += (s, e) => AddChar("0");
            pad.Controls.Add(b0, 1, 3);
            var bDel = kb("Sil", Color.FromArgb(176, 100, 30), Color.White);
            bDel.Click += (s, e) => Backspace();
            pad.Controls.Add(bDel, 2, 3);

            var footer = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 8, 20, 6) };
            var btnClose = new Button
            {
                Text = "Vardiyayı Kapat", Dock = DockStyle.Right, Width = 210, Height = 48, Font = Theme.FontButton
            };
            Theme.StyleFlatButton(btnClose, Theme.Accent, Color.White, Theme.Accent, 0);
            Theme.MakeRounded(btnClose, 10);
            btnClose.Click += (s, e) => DoClose();
            var btnCancel = new Button
            {
                Text = "Vazgeç", Dock = DockStyle.Left, Width = 150, Height = 48, Font = Theme.FontButtonSmall
            };
            Theme.StyleFlatButton(btnCancel, Theme.DarkPanel, Theme.TextPrimary, Theme.DarkLine, 1);
            Theme.MakeRounded(btnCancel, 10);
            // Cancel closes the dialog without writing anything, so ShiftClosed stays false.
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            footer.Controls.Add(btnClose);
            footer.Controls.Add(btnCancel);

            var title = new Panel { Dock = DockStyle.Fill, BackColor = Theme.DarkBg };
            var titleAccent = new Panel { Dock = DockStyle.Left, Width = 5, BackColor = Theme.Accent };
            title.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "VARDİYA KAPAT — Z / KASA SAYIM",
                ForeColor = Theme.TextPrimary,
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(14, 0, 0, 0),
                BackColor = Theme.DarkBg
            });
            // Added after the Fill label, so docking lays out this left strip first and the label
            // takes the remaining width.
            title.Controls.Add(titleAccent);

            // Every row has a fixed height except the keypad row, which takes whatever height is
            // left.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));   // baslik
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 150f));  // Z
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 118f));  // beklenen (kasa pusulasi)
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));   // Sayılan Nakit etiketi
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));   // sayilan
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));   // fark
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));   // tus
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));   // alt buton
            layout.Controls.Add(title, 0, 0);
            layout.Controls.Add(lblZ, 0, 1);
            layout.Controls.Add(lblExpected, 0, 2);
            layout.Controls.Add(lblPrompt, 0, 3);
            layout.Controls.Add(_lblCounted, 0, 4);
            layout.Controls.Add(_lblDiff, 0, 5);
            layout.Controls.Add(pad, 0, 6);
            layout.Controls.Add(footer, 0, 7);
            Controls.Add(layout);
            // Runs once before the dialog is shown, so the difference line starts out against an
            // empty count.
            RefreshDisplay();
            // Enter triggers the close confirmation, and Escape acts as Vazgeç.
            AcceptButton = btnClose;
            CancelButton = btnCancel;
        }

        private void AddChar(string c)
        {
            // A second comma is ignored, which keeps the buffer to at most one decimal separator.
            if (c == "," && _text.Contains(",")) return;
            // Input stops at 12 characters, and commas count toward that limit.
            if (_text.Length >= 12) return;
            _text += c;
            RefreshDisplay();
        }

        private void Backspace()
        {
            // Backspace on an empty buffer does nothing.
            if (_text.Length > 0) { _text = _text.Substring(0, _text.Length - 1); RefreshDisplay(); }
        }

        private void RefreshDisplay()
        {
            // An empty buffer is shown as "0".
            _lblCounted.Text = _text.Length == 0 ? "0" : _text;
            var counted = Helpers.ParseDecimal(_text);
            // The sign of counted minus expected picks the label and colour. Example: expected
            // 1550 and typed 1500 give -50, shown as short (eksik).
            var diff = counted - _expectedCash;
            if (diff == 0) { _lblDiff.Text = "Fark: " + Helpers.Money(0) + "  (tam)"; _lblDiff.ForeColor = Theme.PayCash; }
            else if (diff < 0) { _lblDiff.Text = "Fark: " + Helpers.Money(diff) + "  (eksik)"; _lblDiff.ForeColor = Theme.Danger; }
            else { _lblDiff.Text = "Fark: +" + Helpers.Money(diff) + "  (fazla)"; _lblDiff.ForeColor = Theme.PayCard; }
        }

        private void DoClose()
        {
            // Re-parses the buffer here instead of reusing the value from the last display
            // refresh.
            var counted = Helpers.ParseDecimal(_text);
            var diff = counted - _expectedCash;
            var confirm = ThemedBox.Show(this,
                "Vardiya kapatılsın mı?\n\n" +
                "Beklenen: " + Helpers.Money(_expectedCash) + "\n" +
                "Sayılan : " + Helpers.Money(counted) + "\n" +
                "Fark    : " + Helpers.Money(diff),
                "Vardiya Kapat", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Any answer other than Yes returns and leaves the dialog open for correction.
            if (confirm != DialogResult.Yes) return;
            try
            {
                // Kimin kapattigi: o an oturumdaki kullanici (oturum yoksa
                // vardiyanin kullanicisi).
                long closerId = Session.CurrentUser?.Id ?? _shift.UserId;
                // If this throws, the catch below shows the message, and ShiftClosed and
                // DialogResult stay unchanged, so the dialog remains open.
                _shifts.Close(_shift.Id, closerId, counted, _expectedCash, diff);
                ShiftClosed = true;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                ThemedBox.Show(this, "Vardiya kapatılamadı:\n" + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // The digit is the key's offset from D0; for example D7 minus D0 gives 7. The NumPad
            // keys below work the same way from NumPad0.
            if (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9) { AddChar(((int)e.KeyCode - (int)Keys.D0).ToString()); return; }
            if (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9) { AddChar(((int)e.KeyCode - (int)Keys.NumPad0).ToString()); return; }
            // Comma, period and the numpad decimal key all insert a comma, so the buffer always
            // uses a comma as its decimal separator.
            if (e.KeyCode == Keys.Oemcomma || e.KeyCode == Keys.OemPeriod || e.KeyCode == Keys.Decimal) { AddChar(","); return; }
            if (e.KeyCode == Keys.Back) Backspace();
        }
    }
}
