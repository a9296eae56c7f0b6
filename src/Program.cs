/*
 * Startup sequence for the point-of-sale app, plus the Session store for the signed-in user and
 * open shift. Main runs a fixed order of steps: update hooks, TLS setup, visual styles, database
 * start, a once-a-day backup and settings migration. It then handles two diagnostic switches,
 * checks the license or trial, and finally authenticates before MainForm runs. When the opening
 * PIN is enabled, MainForm is shown first and DoAuth then LoginAndChooseShift run on top of it.
 * Otherwise login and shift choice happen before any main window exists. Both helpers report
 * success through their bool result and write their outcome into Session.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Forms;
using EsnafKasa.UI;
using EsnafKasa.Models;
using EsnafKasa.Online;
using EsnafKasa.Services.Security;
using Velopack;

namespace EsnafKasa
{
    /// <summary>Mevcut oturum açmış kullanıcı ve açık vardiya.</summary>
    public static class Session
    {
        /// <summary>
        /// Null until a login dialog succeeds; IsAdmin treats null as non-admin.
        /// </summary>
        public static User CurrentUser;
        /// <summary>
        /// Stays null when the user skips opening a shift or when shift lookup throws, so readers
        /// must handle null.
        /// </summary>
        public static Shift CurrentShift;

        /// <summary>Yönetici yetkisi var mı?</summary>
        public static bool IsAdmin =>
            CurrentUser != null && CurrentUser.IsAdmin;
    }

    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // Runs before any UI or database work so Velopack can handle its install and update
            // hooks first.
            VelopackApp.Build().Run();

            // TLS 1.2/1.3 zorunlu.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            // SetCompatibleTextRenderingDefault must be called before the first window is created,
            // which is why these two lines precede every ThemedBox and form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Her mesaj kutusunda Windows 10/11 'koyu başlık çubuğu'nu uygula.
            Application.Idle += (s, e) => Theme.ApplyDarkTitleBars();

            try
            {
                // A failure here ends the app after showing the message, because every later step
                // reads settings or data from the database.
                Database.Initialize(null);
            }
            catch (Exception ex)
            {
                ThemedBox.Show("Veritabani baslatilamadi:\n" + ex.Message,
                    "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Günde bir kez otomatik yedek al.
            try
            {
                string todayKey = DateTime.Now.ToString("yyyy-MM-dd");
                // The stored key is the last date a backup ran, so at most one automatic backup is
                // taken per calendar day.
                if (AppSettings.Get("backup_last_daily", "") != todayKey)
                {
                    using (var cn = Database.GetConnection())
                    {
                        cn.Open();
                        DbBackup.Daily(cn, Database.DbPath);
                    }
                    // Written only after Daily returns, so a failed backup is retried on the next
                    // start; any exception is swallowed so startup continues.
                    AppSettings.Set("backup_last_daily", todayKey);
                }
            }
            catch { /* yedek hatası uygulamayı engellemez */ }

            // Eski API adresini yeni adrese taşı.
            try { AppSettings.MigrateApiBaseIfLegacy(); } catch { }

            // Diagnostic mode runs the layout audit and exits without license checks or login.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--layoutdump") >= 0)
            {
                EsnafKasa.Services.Diagnostics.LayoutAudit.Run();
                return;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--musteri") >= 0)
            {
                // Müşteri ekranını örnek sepetle aç.
                var cf = new CustomerForm();
                // Demo cart of weighed and piece items, so the customer display can be checked
                // without a real sale.
                var sample = new System.Collections.Generic.List<EsnafKasa.Models.SaleItem>
                {
                    new EsnafKasa.Models.SaleItem { Name = "Domates", UnitType = EsnafKasa.Models.UnitType.Weight, Quantity = 1.250m, UnitPrice = 24.90m },
                    new EsnafKasa.Models.SaleItem { Name = "Tavuk But", UnitType = EsnafKasa.Models.UnitType.Weight, Quantity = 0.980m, UnitPrice = 149.00m },
                    new EsnafKasa.Models.SaleItem { Name = "Ekmek", UnitType = EsnafKasa.Models.UnitType.Piece, Quantity = 2m, UnitPrice = 10.00m },
                    new EsnafKasa.Models.SaleItem { Name = "Su 0.5L", UnitType = EsnafKasa.Models.UnitType.Piece, Quantity = 1m, UnitPrice = 7.50m },
                };
                decimal t = 0m; foreach (var x in sample) t += x.LineTotal;
                // The cart is pushed in Shown, after the form's handle and controls exist.
                cf.Shown += (s, e) => cf.UpdateCart(sample, t);
                Application.Run(cf);
                return;
            }

            // Lisans geçerli değilse deneme süresi kontrol edilir; deneme de bittiyse lisans ekranı açılır.
            if (EsnafKasa.Services.Licensing.LicenseManager.Status() != EsnafKasa.Services.Licensing.LicenseStatus.Valid)
            {
                int trialDays;
                var trStatus = EsnafKasa.Services.Licensing.TrialManager.Check(out trialDays);
                if (trStatus == EsnafKasa.Services.Licensing.TrialStatus.Active)
                {
                    // A warning appears only in the final week, e.g. trialDays 5 shows it and 8
                    // does not.
                    if (trialDays <= 7)
                        ThemedBox.Show(
                            "Deneme sürenizin bitmesine " + trialDays + " gün kaldı.\nDevam için lisans kodu girin: AYARLAR > Yönetici > Lisans.",
                            "Deneme Sürümü", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    using (var lic = new LicenseForm())
                    {
                        // Cancelling the license dialog ends the app.
                        if (lic.ShowDialog() != DialogResult.OK) return;
                    }
                    // Status is read again because an OK result alone does not mean a valid code
                    // was stored.
                    if (EsnafKasa.Services.Licensing.LicenseManager.Status()
                        != EsnafKasa.Services.Licensing.LicenseStatus.Valid) return;
                }
            }
            else
            {
                // Lisans geçerli ama süresi doluyorsa yenileme uyarısı.
                int? lrem = EsnafKasa.Services.Licensing.LicenseManager.DaysRemaining();
                DateTime? lexp = EsnafKasa.Services.Licensing.LicenseManager.ExpiryDate();
                // Needs both values, e.g. 15 days left with an expiry date shows the renewal
                // notice and 16 does not.
                if (lrem.HasValue && lexp.HasValue && lrem.Value <= 15)
                    ThemedBox.Show(
                        "Lisansınız " + lrem.Value + " gün sonra (" + lexp.Value.ToString("dd.MM.yyyy") +
                        ") doluyor.\nYenilemek için satıcınızla iletişime geçin.",
                        "Lisans Yenileme", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // Açılış PIN'i etkinse ana ekran gösterildikten sonra önce PIN, sonra kullanıcı girişi istenir.
            if (AppSettings.Get("login_pin_enabled", "") == "1")
            {
                var mainForm = new MainForm();
                bool authRun = false;
                // authRun keeps the sequence to one run even if Shown fires again.
                mainForm.Shown += (s, e) =>
                {
                    if (authRun) return;
                    authRun = true;
                    // BeginInvoke lets the main form finish painting before the modal PIN and
                    // login dialogs open over it, using it as owner.
                    mainForm.BeginInvoke(new Action(() =>
                    {
                        if (!DoAuth(mainForm)) { mainForm.Close(); return; }
                        if (!LoginAndChooseShift(mainForm)) { mainForm.Close(); return; }
                        mainForm.PostLoginRefresh();
                    }));
                };
                Application.Run(mainForm);
                return;
            }
            // Uygulama kullanıcı girişi ile başlar; vardiya seçilince ana ekran açılır.
            if (!LoginAndChooseShift(null)) return;
            // Runs even when no shift was opened, since LoginAndChooseShift returns true in that
            // case.
            Application.Run(new MainForm());
        }

        /// <summary>Açılış PIN kilidi. false = engelle (uygulama kapansın).</summary>
        internal static bool DoAuth(IWin32Window owner)
        {
            // Repeats until the PIN is correct, the dialog is cancelled or the lockout starts;
            // only those exits leave the loop.
            for (;;)
            {
                // Lockout is checked before each prompt, so a wait started by RegisterFail stops
                // further attempts at once.
                int secs = EsnafKasa.Services.Security.LoginGuard.SecondsToWait();
                if (secs > 0)
                {
                    ThemedBox.Show("Çok fazla hatalı deneme. " + secs + " saniye sonra tekrar deneyin.",
                        "Güvenlik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // Falls back to a built-in default when no PIN has been saved.
                string pin = AppSettings.Get("admin_pin", "1234");
                using (var f = new PinForm("Brarizo POS Giriş", "PIN girin"))
                {
                    if ((owner != null ? f.ShowDialog(owner) : f.ShowDialog()) != DialogResult.OK)
                        return false;
                    if (PinHasher.Verify(f.Pin, pin))
                    {
                        EsnafKasa.Services.Security.LoginGuard.Reset();
                        // A stored PIN that is not yet hashed is replaced with the hash of the PIN
                        // just entered; a failure to save is ignored and the login still succeeds.
                        if (!PinHasher.IsHashed(pin))
                        { try { AppSettings.Set("admin_pin", PinHasher.Hash(f.Pin)); } catch { } }
                        return true;
                    }
                    // Each wrong PIN counts toward the lockout and is audit-logged before the
                    // prompt opens again.
                    EsnafKasa.Services.Security.LoginGuard.RegisterFail();
                    EsnafKasa.Data.Audit.Log("giris-hata", "Hatalı açılış PIN denemesi", "-");
                    ThemedBox.Show("PIN hatalı.", "Giriş", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>Kullanıcı girişi ve ardından vardiya seçimi.</summary>
        internal static bool LoginAndChooseShift(IWin32Window owner)
        {
            try
            {
                var users = new UserRepository();
                // Makes sure a user exists to pick in the login list.
                users.EnsureDefaultAdmin();
                // Kullanıcı seçip giriş.
                using (var lf = new LoginForm(users, "KULLANICI GİRİŞİ", "Giriş yapacak kullanıcıyı seçin:"))
                {
                    if ((owner != null ? lf.ShowDialog(owner) : lf.ShowDialog()) != DialogResult.OK) return false;
                }
            }
            catch (Exception ex)
            {
                // If the login screen throws, startup continues without a user, which then skips
                // the shift step.
                ThemedBox.Show("Giriş ekranı açılamadı, oturumsuz devam ediliyor:\n" + ex.Message,
                    "Giriş", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Girişten sonra vardiya: kullanıcının açık vardiyası varsa otomatik devam, yoksa sorar.
            try
            {
                if (Session.CurrentUser != null)
                {
                    var shifts = new ShiftRepository();
                    var open = shifts.GetOpen(Session.CurrentUser.Id);
                    // An open shift already held by this user is resumed without asking.
                    if (open != null) { Session.CurrentShift = open; }
                    else
                    {
                        using (var va = new VardiyaAcForm(Session.CurrentUser.Ad))
                        {
                            if ((owner != null ? va.ShowDialog(owner) : va.ShowDialog()) == DialogResult.OK)
                            {
                                // The opening cash from the dialog starts the new shift, and the
                                // stored row is read back so Session holds the saved record.
                                long sid = shifts.Open(Session.CurrentUser.Id, va.OpenCash);
                                Session.CurrentShift = shifts.GetById(sid);
                            }
                        }
                    }
                }
            }
            catch { Session.CurrentShift = null; }
            // True even when the shift dialog was cancelled; false only comes from a cancelled
            // login dialog.
            return true;
        }
    }
}
