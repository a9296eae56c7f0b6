/*
 * Asks a yes/no question in a modal window with a colored header, a centered message and two large
 * buttons, and turns the answer into a bool. Callers use the static Confirm method, which builds
 * the private form, shows it and disposes it. Enter or the yes button gives Yes, and Esc or the no
 * button gives No.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// Generic reusable confirmation dialog (touch friendly: Enter = yes, Esc = no).
    /// </summary>
    public class ConfirmForm : Form
    {
        public static bool Confirm(IWin32Window owner, string title, string message)
        {
            using (var f = new ConfirmForm(title, message))
            {
                // The dialog gets an owner only when owner is a Form; any other IWin32Window is
                // ignored.
                var res = owner is Form ? f.ShowDialog(owner) : f.ShowDialog();
                // Only Yes counts as confirmation, so Esc, the no button or closing the window all
                // return false.
                return res == DialogResult.Yes;
            }
        }

        private ConfirmForm(string title, string message)
        {
            // A null title falls back to a default for both the window text and the upper-cased
            // header.
            Text = title ?? "Onay";
            Width = 480;
            Height = 300;
            Theme.MakeBorderlessDialog(this);   // bare window, themed header plate inside
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;

            BackColor = Theme.LightBg;
            ForeColor = Theme.LightText;
            Font = new Font("Segoe UI", 12);
            // KeyPreview lets the form's KeyDown see Enter and Esc before the focused control
            // does.
            KeyPreview = true;

            BuildUi(title, message);

            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) { DialogResult = DialogResult.Yes; Close(); }
                else if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.No; Close(); }
            };
        }

        private void BuildUi(string title, string message)
        {
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 64,
                BackColor = Theme.Accent
            };
            var lblHeader = new Label
            {
                Dock = DockStyle.Fill,
                Text = (title ?? "ONAY").ToUpperInvariant(),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 15, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            header.Controls.Add(lblHeader);

            var bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 84,
                Padding = new Padding(20, 12, 20, 20)
            };

            var btnYes = new Button
            {
                Text = "EVET  (Enter)",
                Dock = DockStyle.Right,
                Width = 190,
                Height = 52,
                Font = Theme.FontButton
            };
            Theme.StyleFlatButton(btnYes, Theme.Accent, Color.White, Theme.Accent, 0);
            Theme.MakeRounded(btnYes, 10);
            btnYes.Click += (s, e) => { DialogResult = DialogResult.Yes; Close(); };

            var gap = new Panel { Dock = DockStyle.Right, Width = 14 };

            var btnNo = new Button
            {
                Text = "HAYIR  (Esc)",
                Dock = DockStyle.Right,
                Width = 190,
                Height = 52,
                Font = Theme.FontButton
            };
            Theme.StyleFlatButton(btnNo, Theme.DarkPanel, Theme.TextPrimary, Theme.DarkLine, 1);
            Theme.MakeRounded(btnNo, 10);
            btnNo.Click += (s, e) => { DialogResult = DialogResult.No; Close(); };

            // Later-added controls dock first, so btnNo takes the right edge, the gap sits to its
            // left and btnYes is left of the gap.
            bottom.Controls.Add(btnYes);
            bottom.Controls.Add(gap);
            bottom.Controls.Add(btnNo);

            var content = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(28, 20, 28, 12)
            };
            var lblMsg = new Label
            {
                Dock = DockStyle.Fill,
                Text = message ?? "",
                Font = new Font("Segoe UI", 15),
                ForeColor = Theme.LightText,
                TextAlign = ContentAlignment.MiddleCenter
            };
            content.Controls.Add(lblMsg);

            // The fill-docked message panel is added first so it is laid out last, between the
            // header at the top and the button bar at the bottom.
            Controls.Add(content);
            Controls.Add(bottom);
            Controls.Add(header);

            AcceptButton = btnYes;
            CancelButton = btnNo;
        }
    }
}
