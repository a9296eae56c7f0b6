/*
 * Shows a modal confirmation after a sale with the receipt number, payment type and total, plus a
 * highlighted change line when change is above zero. The constructor is private, so ShowDone is
 * the only entry point; it creates the form, shows it modally and disposes it. Enter, Escape or
 * the button close it with OK.
 */
using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    public class SaleDoneForm : Form
    {
        /// <summary>
        /// The owner is used only when it is a Form; any other IWin32Window gets a dialog shown
        /// without an owner.
        /// </summary>
        public static void ShowDone(IWin32Window owner, string payTitle, string saleNo, decimal total, decimal change)
        {
            using (var f = new SaleDoneForm(payTitle, saleNo, total, change))
            {
                if (owner is Form formOwner)
                    f.ShowDialog(formOwner);
                else
                    f.ShowDialog();
            }
        }

        private SaleDoneForm(string payTitle, string saleNo, decimal total, decimal change)
        {
            Text = "Satış Tamamlandı";
            Width = 480;
            // The extra 70 pixels (430 instead of 360) make room for the 56-pixel change line.
            Height = change > 0 ? 430 : 360;
            Theme.MakeBorderlessDialog(this);
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.LightBg;
            ForeColor = Theme.LightText;
            Font = new Font("Segoe UI", 12F);
            // KeyPreview lets the form's KeyDown handler see Enter and Escape even while the
            // button has focus.
            KeyPreview = true;
            BuildUi(payTitle, saleNo, total, change);
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };
        }

        /// <summary>
        /// Builds a colored header, a center panel of labels and a bottom OK button.
        /// </summary>
        private void BuildUi(string payTitle, string saleNo, decimal total, decimal change)
        {
            var header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Theme.PayCash };
            var title = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Satış Tamamlandı",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 22F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            header.Controls.Add(title);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 78, Padding = new Padding(20, 12, 20, 18) };
            var ok = new Button
            {
                Text = "TAMAM  (Enter)",
                Dock = DockStyle.Fill,
                Height = 48,
                BackColor = Theme.Accent,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 14F, FontStyle.Bold)
            };
            ok.FlatAppearance.BorderSize = 0;
            ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            bottom.Controls.Add(ok);

            var center = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 8) };
            var lblNo = new Label { Dock = DockStyle.Top, Height = 34, Text = "Fiş No:  " + saleNo, Font = new Font("Segoe UI", 13F), ForeColor = Theme.TextSecondary, TextAlign = ContentAlignment.MiddleCenter };
            var lblPay = new Label { Dock = DockStyle.Top, Height = 28, Text = "Ödeme:  " + payTitle, Font = new Font("Segoe UI", 12F), ForeColor = Theme.TextSecondary, TextAlign = ContentAlignment.MiddleCenter };
            var lblTot = new Label { Dock = DockStyle.Top, Height = 70, Text = Helpers.Money(total), Font = new Font("Segoe UI", 38F, FontStyle.Bold), ForeColor = Theme.Accent, TextAlign = ContentAlignment.MiddleCenter };

            // A change of zero or less adds no change line, matching the shorter height chosen in
            // the constructor.
            if (change > 0)
            {
                var lblChange = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 56,
                    Text = "Para Üstü:  " + Helpers.Money(change),
                    Font = new Font("Segoe UI", 22F, FontStyle.Bold),
                    ForeColor = Theme.MoneyGreen,
                    BackColor = Theme.SuccessBg,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                center.Controls.Add(lblChange);
            }

            // Top-docked labels added later are docked first, so the order from the top is total,
            // receipt number, payment, then change.
            center.Controls.Add(lblPay);
            center.Controls.Add(lblNo);
            center.Controls.Add(lblTot);
            // center is added first so it is docked last and fills the space between header and
            // bottom.
            Controls.Add(center);
            Controls.Add(bottom);
            Controls.Add(header);
            AcceptButton = ok;
        }
    }
}
