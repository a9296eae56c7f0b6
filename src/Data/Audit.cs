/*
 * Records sensitive actions as rows in the audit_log table and reads back the newest rows for
 * display. Log and Recent each open their own connection from Database.GetConnection and swallow
 * every exception. A failed write is therefore lost silently, and a failed read returns an empty
 * or partial list. Log stamps each row with the local time in Database.DateFormat, but Recent
 * orders by id, not by that timestamp.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using EsnafKasa.Data;

namespace EsnafKasa.Data
{
    /// <summary>
    /// Denetim izi: kim ne zaman hangi hassas islemi yapti (iade, kasa sayimi,
    /// urun duzenleme, ikram/indirim, yedekten geri yukleme...). Hata yutulur —
    /// denetim asla ana akisi bozmaz.
    /// </summary>
    public static class Audit
    {
        public static void Log(string islem, string detay, string user = null)
        {
            try
            {
                // An explicit user wins; otherwise the session user's Ad is used; otherwise "-". A
                // session user whose Ad is null also falls through to "-".
                string u = user ?? Session.CurrentUser?.Ad ?? "-";
                using (var conn = Database.GetConnection())
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"
INSERT INTO audit_log (user_ad, islem, detay, created_at)
VALUES (@u,@i,@d,@c);";
                        cmd.Parameters.AddWithValue("@u", u);
                        // A null action or detail is stored as an empty string, not as SQL NULL.
                        cmd.Parameters.AddWithValue("@i", islem ?? "");
                        cmd.Parameters.AddWithValue("@d", detay ?? "");
                        cmd.Parameters.AddWithValue("@c", DateTime.Now.ToString(Database.DateFormat));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { /* denetim asla akisi bozmamali */ }
        }

        public static List<Row> Recent(int limit = 200)
        {
            var list = new List<Row>();
            try
            {
                using (var conn = Database.GetConnection())
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // Rows come newest-insert first because they are sorted by id descending;
                        // in SQLite a negative limit removes the cap.
                        cmd.CommandText = @"
SELECT user_ad, islem, detay, created_at FROM audit_log
ORDER BY id DESC LIMIT @n;";
                        cmd.Parameters.AddWithValue("@n", limit);
                        using (var r = cmd.ExecuteReader())
                        {
                            // NULL columns become empty strings, so callers never see null fields
                            // in a Row.
                            while (r.Read())
                                list.Add(new Row
                                {
                                    UserAd = r.IsDBNull(0) ? "" : r.GetString(0),
                                    Islem = r.IsDBNull(1) ? "" : r.GetString(1),
                                    Detay = r.IsDBNull(2) ? "" : r.GetString(2),
                                    CreatedAt = r.IsDBNull(3) ? "" : r.GetString(3)
                                });
                        }
                    }
                }
            }
            catch { }
            // If an exception stops the read partway, the rows read before it are still returned.
            return list;
        }

        /// <summary>
        /// Plain holder for one audit row; CreatedAt keeps the stored text as is and is not parsed.
        /// </summary>
        public sealed class Row
        {
            public string UserAd { get; set; }
            public string Islem { get; set; }
            public string Detay { get; set; }
            public string CreatedAt { get; set; }
        }
    }
}
