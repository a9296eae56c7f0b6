using System;
using System.Globalization;
using EsnafKasa.Data;
using EsnafKasa.Online;
using EsnafKasa.Services.Licensing;
using EsnafKasa.Services.Security;
using Xunit;

namespace EsnafKasa.Tests
{
    [Collection("db")]
    public class SecurityTests
    {
        public SecurityTests() { TestDb.Fresh(); }

        [Fact]
        public void PinIsHashedWithSaltAndLegacyPlainPinIsUpgraded()
        {
            string h1 = PinHasher.Hash("2580"), h2 = PinHasher.Hash("2580");
            Assert.True(PinHasher.IsHashed(h1));
            // Two hashes of the same PIN differ because each one carries its own salt.
            Assert.NotEqual(h1, h2);
            Assert.True(PinHasher.Verify("2580", h1));
            Assert.False(PinHasher.Verify("2581", h1));
            // A stored PIN that is not a hash is compared as plain text, so legacy rows still log
            // in.
            Assert.True(PinHasher.Verify("2580", "2580"));

            var users = new UserRepository();
            long id = users.Insert(new EsnafKasa.Models.User { Ad = "Ali", Pin = "7777" });
            using (var con = Database.GetConnection())
            {
                con.Open();
                var cmd = con.CreateCommand();
                // Writes a plain PIN straight into the row, bypassing Insert, to recreate a legacy
                // record.
                cmd.CommandText = "UPDATE users SET pin='9999' WHERE id=" + id;
                cmd.ExecuteNonQuery();
            }
            Assert.Null(users.Authenticate(id, "7777"));
            Assert.NotNull(users.Authenticate(id, "9999"));
            // A successful login with a plain PIN rewrites the stored value as a hash.
            Assert.True(PinHasher.IsHashed(users.All().Find(u => u.Id == id).Pin));
        }

        [Fact]
        public void WrongPinsLockWithAGrowingWaitThatSurvivesARestart()
        {
            LoginGuard.Reset();
            LoginGuard.RegisterFail();
            LoginGuard.RegisterFail();
            // The first two failures impose no wait. The third gives about 30 s and the fourth
            // about 60 s. The ranges allow for time passing between the failure and the check.
            Assert.Equal(0, LoginGuard.SecondsToWait());
            LoginGuard.RegisterFail();
            int first = LoginGuard.SecondsToWait();
            Assert.InRange(first, 25, 30);
            LoginGuard.RegisterFail();
            Assert.InRange(LoginGuard.SecondsToWait(), 55, 60);
            Assert.Equal("4", AppSettings.Get("login_fail_count", ""));   // ayarlarda: yeniden başlatma kilidi açmaz
            LoginGuard.Reset();
            Assert.Equal(0, LoginGuard.SecondsToWait());
        }

        [Fact]
        public void TrialCountsDownFromTheFirstRunAndCannotBeExtended()
        {
            int left;
            Assert.Equal(TrialStatus.Active, TrialManager.Check(out left));
            // A fresh database starts a 30-day trial.
            Assert.Equal(30, left);

            AppSettings.Set("trial_start", DateTime.Now.AddDays(-25).ToString(Database.DateFormat, CultureInfo.InvariantCulture));
            Assert.Equal(5, TrialManager.DaysLeft());

            AppSettings.Set("trial_start", DateTime.Now.AddDays(-31).ToString(Database.DateFormat, CultureInfo.InvariantCulture));
            Assert.Equal(TrialStatus.Expired, TrialManager.Check(out left));
            Assert.Equal(0, left);

            // A start date in the future counts as expired, so moving it forward cannot extend the
            // trial. An unparsable value gives 0 days.
            AppSettings.Set("trial_start", DateTime.Now.AddDays(400).ToString(Database.DateFormat, CultureInfo.InvariantCulture));
            Assert.Equal(TrialStatus.Expired, TrialManager.Check(out left));
            AppSettings.Set("trial_start", "bozuk");
            Assert.Equal(0, TrialManager.DaysLeft());

            // trial_start silinince yeni deneme başlamaz: başlangıç, veritabanının ilk çalıştırması (users.created_at).
            string firstRun = DateTime.Now.AddDays(-40).ToString(Database.DateFormat, CultureInfo.InvariantCulture);
            using (var con = Database.GetConnection())
            {
                con.Open();
                var cmd = con.CreateCommand();
                cmd.CommandText = "UPDATE users SET created_at='" + firstRun + "'; DELETE FROM settings WHERE key='trial_start';";
                cmd.ExecuteNonQuery();
            }
            Assert.Equal(TrialStatus.Expired, TrialManager.Check(out left));
            // Check writes the recovered first-run date back into trial_start.
            Assert.Equal(firstRun, AppSettings.Get("trial_start", ""));
        }

        [Fact]
        public void LicenceIsRefusedAndNothingIsSaved()
        {
            ulong id;
            // Five digits are rejected as an ID and ten are accepted.
            Assert.False(LicenseVerifier.TryParseId("12345", out id));
            Assert.True(LicenseVerifier.TryParseId("1234567890", out id));

            DateTime until;
            // A refused activation stores no key, so the status stays NotActivated.
            Assert.Equal(LicenseStatus.Invalid, LicenseManager.Activate("ABCDE-FGHJK-MNPQR", "1234567890", out until));
            Assert.Equal("", AppSettings.Get("license_key", ""));
            Assert.Equal(LicenseStatus.NotActivated, LicenseManager.Status());

            // A key written straight into settings is still checked on every Status call and
            // refused.
            AppSettings.Set("license_key", "ABCDE-FGHJK-MNPQR");
            Assert.Equal(LicenseStatus.Invalid, LicenseManager.Status());
            Assert.False(LicenseManager.IsValid);
            Assert.Null(LicenseManager.DaysRemaining());
        }
    }
}
