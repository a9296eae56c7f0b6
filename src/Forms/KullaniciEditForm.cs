/*
 * Builds a modal dialog that edits one User for an administrator. The constructor copies the
 * incoming user into controls, lays them out in two columns through AddRow, and wires the role
 * combo to ApplyRolLock. Save checks the name and PIN, builds a new User in Result and closes with
 * OK. Vazgeç closes with Cancel and leaves Result null, so a caller should read Result only after
 * an OK result. The stored PIN is kept in a field because the PIN box always opens empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.Models;

namespace EsnafKasa.Forms
{
    // Kullanıcı ekle / düzenle (admin).
    internal class KullaniciEditForm : Form
    {
        private readonly TextBox _txtAd;
        private readonly TextBox _txtPin;
        private readonly ComboBox _cboRol;
        private readonly CheckBox _chkAktif;
        private readonly CheckBox _chkIade;
        private readonly CheckBox _chkIskonto;
        private readonly CheckBox _chkAyarlar;
        private readonly CheckBox _chkUrun;
        private readonly CheckBox _chkIptal;
        /// <summary>
        /// Copied into Result unchanged, so the edited record keeps the Id it arrived with.
        /// </summary>
        private readonly long _id;
        private readonly bool _isNew;
        /// <summary>
        /// Used by Save when the PIN box is left empty on an edit; a null stored PIN becomes an
        /// empty string here.
        /// </summary>
        private readonly string _oldPin;

        /// <summary>
        /// Stays null until Save passes validation.
        /// </summary>
        public User Result { get; private set; }

        public KullaniciEditForm(User u, bool isNew)
        {
            _id = u.Id;
            _isNew = isNew;
            _oldPin = u.Pin ?? "";

            Text = isNew ? "Kullanıcı Ekle" : "Kullanıcı Düzenle";
            Width = 460; Height = 590;
            EsnafKasa.UI.Theme.MakeBorderlessDialog(this);
            MaximizeBox = false; MinimizeBox = false; ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = EsnafKasa.UI.Theme.LightBg;
            ForeColor = EsnafKasa.UI.Theme.LightText;
            Font = new Font("Segoe UI", 11F);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(24, 76, 24, 16), AutoSize = false };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            _txtAd = new TextBox { Dock = DockStyle.Fill, Text = u.Ad ?? "" };
            // The PIN box never shows the stored PIN. On an edit, leaving it empty means keeping
            // the old PIN.
            _txtPin = new TextBox { Dock = DockStyle.Fill, Text = "", UseSystemPasswordChar = true };
            _cboRol = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboRol.Items.AddRange(new object[] { "Kasiyer", "Yönetici" });
            // Index 1 is "Yönetici", and RolIsAdmin relies on this same item order.
            _cboRol.SelectedIndex = u.IsAdmin ? 1 : 0;
            _chkAktif = new CheckBox { Text = "Aktif", Checked = u.Aktif, Dock = DockStyle.Fill };
            _chkIade = new CheckBox { Text = "İade yapabilir", Checked = u.CanIade, Dock = DockStyle.Fill };
            _chkIskonto = new CheckBox { Text = "İskonto uygulayabilir", Checked = u.CanIskonto, Dock = DockStyle.Fill };
            _chkAyarlar = new CheckBox { Text = "Ayarlara girebilir", Checked = u.CanAyarlar, Dock = DockStyle.Fill };
            _chkUrun = new CheckBox { Text = "Ürün yönetimi yapabilir", Checked = u.CanUrun, Dock = DockStyle.Fill };
            _chkIptal = new CheckBox { Text = "Satış İptal / Düzelt yapabilir", Checked = u.CanIptal, Dock = DockStyle.Fill };

            AddRow(layout, "Ad:", _txtAd);
            AddRow(layout, isNew ? "PIN:" : "Yeni PIN:", _txtPin);
            // The hint row appears only when editing, matching Save, where an empty PIN is
            // rejected only for a new user.
            if (!isNew)
            {
                AddRow(layout, "", new Label
                {
                    Text = "Boş bırakılırsa mevcut PIN korunur.",
                    Dock = DockStyle.Fill, ForeColor = Color.FromArgb(120, 126, 138),
                    Font = new Font("Segoe UI", 9.5F), TextAlign = ContentAlignment.MiddleLeft
                });
            }
            AddRow(layout, "Rol:", _cboRol);
            AddRow(layout, "Durum:", _chkAktif);
            AddRow(layout, "Yetkiler:", _chkIade);
            AddRow(layout, "", _chkIskonto);
            AddRow(layout, "", _chkAyarlar);
            AddRow(layout, "", _chkUrun);
            AddRow(layout, "", _chkIptal);

            // Yönetici seçilince tüm yetkiler otomatik verilir ve kilitlenir.
            _cboRol.SelectedIndexChanged += (s, e) => ApplyRolLock();
            // SelectedIndex was set before the handler was attached, so this call applies the lock
            // for the starting role by hand.
            ApplyRolLock();

            // Alt çubuk: Kaydet (sağda) + Vazgeç (onun solunda) — modern yuvarlak kenar.
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 68, Padding = new Padding(20, 12, 20, 16) };
            var btnSave = new Button { Text = "KAYDET", Dock = DockStyle.Right, Width = 150, Height = 44, Font = EsnafKasa.UI.Theme.FontButton };
            EsnafKasa.UI.Theme.StyleFlatButton(btnSave, EsnafKasa.UI.Theme.Accent, Color.White, EsnafKasa.UI.Theme.Accent, 0);
            EsnafKasa.UI.Theme.MakeRounded(btnSave, 8);
            btnSave.Click += (s, e) => Save();
            var gap = new Panel { Dock = DockStyle.Right, Width = 12 };
            var btnCancel = new Button { Text = "Vazgeç", Dock = DockStyle.Right, Width = 130, Height = 44, Font = EsnafKasa.UI.Theme.FontButton };
            EsnafKasa.UI.Theme.StyleFlatButton(btnCancel, EsnafKasa.UI.Theme.DarkPanel, EsnafKasa.UI.Theme.TextPrimary, EsnafKasa.UI.Theme.DarkLine, 1);
            EsnafKasa.UI.Theme.MakeRounded(btnCancel, 8);
            // Closes with Cancel without touching Result, so it stays null.
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            bottom.Controls.Add(btnSave);
            bottom.Controls.Add(gap);
            bottom.Controls.Add(btnCancel);

            // The Fill layout is added before the bottom panel, so the bottom panel docks first
            // and the layout takes the remaining space.
            Controls.Add(layout);
            Controls.Add(bottom);
            EsnafKasa.UI.Theme.AddTitleStrip(this, isNew ? "KULLANICI EKLE" : "KULLANICI DÜZENLE");
            // Enter runs Save through btnSave, and Esc acts as Vazgeç.
            AcceptButton = btnSave; CancelButton = btnCancel;
        }

        /// <summary>
        /// Each call adds one row of fixed 42 px height, with the bold label in column 0 and the
        /// control in column 1. The first call sees RowCount 0, fills row 0 and leaves RowCount at
        /// 1. An empty label string gives an empty label cell, which is how the extra permission
        /// boxes line up under "Yetkiler:".
        /// </summary>
        private static void AddRow(TableLayoutPanel panel, string label, Control control)
        {
            int r = panel.RowCount;
            panel.RowCount = r + 1;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            var lbl = new Label
            {
                Text = label, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold)
            };
            panel.Controls.Add(lbl, 0, r);
            panel.Controls.Add(control, 1, r);
        }

        /// <summary>
        /// True only for the second combo item. Any change to the item order changes who counts as
        /// admin.
        /// </summary>
        private bool RolIsAdmin { get { return _cboRol.SelectedIndex == 1; } }

        // Rol Yönetici → tüm yetkiler verilir ve kilitlenir.
        // Rol Kasiyer → yetkileri tek tek seçilir.
        private void ApplyRolLock()
        {
            bool admin = RolIsAdmin;
            // For an admin, all five boxes are checked and disabled. Switching back to Kasiyer
            // enables them again but leaves them checked, so the user must untick them.
            var perms = new[] { _chkIade, _chkIskonto, _chkAyarlar, _chkUrun, _chkIptal };
            foreach (var c in perms)
            {
                if (admin) c.Checked = true;
                c.Enabled = !admin;
            }
        }

        private void Save()
        {
            var ad = (_txtAd.Text ?? "").Trim();
            var pin = (_txtPin.Text ?? "").Trim();
            if (ad.Length == 0)
            {
                EsnafKasa.UI.ThemedBox.Show(this, "Ad boş olamaz.", "Kullanıcı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A new user must type a PIN. On an edit, the PIN is checked only if something was
            // typed. For example, "12" is rejected, while "" on an edit skips these checks and
            // keeps _oldPin.
            if (_isNew || pin.Length > 0)
            {
                if (pin.Length < 4)
                {
                    EsnafKasa.UI.ThemedBox.Show(this, "PIN en az 4 haneli olmalı.", "Kullanıcı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Compares the trimmed text with this one exact value only; other short patterns
                // pass once they reach four characters.
                if (pin == "1234")
                {
                    EsnafKasa.UI.ThemedBox.Show(this, "1234 güvenli bir PIN değil. Farklı bir PIN belirleyin.", "Kullanıcı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            bool admin = RolIsAdmin;
            // Each permission is ORed with admin, so an administrator always gets every right
            // whatever the box states are. The role is stored as the string "admin" or "kasiyer".
            Result = new User
            {
                Id = _id,
                Ad = ad,
                Pin = pin.Length > 0 ? pin : _oldPin,
                Rol = admin ? "admin" : "kasiyer",
                Aktif = _chkAktif.Checked,
                CanIade = admin || _chkIade.Checked,
                CanIskonto = admin || _chkIskonto.Checked,
                CanAyarlar = admin || _chkAyarlar.Checked,
                CanUrun = admin || _chkUrun.Checked,
                CanIptal = admin || _chkIptal.Checked
            };
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
