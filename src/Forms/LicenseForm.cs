/*
 * Shows a fixed-size dialog where the user enters a tax number and a licence code. The constructor
 * builds the controls and then shows the current licence or trial state in a status line.
 * DoActivate gates on LicenseVerifier.TryParseId for the tax number, then passes the code and
 * number to LicenseManager.Activate and reports the status it returns. Only a Valid result closes
 * the dialog with OK, and Kapat closes it with Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.Services.Licensing;

namespace EsnafKasa.Forms
{
    // Lisans etkinleştirme ekranı: vergi numarası ve lisans kodu girilir.
    public class LicenseForm : Form
    {
        /// <summary>
        /// These fields are set in BuildUi rather than at declaration, so BuildUi must run before
        /// any method that uses them.
        /// </summary>
        private TextBox _txtVkn;
        private TextBox _txtCode;
        private Label _lblStatus;

        public LicenseForm()
        {
            Text = "Brarizo POS Lisans";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(640, 470);
            Font = new Font("Segoe UI", 12F);
            BackColor = EsnafKasa.UI.Theme.LightBg;
            ForeColor = EsnafKasa.UI.Theme.LightText;
            // This order matters: ShowCurrent writes to _lblStatus, which exists only after
            // BuildUi.
            BuildUi();
            ShowCurrent();
        }

        private void BuildUi()
        {
            var title = new Label
            {
                Text = "Lisans Etkinleştirme", Dock = DockStyle.Top, Height = 54,
                Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                ForeColor = Color.FromArgb(22, 98, 58), TextAlign = ContentAlignment.MiddleCenter
            };
            var info = new Label
            {
                Text = "Vergi numaranızı ve size verilen lisans kodunu girin. Lisans yıllıktır ve internet gerektirmez. Kod yalnızca bu vergi numarasıyla çalışır.",
                Dock = DockStyle.Top, Height = 56, Padding = new Padding(18, 0, 18, 0),
                ForeColor = Color.FromArgb(70, 70, 70), Font = new Font("Segoe UI", 10.5F),
                TextAlign = ContentAlignment.MiddleCenter
            };
            // Three rows: the tax number in row 0, the code in row 1, and the paste button in row
            // 2.
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 170, ColumnCount = 2, Padding = new Padding(18, 6, 18, 6)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            grid.Controls.Add(new Label { Text = "Vergi No (VKN)", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            _txtVkn = new TextBox
            {
                Dock = DockStyle.Fill, Font = new Font("Segoe UI", 15F),
                Margin = new Padding(0, 6, 0, 10)
            };
            grid.Controls.Add(_txtVkn, 1, 0);

            grid.Controls.Add(new Label { Text = "Lisans Kodu", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
            // Typed code characters are forced to upper case, so the user cannot enter lower-case
            // letters by keyboard.
            _txtCode = new TextBox
            {
                Dock = DockStyle.Fill, Font = new Font("Consolas", 15F, FontStyle.Bold),
                CharacterCasing = CharacterCasing.Upper, Margin = new Padding(0, 6, 0, 6)
            };
            grid.Controls.Add(_txtCode, 1, 1);

            var btnPaste = new Button { Text = "Panodan Yapıştır", Dock = DockStyle.Fill, Height = 40, Margin = new Padding(0, 2, 0, 2) };
            EsnafKasa.UI.Theme.StyleFlatButton(btnPaste, EsnafKasa.UI.Theme.NeutralBtn, Color.White, EsnafKasa.UI.Theme.NeutralBtn, 0);
            EsnafKasa.UI.Theme.MakeRounded(btnPaste, 8);
            btnPaste.Click += (s, e) =>
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard; any exception is swallowed and the box is left as it was. Pasted text
                // is trimmed of surrounding whitespace.
                try { if (Clipboard.ContainsText()) _txtCode.Text = Clipboard.GetText().Trim(); } catch { }
            };
            // The empty label fills column 0 so that the paste button lands in the input column.
            grid.Controls.Add(new Label(), 0, 2);
            grid.Controls.Add(btnPaste, 1, 2);

            _lblStatus = new Label
            {
                Dock = DockStyle.Top, Height = 40, Padding = new Padding(18, 0, 18, 0),
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(18, 10, 18, 14), BackColor = EsnafKasa.UI.Theme.LightBg };
            var btnOk = new Button { Text = "Etkinleştir", Dock = DockStyle.Fill, Height = 46, Font = new Font("Segoe UI", 13F, FontStyle.Bold) };
            EsnafKasa.UI.Theme.StyleFlatButton(btnOk, Color.FromArgb(0, 121, 107), Color.White, Color.FromArgb(0, 121, 107), 0);
            EsnafKasa.UI.Theme.MakeRounded(btnOk, 10);
            btnOk.Click += (s, e) => DoActivate();
            var btnClose = new Button { Text = "Kapat", Dock = DockStyle.Right, Width = 140, Height = 46, Font = new Font("Segoe UI", 12F, FontStyle.Bold) };
            EsnafKasa.UI.Theme.StyleFlatButton(btnClose, EsnafKasa.UI.Theme.CloseGray, Color.White, EsnafKasa.UI.Theme.CloseGray, 0);
            EsnafKasa.UI.Theme.MakeRounded(btnClose, 10);
            btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            bottom.Controls.Add(btnOk);
            bottom.Controls.Add(btnClose);

            // Docked controls are laid out in reverse order of adding. The bottom panel takes the
            // bottom edge first, then the Top-docked controls stack from the top as title, info,
            // grid and status.
            Controls.Add(_lblStatus);
            Controls.Add(grid);
            Controls.Add(info);
            Controls.Add(title);
            Controls.Add(bottom);

            // The tax number gets the numeric touch keyboard, and the code gets the full one.
            TouchKeyboard.Attach(_txtVkn, TouchKeyMode.Numeric);
            TouchKeyboard.Attach(_txtCode, TouchKeyMode.Full);

            // Daha önce kaydedilmiş VKN'yi (yeniden denemede) hazır getir.
            _txtVkn.Text = EsnafKasa.Online.AppSettings.Get("business_vkn", "");
        }

        private void ShowCurrent()
        {
            DateTime until;
            // until is read only in the Valid and Expired branches, where it is shown as the end
            // date in dd.MM.yyyy form.
            var st = LicenseManager.Status(out until);
            switch (st)
            {
                case LicenseStatus.Valid:
                    _lblStatus.ForeColor = Color.FromArgb(22, 98, 58);
                    _lblStatus.Text = "Lisans geçerli — bitiş: " + until.ToString("dd.MM.yyyy");
                    break;
                case LicenseStatus.Expired:
                    _lblStatus.ForeColor = EsnafKasa.UI.Theme.Danger;
                    _lblStatus.Text = "Lisans süresi doldu (" + until.ToString("dd.MM.yyyy") + "). Lütfen yenileyin.";
                    break;
                // Any other status falls back to the trial. A positive DaysLeft shows the
                // remaining days in a brown tone, and zero or less shows the expired-trial message
                // in the danger colour.
                default:
                    int left = TrialManager.DaysLeft();
                    if (left > 0)
                    {
                        _lblStatus.ForeColor = Color.FromArgb(120, 70, 20);
                        _lblStatus.Text = "Deneme sürümü — " + left + " gün kaldı.";
                    }
                    else
                    {
                        _lblStatus.ForeColor = EsnafKasa.UI.Theme.Danger;
                        _lblStatus.Text = "Deneme süresi doldu. Devam için lisans girin.";
                    }
                    break;
            }
        }

        private void DoActivate()
        {
            var vkn = (_txtVkn.Text ?? "").Trim();
            var code = (_txtCode.Text ?? "").Trim();
            DateTime until;
            ulong cur;
            // If the tax number does not parse, a warning is shown and Activate is never called.
            if (!LicenseVerifier.TryParseId(vkn, out cur))
            {
                EsnafKasa.UI.ThemedBox.Show(this, "Geçerli bir vergi numarası girin (10 hane).", "Lisans",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var st = LicenseManager.Activate(code, vkn, out until);
            switch (st)
            {
                case LicenseStatus.Valid:
                    EsnafKasa.UI.ThemedBox.Show(this, "Lisans etkinleştirildi.\nBitiş: " + until.ToString("dd.MM.yyyy"),
                        "Lisans", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Only this branch closes the dialog, and it returns OK to the caller.
                    DialogResult = DialogResult.OK; Close();
                    break;
                case LicenseStatus.Expired:
                    EsnafKasa.UI.ThemedBox.Show(this, "Bu lisansın süresi dolmuş (bitiş: " + until.ToString("dd.MM.yyyy") + "). Yeni bir kod isteyin.",
                        "Lisans", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                // Covers every status other than Valid and Expired; the dialog stays open so the
                // user can correct the code or the number.
                default:
                    EsnafKasa.UI.ThemedBox.Show(this, "Lisans kodu bu vergi numarası için geçerli değil. Kodu ve vergi numarasını kontrol edin.",
                        "Lisans", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
            }
        }
    }
}
