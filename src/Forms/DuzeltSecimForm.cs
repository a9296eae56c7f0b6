using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// "Düzelt" seçimi: Ödeme Tipini Düzelt / Satış İçeriğini Düzelt / Vazgeç.
    /// Esc = Vazgeç. Kullanım: <see cref="Ask"/>.
    /// </summary>
    public class DuzeltSecimForm : Form
    {
        public DuzeltSecim Choice { get; private set; } = DuzeltSecim.Vazgec;

        public static DuzeltSecim Ask(IWin32Window owner)
        {
            using (var f = new DuzeltSecimForm())
            {
                if (owner == null) f.StartPosition = FormStartPosition.CenterScreen;
                var res = owner != null ? f.ShowDialog(owner) : f.ShowDialog();
                return res == DialogResult.OK ? f.Choice : DuzeltSecim.Vazgec;
            }
        }

        internal DuzeltSecimForm()
        {
            Text = "Satışı Düzelt";
            Theme.MakeBorderlessDialog(this);
            MaximizeBox = false; MinimizeBox = false; ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(440, 340);
            BackColor = Theme.LightBg; ForeColor = Theme.LightText;
            Font = new Font("Segoe UI", 12F);
            KeyPreview = true;
            Theme.AddTitleStrip(this, "SATIŞI DÜZELT");

            var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 72, 24, 18) };
            var bOdeme = Big("Ödeme Tipini Düzelt", "Nakit ↔ Kart", Theme.EditBlue, IconKind.Kart, DuzeltSecim.Odeme);
            var bIcerik = Big("Satış İçeriğini Düzelt", "Satış iptal edilir, kalemler sepete yüklenir", Theme.FamOp, IconKind.Kalem, DuzeltSecim.Icerik);
            var bVazgec = new Button { Text = "Vazgeç  (Esc)", Dock = DockStyle.Bottom, Height = 48, Font = Theme.FontButton };
            Theme.StyleFlatButton(bVazgec, Theme.DarkPanel, Theme.TextPrimary, Theme.DarkLine, 1);
            Theme.MakeRounded(bVazgec, 10);
            bVazgec.Click += (s, e) => Pick(DuzeltSecim.Vazgec);

            // Dock sırası: en son eklenen en üste.
            root.Controls.Add(bVazgec);
            root.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 12 });
            root.Controls.Add(bIcerik);
            root.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 12 });
            root.Controls.Add(bOdeme);
            Controls.Add(root);
            root.BringToFront();
            CancelButton = bVazgec;
        }

        private Button Big(string text, string hint, Color back, IconKind icon, DuzeltSecim result)
        {
            var b = new Button
            {
                Text = text + "\n" + hint, Dock = DockStyle.Top, Height = 76,
                Font = new Font("Segoe UI", 12.5F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter
            };
            Theme.StyleFlatButton(b, back, Color.White, back, 0);
            Theme.MakeRounded(b, 10);
            Icons.ApplyLeft(b, icon, 22);
            b.Click += (s, e) => Pick(result);
            return b;
        }

        private void Pick(DuzeltSecim c)
        {
            Choice = c;
            DialogResult = c == DuzeltSecim.Vazgec ? DialogResult.Cancel : DialogResult.OK;
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { Pick(DuzeltSecim.Vazgec); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
