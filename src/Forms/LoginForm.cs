using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Models;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// Kullanıcı girişi: aktif kullanıcılar büyük düğmeler olarak listelenir; seçilen
    /// kullanıcının PIN'i sorulur. Başarılı girişte Session.CurrentUser atanır ve OK döner.
    /// </summary>
    public class LoginForm : Form
    {
        private readonly IUserRepository _users;

        public LoginForm(IUserRepository users, string title, string prompt)
        {
            _users = users ?? throw new ArgumentNullException(nameof(users));
            Text = title;
            Theme.MakeBorderlessDialog(this);
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterScreen;
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Keeps the dialog inside the working area on small screens: at most 640x520,
            // otherwise 8 pixels smaller than the area, e.g. 592x472 on a 600x480 area.
            ClientSize = new Size(Math.Min(640, wa.Width - 8), Math.Min(520, wa.Height - 8));
            BackColor = Theme.LightBg;
            ForeColor = Theme.LightText;
            Font = new Font("Segoe UI", 12F);
            KeyPreview = true;
            Theme.AddTitleStrip(this, title);
            BuildUi(prompt);
            // KeyPreview lets Escape close the form even while a user tile has focus.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
        }

        private void BuildUi(string prompt)
        {
            var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 64, 20, 12) };
            var lblPrompt = new Label
            {
                Dock = DockStyle.Top, Height = 34, Text = prompt,
                Font = new Font("Segoe UI", 12F), ForeColor = Theme.TextSecondary, TextAlign = ContentAlignment.MiddleLeft
            };
            var tiles = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0, 6, 0, 6) };

            List<User> list;
            try { list = _users.All(true); }
            catch (Exception ex)
            {
                // On a read failure the list stays empty and the error replaces the prompt,
                // leaving only the exit button.
                list = new List<User>();
                lblPrompt.Text = "Kullanıcılar okunamadı: " + ex.Message;
            }
            foreach (var user in list)
            {
                var b = new Button
                {
                    Text = user.Ad + (user.IsAdmin ? "\n(Yönetici)" : "\n(Kasiyer)"),
                    Width = 180, Height = 96, Margin = new Padding(6), Font = Theme.FontButton
                };
                Theme.StyleFlatButton(b, user.IsAdmin ? Theme.Accent : Theme.PayCard, Color.White, Theme.DarkLine, 0);
                Theme.MakeRounded(b, 10);
                Icons.ApplyLeft(b, IconKind.Kisi, 22);
                // Each iteration gets its own user variable, so every tile opens the PIN dialog
                // for its own user.
                b.Click += (s, e) => AskPin(user);
                tiles.Controls.Add(b);
            }

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(0, 8, 0, 0) };
            var btnCancel = new Button { Text = "Çıkış", Dock = DockStyle.Right, Width = 150, Font = Theme.FontButtonSmall };
            Theme.StyleFlatButton(btnCancel, Theme.DarkPanel, Theme.TextPrimary, Theme.DarkLine, 1);
            Theme.MakeRounded(btnCancel, 10);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            footer.Controls.Add(btnCancel);

            // The fill panel is added first so the footer and prompt claim their edges before it
            // takes the rest.
            root.Controls.Add(tiles);
            root.Controls.Add(footer);
            root.Controls.Add(lblPrompt);
            Controls.Add(root);
        }

        private void AskPin(User user)
        {
            using (var pf = new PinForm(user.Ad, "PIN girin"))
            {
                if (pf.ShowDialog(this) != DialogResult.OK) return;
                if (TryLogin(user, pf.Pin))
                {
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
            }
            // Reached only after a wrong PIN. The form stays open so another attempt can be made.
            // Cancelling the PIN dialog returns earlier without this warning.
            ThemedBox.Show(this, "PIN hatalı.", "Giriş", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>PIN doğruysa oturumu açar; her deneme denetim izine yazılır.</summary>
        internal bool TryLogin(User user, string pin)
        {
            User authenticated = _users.Authenticate(user.Id, pin);
            if (authenticated == null)
            {
                Audit.Log("giris-hata", "Hatalı PIN denemesi: " + user.Ad, user.Ad);
                return false;
            }
            Session.CurrentUser = authenticated;
            Audit.Log("giris", "Kullanıcı girişi: " + authenticated.Ad, authenticated.Ad);
            return true;
        }
    }
}
