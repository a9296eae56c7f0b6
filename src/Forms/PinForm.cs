using System;
using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>Sayısal PIN girişi (dokunmatik tuş takımı). OK ile <see cref="Pin"/> döner.</summary>
    public class PinForm : Form
    {
        public string Pin { get; private set; } = "";

        private Label _lblDisplay = null!;

        public PinForm(string title, string prompt)
        {
            Text = title;
            Theme.MakeBorderlessDialog(this);
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 540);
            BackColor = Theme.LightBg;
            ForeColor = Theme.LightText;
            Font = new Font("Segoe UI", 12F);
            KeyPreview = true;
            Theme.AddTitleStrip(this, (title ?? "PIN").ToUpper(new System.Globalization.CultureInfo("tr-TR")));
            BuildUi(prompt);
        }

        private void BuildUi(string prompt)
        {
            var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 64, 24, 16) };
            var lblPrompt = new Label
            {
                Dock = DockStyle.Top, Height = 32, Text = prompt ?? "PIN girin",
                Font = new Font("Segoe UI", 12F), ForeColor = Theme.TextSecondary,
                TextAlign = ContentAlignment.MiddleCenter
            };
            _lblDisplay = new Label
            {
                Dock = DockStyle.Top, Height = 60, BackColor = Color.White, ForeColor = Theme.LightText,
                Font = new Font("Segoe UI", 26F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter
            };

            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, Padding = new Padding(10, 10, 10, 0) };
            for (int i = 0; i < 3; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            for (int i = 0; i < 4; i++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            Func<string, Color, Color, Button> makeKey = (text, back, fore) =>
            {
                var b = new Button { Text = text, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 17F, FontStyle.Bold), Margin = new Padding(4) };
                Theme.StyleFlatButton(b, back, fore, Theme.GridLine, 1);
                Theme.MakeRounded(b, 8);
                return b;
            };
            for (int d = 1; d <= 10; d++)
            {
                string key = (d % 10).ToString();
                var b = makeKey(key, Color.White, Theme.LightText);
                b.Click += (_, _) => AddDigit(key);
                grid.Controls.Add(b, d == 10 ? 1 : (d - 1) % 3, d == 10 ? 3 : (d - 1) / 3);
            }
            var bClear = makeKey("C", Theme.NeutralBtn, Color.White); bClear.Click += (_, _) => { Pin = ""; RefreshDisplay(); };
            grid.Controls.Add(bClear, 0, 3);
            var bBack = makeKey("Sil", Color.FromArgb(176, 100, 30), Color.White); bBack.Click += (_, _) => Backspace();
            grid.Controls.Add(bBack, 2, 3);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(10, 10, 10, 0) };
            var btnOk = new Button { Text = "GİRİŞ", Dock = DockStyle.Right, Width = 190, Font = Theme.FontButton };
            Theme.StyleFlatButton(btnOk, Theme.PayCash, Color.White, Theme.PayCash, 0);
            Theme.MakeRounded(btnOk, 10);
            btnOk.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
            var btnCancel = new Button { Text = "Vazgeç", Dock = DockStyle.Left, Width = 150, Font = Theme.FontButtonSmall };
            Theme.StyleFlatButton(btnCancel, Theme.DarkPanel, Theme.TextPrimary, Theme.DarkLine, 1);
            Theme.MakeRounded(btnCancel, 10);
            btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            footer.Controls.Add(btnOk);
            footer.Controls.Add(btnCancel);

            root.Controls.Add(grid);
            root.Controls.Add(footer);
            root.Controls.Add(_lblDisplay);
            root.Controls.Add(lblPrompt);
            Controls.Add(root);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            RefreshDisplay();
        }

        private void AddDigit(string d)
        {
            if (Pin.Length >= 12) return;
            Pin += d;
            RefreshDisplay();
        }

        private void Backspace()
        {
            if (Pin.Length > 0) Pin = Pin.Substring(0, Pin.Length - 1);
            RefreshDisplay();
        }

        private void RefreshDisplay()
        {
            _lblDisplay.Text = Pin.Length == 0 ? "" : new string('●', Pin.Length);
        }

        // Enter, odaktaki tuşa basmasın: her zaman girişi onaylar.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Return) { DialogResult = DialogResult.OK; Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9) AddDigit(((int)e.KeyCode - (int)Keys.D0).ToString());
            else if (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9) AddDigit(((int)e.KeyCode - (int)Keys.NumPad0).ToString());
            else if (e.KeyCode == Keys.Back) Backspace();
        }
    }
}
