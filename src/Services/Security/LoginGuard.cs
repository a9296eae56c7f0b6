using System;
using System.Globalization;
using EsnafKasa.Online;

namespace EsnafKasa.Services.Security
{
    /// <summary>
    /// Hatalı PIN denemelerine karşı bekleme: ilk 3 hatadan sonra her hatada bekleme
    /// iki katına çıkar (30 sn, 60 sn, ... en çok 15 dk). Ayarlarda tutulur; yeniden
    /// başlatmak kilidi kaldırmaz.
    /// </summary>
    public static class LoginGuard
    {
        private const int FreeAttempts = 3;
        private const int BaseSeconds = 30;
        private const int MaxSeconds = 900;

        public static int SecondsToWait()
        {
            DateTime until;
            if (!DateTime.TryParseExact(AppSettings.Get("login_locked_until", ""), Data.Database.DateFormat,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out until)) return 0;
            double left = (until - DateTime.Now).TotalSeconds;
            return left > 0 ? (int)Math.Ceiling(left) : 0;
        }

        public static void RegisterFail()
        {
            int fails;
            int.TryParse(AppSettings.Get("login_fail_count", "0"), out fails);
            fails++;
            AppSettings.Set("login_fail_count", fails.ToString(CultureInfo.InvariantCulture));
            if (fails < FreeAttempts) return;
            int secs = (int)Math.Min(MaxSeconds, BaseSeconds * Math.Pow(2, fails - FreeAttempts));
            AppSettings.Set("login_locked_until",
                DateTime.Now.AddSeconds(secs).ToString(Data.Database.DateFormat, CultureInfo.InvariantCulture));
        }

        public static void Reset()
        {
            AppSettings.Set("login_fail_count", "0");
            AppSettings.Set("login_locked_until", "");
        }
    }
}
