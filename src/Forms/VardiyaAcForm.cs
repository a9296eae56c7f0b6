/*
 * Collects an opening cash amount from an on-screen numpad or the keyboard. Both input paths edit
 * the `_text` string through `AddChar` and `Backspace`, and `RefreshDisplay` mirrors it into the
 * large label. `Start` parses that text, clamps a negative result to zero, stores it in `OpenCash`
 * and closes with OK. "Şimdilik Açma" closes with Cancel and leaves `OpenCash` at zero. The user
 * name is only displayed.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// Vardiya açılış ekranı: kullanıcı adı + açılış kasası (nakit). "Vardiya
    /// Başlat" → OK; OpenCash ile.
    /// </summary>
    public class VardiyaAcForm : Form
    {
        /// <summary>
        /// Zero unless `Start` runs.
        /// </summary>
        public decimal OpenCash { get; private set; }

        private Label _lblDisplay = null!;
        /// <summary>
        /// Raw typed text, holding at most 12 characters and at most one comma. When it is empty
        /// the display shows "0".
        /// </summary>
        private string _text = "";

        public VardiyaAcForm(string userName)
        {
            Text = "Vardiya Aç";
            Theme.MakeBorderlessDialog(this);
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 560);
            BackColor = Theme.LightBg;
            ForeColor = Theme.LightText;
            Font = new Font("Segoe UI", 12F);
            KeyPreview = true;
            Theme.AddTitleStrip(this, "VARDİYA AÇ");

            BuildUi(userName);
        }

        private void BuildUi(string userName)
        {
            var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 64, 24, 20) };

            // A null or empty user name is shown as "Kasiyer".
            var lblUser = new Label
            {
                Dock = DockStyle.Top, Height = 30,
                Text = string.IsNullOrEmpty(userName) ? "Kasiyer" : userName,
                Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                ForeColor = Theme.LightText, TextAlign = ContentAlignment.MiddleCenter
            };
            var lblCaption = new Label
            {
                Dock = DockStyle.Top, Height = 28,
                Text = "Açılış Kasası (nakit)",
                Font = new Font("Segoe UI", 11F),
                ForeColor = Color.FromArgb(90, 96, 108),
                TextAlign = ContentAlignment.MiddleCenter
            };
            _lblDisplay = new Label
            {
                Dock = DockStyle.Top, Height = 62,
                Font = new Font("Segoe UI", 26F, FontStyle.Bold),
                ForeColor = Theme.LightText, BackColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0, 6, 0, 6)
            };

            // Numpad tablosu: 1..9 + , 0 + Sil
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4,
                Padding = new Padding(20, 10, 20, 0)
            };
            // Three equal columns and four equal rows give twelve cells for the keys.
            for (int i = 0; i < 3; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            for (int i = 0; i < 4; i++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));

            // Shared factory so every numpad key gets the same font, margin, border and rounding.
            Func<string, Color, Color, Button> makeKey = (text, back, fore) =>
            {
                var b = new Button
                {
                    Text = text, Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", 17F, FontStyle.Bold),
                    Margin = new Padding(4)
                };
                Theme.StyleFlatButton(b, back, fore, Theme.GridLine, 1);
                Theme.MakeRounded(b, 8);
                return b;
            };

            for (int d = 1; d <= 9; d++)
            {
                // Copies the digit into a per-iteration local before the lambda captures it.
                // Capturing `d` directly would make every key add the value `d` has after the loop
                // ends.
                var key = d.ToString();
                var b = makeKey(key, Color.White, Theme.LightText);
                b.Click += (_, _) => AddChar(key);
                // Places keys in reading order. For example, d = 7 goes to column 0, row 2, so 1–3
                // form the top row and 7–9 the third.
                grid.Controls.Add(b, (d - 1) % 3, (d - 1) / 3);
            }
            // The bottom row holds the comma, 0 and the Sil (backspace) key.
            var bComma = makeKey(",", Color.White, Theme.LightText); bComma.Click += (_, _) => AddChar(",");
            grid.Controls.Add(bComma, 0, 3);
            var b0 = makeKey("0", Color.White, Theme.LightText); b0.Click += (_, _) => AddChar("0");
            grid.Controls.Add(b0, 1, 3);
            var bBack = makeKey("Sil", Color.FromArgb(176, 100, 30), Color.White); bBack.Click += (_, _) => Backspace();
            grid.Controls.Add(bBack, 2, 3);

            // Buton çubuğu
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(20, 8, 20, 4) };
            var btnStart = new Button { Text = "Vardiya Başlat", Dock = DockStyle.Right, Width = 200, Height = 48, Font = Theme.FontButton };
            Theme.StyleFlatButton(btnStart, Theme.PayCash, Color.White, Theme.PayCash, 0);
            Theme.MakeRounded(btnStart, 10);
            btnStart.Click += (_, _) => Start();
            var btnCancel = new Button { Text = "Şimdilik Açma", Dock = DockStyle.Left, Width = 180, Height = 48, Font = Theme.FontButtonSmall };
            Theme.StyleFlatButton(btnCancel, Theme.DarkPanel, Theme.TextPrimary, Theme.DarkLine, 1);
            Theme.MakeRounded(btnCancel, 10);
            btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            footer.Controls.Add(btnStart);
            footer.Controls.Add(btnCancel);

            // Docking runs from the last-added control, so the user label, caption and display
            // stack at the top, the footer takes the bottom, and the keypad fills the middle.
            root.Controls.Add(grid);
            root.Controls.Add(footer);
            root.Controls.Add(_lblDisplay);
            root.Controls.Add(lblCaption);
            root.Controls.Add(lblUser);
            Controls.Add(root);
            root.BringToFront(); // başlık şeridinin altına yerleş
            RefreshDisplay();

            AcceptButton = btnStart;
            // Escape clicks "Şimdilik Açma", which closes with Cancel.
            CancelButton = btnCancel;
        }

        private void AddChar(string c)
        {
            // A second comma is ignored, so "12,5" cannot become "12,5,".
            if (c == "," && _text.Contains(",")) return;
            // The 12-character limit includes the comma.
            if (_text.Length >= 12) return;
            _text += c;
            RefreshDisplay();
        }

        private void Backspace()
        {
            // Backspace on empty text does nothing, and the display keeps showing "0".
            if (_text.Length == 0) return;
            _text = _text.Substring(0, _text.Length - 1);
            RefreshDisplay();
        }

        private void RefreshDisplay()
        {
            _lblDisplay.Text = _text.Length == 0 ? "0" : _text;
        }

        private void Start()
        {
            // Empty text is passed to `ParseDecimal` as it is. Any negative result is clamped to
            // zero below.
            decimal open = Helpers.ParseDecimal(_text);
            if (open < 0) open = 0m;
            OpenCash = open;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Because `KeyPreview` is on, the form sees these keys even when a button has focus.
            // Each key is handled once and the method returns.
            base.OnKeyDown(e);
            // Digit keys map by their offset from `D0`. For example, `Keys.D7` minus `Keys.D0` is
            // 7, so "7" is added. Numpad keys use the same offset from `NumPad0`.
            if (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9) { AddChar(((int)e.KeyCode - (int)Keys.D0).ToString()); return; }
            if (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9) { AddChar(((int)e.KeyCode - (int)Keys.NumPad0).ToString()); return; }
            // Comma, period and the numpad decimal key all insert a comma, so typing "12.5"
            // produces "12,5".
            if (e.KeyCode == Keys.Oemcomma || e.KeyCode == Keys.OemPeriod || e.KeyCode == Keys.Decimal) { AddChar(","); return; }
            if (e.KeyCode == Keys.Back) { Backspace(); return; }
            if (e.KeyCode == Keys.Return) { Start(); return; }
        }
    }
}
