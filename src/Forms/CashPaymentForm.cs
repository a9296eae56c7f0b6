/*
 * Takes the cash handed over for a fixed total, showing the change or the shortfall live as the
 * amount is typed or picked. The received box starts at the total; the quick-amount buttons and
 * the exact-amount button replace its text, and every change runs UpdateChange. Enter or the
 * confirm button runs Confirm, which keeps the dialog open while the amount is below the total.
 * Otherwise it stores Received and Change and closes with OK. Escape or the cancel button closes
 * with Cancel and leaves both at zero.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EsnafKasa.Forms
{
    public class CashPaymentForm : Form
    {
        private readonly decimal _total;
        private TextBox _txtReceived;
        private Label _lblTotal;
        private Label _lblChange;
        private Button _btnOk;
        private Button _btnCancel;

        /// <summary>
        /// Set only by a successful Confirm, so callers should read these after an OK result.
        /// </summary>
        public decimal Received { get; private set; }
        public decimal Change { get; private set; }

        public CashPaymentForm(decimal total)
        {
            _total = total;
            Text = "Nakit Ödeme";
            Width = 520;
            Height = 460;
            UI.Theme.MakeBorderlessDialog(this);
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 11F);
            // Lets the form see Enter and Escape before the focused text box handles them.
            KeyPreview = true;
            BuildUi();
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { Confirm(); }
                else if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            };
        }

        private void BuildUi()
        {
            _lblTotal = new Label
            {
                Text = "Toplam:  " + Helpers.Money(_total),
                Dock = DockStyle.Top,
                Height = 70,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 20F, FontStyle.Bold),
                BackColor = UI.Theme.DarkBg,
                ForeColor = UI.Theme.TextPrimary
            };

            Panel pnlReceived = new Panel { Dock = DockStyle.Top, Height = 80, Padding = new Padding(20, 14, 20, 0) };
            Label lblReceived = new Label
            {
                Text = "Alınan tutar:",
                Dock = DockStyle.Left,
                Width = 140,
                Font = new Font("Segoe UI", 13F),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _txtReceived = new TextBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 22F, FontStyle.Bold),
                TextAlign = HorizontalAlignment.Right,
                Text = _total.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))
            };
            _txtReceived.TextChanged += (s, e) => UpdateChange();
            pnlReceived.Controls.Add(_txtReceived);
            pnlReceived.Controls.Add(lblReceived);

            FlowLayoutPanel pnlQuick = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 56,
                Padding = new Padding(16, 10, 16, 6),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };

            // Each button replaces the received text rather than adding to it; with a total of
            // 137,50, pressing 200 gives a change of 62,50.
            decimal[] quicks = new decimal[] { 50m, 100m, 200m, 500m };
            foreach (decimal amount in quicks)
            {
                Button btn = new Button
                {
                    Text = Helpers.Money(amount),
                    Width = 86,
                    Height = 40,
                    Margin = new Padding(0, 0, 6, 0),
                    BackColor = UI.Theme.LightBg,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 10.5F, FontStyle.Bold)
                };
                btn.FlatAppearance.BorderColor = UI.Theme.GridLine;
                // Each foreach iteration has its own amount variable, so every handler keeps the
                // value of its own button.
                btn.Click += (s, e) =>
                {
                    _txtReceived.Text = amount.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
                    UpdateChange();
                };
                pnlQuick.Controls.Add(btn);
            }

            Button btnExact = new Button
            {
                Text = "Tam Tutar",
                Width = 100,
                Height = 40,
                Margin = new Padding(0, 0, 0, 0),
                BackColor = UI.Theme.SuccessBg,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold)
            };
            btnExact.FlatAppearance.BorderColor = UI.Theme.Lighten(UI.Theme.PayCash, 0.65f);
            btnExact.Click += (s, e) =>
            {
                _txtReceived.Text = _total.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
                UpdateChange();
            };
            pnlQuick.Controls.Add(btnExact);

            _lblChange = new Label
            {
                Text = "Para Üstü:  0,00 ₺",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 36F, FontStyle.Bold),
                ForeColor = UI.Theme.SuccessText,
                BackColor = UI.Theme.SuccessBg
            };

            // Both buttons dock Right, and the one added later (cancel) docks first, so cancel
            // sits at the right edge with confirm to its left.
            Panel pnlButtons = new Panel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(16, 12, 16, 16) };
            _btnOk = new Button
            {
                Text = "ONAYLA  (Enter)",
                Dock = DockStyle.Right,
                Width = 220,
                Height = 44,
                BackColor = UI.Theme.PayCash,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold)
            };
            _btnOk.FlatAppearance.BorderSize = 0;
            _btnOk.Click += (s, e) => Confirm();

            _btnCancel = new Button
            {
                Text = "Vazgeç (Esc)",
                Dock = DockStyle.Right,
                Width = 160,
                Height = 44,
                BackColor = UI.Theme.Danger,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Margin = new Padding(0, 0, 8, 0)
            };
            _btnCancel.FlatAppearance.BorderSize = 0;
            _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            pnlButtons.Controls.Add(_btnOk);
            pnlButtons.Controls.Add(_btnCancel);

            // Docking runs in reverse of the order added: the total label lands on top, then the
            // received panel, then the quick buttons, the button bar takes the bottom, and the
            // change label fills what is left.
            Controls.Add(_lblChange);
            Controls.Add(pnlButtons);
            Controls.Add(pnlQuick);
            Controls.Add(pnlReceived);
            Controls.Add(_lblTotal);

            // Needed because the initial text is set in the initializer before the TextChanged
            // handler is attached.
            UpdateChange();
            // Selecting the pre-filled total on first show means the first keystroke replaces it.
            Shown += (s, e) => { _txtReceived.SelectAll(); _txtReceived.Focus(); };
        }

        /// <summary>
        /// A negative difference shows the missing amount as a positive value in danger colours;
        /// for example, a total of 80 with 50 received shows 30 as missing.
        /// </summary>
        private void UpdateChange()
        {
            decimal received = Helpers.ParseDecimal(_txtReceived.Text);
            decimal diff = received - _total;
            if (diff >= 0)
            {
                _lblChange.Text = "Para Üstü:  " + Helpers.Money(diff);
                _lblChange.ForeColor = UI.Theme.SuccessText;
                _lblChange.BackColor = UI.Theme.SuccessBg;
            }
            else
            {
                _lblChange.Text = "EKSİK:  " + Helpers.Money(-diff);
                _lblChange.ForeColor = UI.Theme.Danger;
                _lblChange.BackColor = UI.Theme.Lighten(UI.Theme.Danger, 0.9f);
            }
        }

        private void Confirm()
        {
            decimal received = Helpers.ParseDecimal(_txtReceived.Text);
            // An amount below the total is refused with the missing difference, and the text is
            // re-selected so the cashier can type over it at once.
            if (received < _total)
            {
                UI.ThemedBox.Show(this,
                    "Alınan tutar toplamdan düşük olamaz.\n\nFark: " + Helpers.Money(_total - received),
                    "Eksik Tutar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtReceived.SelectAll();
                _txtReceived.Focus();
                return;
            }
            Received = received;
            Change = received - _total;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
