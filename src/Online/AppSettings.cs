using System;

namespace EsnafKasa.Online
{
    /// <summary>settings tablosu (key/value) üzerinden uygulama ayarları.</summary>
    public static class AppSettings
    {
        /// <summary>Ayarı okur; kayıt yoksa (veya veritabanı okunamazsa) varsayılanı döndürür.</summary>
        public static string Get(string key, string defaultValue)
        {
            try
            {
                using (var con = Data.Database.GetConnection())
                {
                    con.Open();
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "SELECT value FROM settings WHERE key=@k LIMIT 1;";
                        cmd.Parameters.AddWithValue("@k", key);
                        object v = cmd.ExecuteScalar();
                        return (v == null || v == DBNull.Value) ? defaultValue : Convert.ToString(v);
                    }
                }
            }
            catch { return defaultValue; }
        }

        public static void Set(string key, string value)
        {
            using (var con = Data.Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO settings(key,value) VALUES(@k,@v) ON CONFLICT(key) DO UPDATE SET value=@v;";
                    cmd.Parameters.AddWithValue("@k", key);
                    cmd.Parameters.AddWithValue("@v", (object)value ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Kayıtlı api_base bu makine dışındaki bir sunucuya http:// ile gidiyorsa https:// yapılır
        /// (program TLS zorunlu tutar; yerel adresler olduğu gibi kalır).
        /// </summary>
        public static void MigrateApiBaseIfLegacy()
        {
            string cur = Get("api_base", "").Trim();
            if (!cur.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return;
            Uri u;
            if (!Uri.TryCreate(cur, UriKind.Absolute, out u) || u.IsLoopback) return;
            Set("api_base", "https://" + cur.Substring("http://".Length));
        }
    }

    /// <summary>Fiyat seviyelerinin (1..10) görünen adları; AYARLAR'dan değiştirilebilir.</summary>
    public static class PriceLevelSettings
    {
        public const string KeyPrefix = "price_level_name_";

        public static string GetName(int level)
        {
            string def = level == 1 ? "Perakende" : level == 2 ? "Toptan" : level == 3 ? "Nakit" : "Fiyat " + level;
            string v = AppSettings.Get(KeyPrefix + level, "").Trim();
            return v.Length == 0 ? def : v;
        }
    }
}
