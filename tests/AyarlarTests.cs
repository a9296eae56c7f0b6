using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Forms;
using EsnafKasa.Models;
using EsnafKasa.Online;
using EsnafKasa.Services.Diagnostics;
using Xunit;

namespace EsnafKasa.Tests
{
    /// <summary>
    /// The shared "db" collection keeps xUnit from running these tests in parallel with the others
    /// that point Database and AppSettings elsewhere.
    /// </summary>
    [Collection("db")]
    public class AyarlarTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own database file.
        /// </summary>
        private readonly string _dbPath = Path.Combine(Path.GetTempPath(), "ayarlar-" + Guid.NewGuid().ToString("N") + ".db");
        private readonly UserRepository _users = new UserRepository();

        public AyarlarTests()
        {
            Database.Initialize(_dbPath);
            _users.EnsureDefaultAdmin();
        }

        public void Dispose()
        {
            // Deletes the side files the database may leave next to it; errors are ignored so
            // cleanup never fails a test.
            foreach (var f in new[] { _dbPath, _dbPath + "-wal", _dbPath + "-shm" })
                try { File.Delete(f); } catch { }
        }

        private static User Copy(User u, string rol, bool aktif) =>
            new User { Id = u.Id, Ad = u.Ad, Pin = u.Pin, Rol = rol, Aktif = aktif };

        [Fact]
        public void LastActiveAdminCannotBeDeletedDemotedOrDeactivated()
        {
            var admin = _users.All().Single();
            int count = _users.ActiveAdminCount();
            Assert.Equal(1, count);

            // With one active admin, deleting, demoting to kasiyer or deactivating that admin must
            // each give an error.
            Assert.NotNull(AyarlarForm.UserChangeError(admin, null, true, 0, count));
            Assert.NotNull(AyarlarForm.UserChangeError(admin, Copy(admin, "kasiyer", true), false, 0, count));
            Assert.NotNull(AyarlarForm.UserChangeError(admin, Copy(admin, "admin", false), false, 0, count));
            // Ad değişikliği ve yeni kullanıcı serbest.
            var renamed = Copy(admin, "admin", true); renamed.Ad = "Patron";
            // A rename keeping role and active state, and a brand-new user, must pass.
            Assert.Null(AyarlarForm.UserChangeError(admin, renamed, false, admin.Id, count));
            Assert.Null(AyarlarForm.UserChangeError(null, new User { Ad = "Ayşe" }, false, admin.Id, count));
        }

        [Fact]
        public void SecondAdminAllowsChangeButNotSelfDelete()
        {
            var admin = _users.All().Single();
            long id2 = _users.Insert(new User { Ad = "Ali", Pin = "4821", Rol = "admin", Aktif = true });
            int count = _users.ActiveAdminCount();
            Assert.Equal(2, count);

            // With two active admins the first may be deleted or demoted when the fourth argument
            // is the other admin's id.
            Assert.Null(AyarlarForm.UserChangeError(admin, null, true, id2, count));
            Assert.Null(AyarlarForm.UserChangeError(admin, Copy(admin, "kasiyer", true), false, id2, count));
            // The same delete fails when the fourth argument is the admin's own id.
            Assert.NotNull(AyarlarForm.UserChangeError(admin, null, true, admin.Id, count));

            long kasiyer = _users.Insert(new User { Ad = "Veli", Pin = "5930" });
            var k = _users.All().Single(u => u.Id == kasiyer);
            // A kasiyer with its own id as the fourth argument is refused too, so this rule does
            // not depend on role.
            Assert.NotNull(AyarlarForm.UserChangeError(k, null, true, kasiyer, count));
            Assert.Null(AyarlarForm.UserChangeError(k, null, true, admin.Id, count));
        }

        private static T Find<T>(Form f, string name) where T : Control => (T)f.Controls.Find(name, true).Single();

        [Fact]
        public void SettingsRoundTripThroughForm()
        {
            // Starts from "1" so unchecking proves the saved value changes to "0".
            AppSettings.Set("sound_feedback", "1");
            using (var f = new AyarlarForm(true))
            {
                Find<TextBox>(f, "txtBusinessName").Text = "  Özkan Şarküteri ";
                Find<CheckBox>(f, "chkSound").Checked = false;
                Find<TextBox>(f, "txtLevel2").Text = "Bayi";
                Find<TextBox>(f, "txtApiBase").Text = "https://api.example.com";
                Find<ComboBox>(f, "cmbTouchBaud").Text = "19200";
                Find<TextBox>(f, "txtPin").Text = "4826";
                Find<TextBox>(f, "txtPinRepeat").Text = "4826";
                Assert.Null(f.SaveSettings());
            }
            // The surrounding spaces typed above are trimmed on save.
            Assert.Equal("Özkan Şarküteri", AppSettings.Get("business_name", ""));
            Assert.Equal("0", AppSettings.Get("sound_feedback", "1"));
            Assert.Equal("Bayi", PriceLevelSettings.GetName(2));
            // Level 1 was not edited and keeps Perakende.
            Assert.Equal("Perakende", PriceLevelSettings.GetName(1));
            Assert.Equal("19200", AppSettings.Get("touch_baud", ""));
            // The PIN is stored hashed, so it is checked with Verify rather than by equality.
            Assert.True(Services.Security.PinHasher.Verify("4826", AppSettings.Get("admin_pin", "")));

            using (var f = new AyarlarForm(true))
            {
                Assert.Equal("Özkan Şarküteri", Find<TextBox>(f, "txtBusinessName").Text);
                Assert.False(Find<CheckBox>(f, "chkSound").Checked);
                Assert.Equal("https://api.example.com", Find<TextBox>(f, "txtApiBase").Text);
                Find<ComboBox>(f, "cmbTouchBaud").Text = "hızlı";
                // A non-numeric baud makes SaveSettings return an error, and the earlier 19200
                // stays stored.
                Assert.NotNull(f.SaveSettings());   // geçersiz baud kaydedilmez
            }
            Assert.Equal("19200", AppSettings.Get("touch_baud", ""));
        }

        [Fact]
        public void LayoutAuditMarksControlOutsideItsParent()
        {
            using (var f = new Form { ClientSize = new Size(300, 200) })
            {
                var panel = new Panel { Name = "pnlKutu", Location = new Point(0, 0), Size = new Size(200, 100) };
                // It spans x 170..250 inside a 200-wide panel, so it is the one marked.
                panel.Controls.Add(new Button { Name = "btnDisarida", Location = new Point(170, 10), Size = new Size(80, 30) });
                f.Controls.Add(panel);
                // Spans 10..90 by 150..180 inside the 300x200 form, so it is not marked.
                f.Controls.Add(new Button { Name = "btnIceride", Location = new Point(10, 150), Size = new Size(80, 30) });

                var lines = LayoutAudit.AuditForm(f).Split('\n');
                Assert.StartsWith(LayoutAudit.Marker, lines.Single(l => l.Contains("btnDisarida")));
                Assert.DoesNotContain(LayoutAudit.Marker, lines.Single(l => l.Contains("btnIceride")));
                Assert.DoesNotContain(LayoutAudit.Marker, lines.Single(l => l.Contains("pnlKutu")));
            }
        }
    }
}
