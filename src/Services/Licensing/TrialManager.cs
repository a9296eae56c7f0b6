using System;
using System.Globalization;
using EsnafKasa.Online;

namespace EsnafKasa.Services.Licensing
{
    /// <summary>
    /// 30 günlük deneme süresi. İlk çalıştırmada (veritabanının oluştuğu an) başlar ve ayarlarda (trial_start) tutulur.
    /// Okunamayan ya da bugünden ileri bir başlangıç tarihi denemeyi uzatmaz: süre bitmiş sayılır.
    /// </summary>
    public static class TrialManager
    {
        public const int TrialDays = 30;
        private const string Key = "trial_start";

        public static TrialStatus Check(out int daysLeft)
        {
            daysLeft = DaysLeft();
            return daysLeft > 0 ? TrialStatus.Active : TrialStatus.Expired;
        }

        public static int DaysLeft()
        {
            string saved = AppSettings.Get(Key, "");
            if (saved.Length == 0)
            {
                saved = FirstRun() ?? DateTime.Now.ToString(Data.Database.DateFormat, CultureInfo.InvariantCulture);
                AppSettings.Set(Key, saved);
            }
            DateTime start;
            if (!DateTime.TryParseExact(saved, Data.Database.DateFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out start) || start.Date > DateTime.Now.Date)
                return 0;
            int left = TrialDays - (int)(DateTime.Now.Date - start.Date).TotalDays;
            return left > 0 ? left : 0;
        }

        /// <summary>İlk çalıştırma: varsayılan yöneticinin users tablosuna yazıldığı an (kayıt yoksa null).</summary>
        private static string FirstRun()
        {
            using (var con = Data.Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "SELECT MIN(created_at) FROM users;";
                    object v = cmd.ExecuteScalar();
                    return (v == null || v == DBNull.Value) ? null : Convert.ToString(v);
                }
            }
        }
    }
}
