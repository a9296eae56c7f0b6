/*
 * Stores cash-drawer movements in cash_movements and sums them as signed net amounts over a time
 * range or a calendar day. Movement type 0 counts as money in, and any other type counts as money
 * out. created_at is written as text in Database.DateFormat, and both queries filter by comparing
 * against that text. Unlike Audit, errors are not caught here and reach the caller.
 */
using System;
using Microsoft.Data.Sqlite;
using EsnafKasa.Data;
using EsnafKasa.Models;

namespace EsnafKasa.Data
{
    /// <summary>Kasa hareketi: rapora sadece kaydedilir, nakit sayimina dahil olur.</summary>
    public class CashRepository
    {
        public void Add(CashMovementType type, decimal amount, string note)
        {
            using (var conn = Database.GetConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO cash_movements (movement_type, amount, note, created_at)
VALUES (@t,@a,@n,@c);";
                    // The enum is stored as its integer value; the sums below treat 0 as inflow
                    // and every other value as outflow.
                    cmd.Parameters.AddWithValue("@t", (int)type);
                    cmd.Parameters.AddWithValue("@a", amount);
                    // A null note is written as SQL NULL rather than an empty string.
                    cmd.Parameters.AddWithValue("@n", (object)note ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@c", DateTime.Now.ToString(Database.DateFormat));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Verilen aralıkta kasa hareketlerinin net toplamı (Giriş+ / Çıkış-).</summary>
        public decimal NetForRange(DateTime from, DateTime to)
        {
            using (var conn = Database.GetConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // Sums each row as +amount for type 0 and -amount otherwise, with COALESCE
                    // giving 0 when no rows match. Example: 100 in and 30 out gives 70.
                    cmd.CommandText = @"
SELECT COALESCE(SUM(CASE WHEN movement_type=0 THEN amount ELSE -amount END),0)
FROM cash_movements WHERE created_at BETWEEN @lo AND @hi;";
                    // BETWEEN compares strings and includes both ends, so the bounds must be
                    // formatted exactly like created_at.
                    cmd.Parameters.AddWithValue("@lo", from.ToString(Database.DateFormat));
                    cmd.Parameters.AddWithValue("@hi", to.ToString(Database.DateFormat));
                    // Convert.ToDecimal accepts whichever numeric type SQLite returns for the sum.
                    return Convert.ToDecimal(cmd.ExecuteScalar());
                }
            }
        }

        public decimal NetForDay(DateTime day)
        {
            using (var conn = Database.GetConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // date() takes the day part of the stored text, so this matches rows only when
                    // Database.DateFormat produces text that SQLite's date() can parse.
                    cmd.CommandText = @"
SELECT COALESCE(SUM(CASE WHEN movement_type=0 THEN amount ELSE -amount END),0)
FROM cash_movements WHERE date(created_at)=@d;";
                    // Only the calendar day is used; any time of day on the argument is ignored.
                    cmd.Parameters.AddWithValue("@d", day.ToString("yyyy-MM-dd"));
                    return Convert.ToDecimal(cmd.ExecuteScalar());
                }
            }
        }
    }
}
