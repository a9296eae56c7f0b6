using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EsnafKasa.UI
{
    /// <summary>MessageBox yerine temaya uygun, dokunmatik boyutlu mesaj kutusu.</summary>
    public static class ThemedBox
    {
        public static DialogResult Show(string text, string caption,
            MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
            => Show(null, text, caption, buttons, icon);

        public static DialogResult Show(IWin32Window owner, string text, string caption,
            MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            // Fonts are disposed once the dialog closes; buttons use the shared Theme.FontButton
            // instead.
            using (var f = new Form())
            using (Font fBody = new Font("Segoe UI", 12F), fHead = new Font("Segoe UI", 14F, FontStyle.Bold))
            {
                f.Text = caption ?? "";
                Theme.MakeBorderlessDialog(f);
                f.StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                f.BackColor = Theme.LightBg;
                f.ForeColor = Theme.LightText;
                f.Font = fBody;
                // Lets the form see Escape before the focused button does.
                f.KeyPreview = true;
                // Without an owner the box is kept above other windows so it is not lost behind
                // them.
                f.TopMost = owner == null;

                Color head = icon == MessageBoxIcon.Error ? Theme.Danger
                    : icon == MessageBoxIcon.Warning ? Theme.Darken(Theme.WarnAmber, 0.15f) : Theme.Accent;
                var lblHead = new Label
                {
                    Dock = DockStyle.Top, Height = 52, BackColor = head, ForeColor = Color.White,
                    Text = (caption ?? "").ToUpper(new System.Globalization.CultureInfo("tr-TR")), TextAlign = ContentAlignment.MiddleCenter,
                    Font = fHead
                };
                // Text wraps at 560 pixels. Width is need+60 clamped to 440..620; height is
                // need+52 header+76 buttons+48, at least 220. A 300x40 text gives 440x220.
                Size need = TextRenderer.MeasureText(text ?? "", f.Font, new Size(560, 0), TextFormatFlags.WordBreak);
                var lblMsg = new Label
                {
                    Dock = DockStyle.Fill, Text = text ?? "", Padding = new Padding(24, 12, 24, 8),
                    TextAlign = ContentAlignment.MiddleCenter
                };

                // Right to left, so the first entry in list sits rightmost.
                var bottom = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom, Height = 76, FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(16, 12, 16, 12)
                };
                var list = new List<KeyValuePair<string, DialogResult>>();
                switch (buttons)
                {
                    case MessageBoxButtons.OKCancel:
                        list.Add(Pair("TAMAM", DialogResult.OK)); list.Add(Pair("VAZGEÇ", DialogResult.Cancel)); break;
                    case MessageBoxButtons.YesNo:
                        list.Add(Pair("EVET", DialogResult.Yes)); list.Add(Pair("HAYIR", DialogResult.No)); break;
                    case MessageBoxButtons.RetryCancel:
                        list.Add(Pair("TEKRAR", DialogResult.Retry)); list.Add(Pair("VAZGEÇ", DialogResult.Cancel)); break;
                    default:
                        list.Add(Pair("TAMAM", DialogResult.OK)); break;
                }
                for (int i = 0; i < list.Count; i++)
                {
                    var b = new Button
                    {
                        Text = list[i].Key, Width = 150, Height = 50, Font = Theme.FontButton,
                        DialogResult = list[i].Value, Margin = new Padding(8, 0, 0, 0)
                    };
                    // The first button gets the accent colour and also answers Enter.
                    if (i == 0) Theme.StyleFlatButton(b, Theme.Accent, Color.White, Theme.Accent, 0);
                    else Theme.StyleFlatButton(b, Theme.DarkPanel, Theme.TextPrimary, Theme.DarkLine, 1);
                    Theme.MakeRounded(b, 8);
                    bottom.Controls.Add(b);
                    if (i == 0) f.AcceptButton = b;
                }
                // Escape returns the last button's result: Cancel, No, or OK when there is one
                // button. list is never empty because default adds one.
                var last = list[list.Count - 1].Value;
                f.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { f.DialogResult = last; f.Close(); } };

                f.ClientSize = new Size(System.Math.Max(440, System.Math.Min(620, need.Width + 60)),
                    System.Math.Max(220, need.Height + 52 + 76 + 48));
                // Fill is added first so it is docked last and takes the space left between the
                // header and the button row.
                f.Controls.Add(lblMsg);
                f.Controls.Add(bottom);
                f.Controls.Add(lblHead);
                return owner != null ? f.ShowDialog(owner) : f.ShowDialog();
            }
        }

        private static KeyValuePair<string, DialogResult> Pair(string t, DialogResult r)
            => new KeyValuePair<string, DialogResult>(t, r);
    }
}
