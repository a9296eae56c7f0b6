/*
 * Stores and reads cash-register shifts in SQLite. A shift is opened for a user with a starting
 * cash amount and stays in status 'acik' until Close stamps it 'kapali'. Close also writes the
 * counted and expected cash, their difference, and sales totals summed from the shift's non-voided
 * sales. Each method opens its own connection from Database.GetConnection and disposes it before
 * returning, so nothing is held between calls. GetOpen, Open and GetById map rows with Read, which
 * fills only the basic shift columns; ListRecent maps the wider joined row with MapFull, and
 * ListShifts builds lighter ShiftRow items for a date range.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using EsnafKasa.Models;

namespace EsnafKasa.Data
{
    public class DailyResult
    {
        public int Count { get; set; }
        public decimal Total { get; set; }
    }

    public class ShiftRepository
    {
        /// <summary>Acik ve user ait shift varsa onu dondu.</summary>
        public Shift GetOpen(long userId)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // When more than one row for the user is 'acik', ORDER BY id DESC LIMIT 1
                    // picks the newest; the method returns null when the user has none.
                    cmd.CommandText = @"
SELECT id, user_id, opened_at, open_cash, closed_at, counted_cash, expected_cash, diff, status
FROM shifts WHERE user_id=@u AND status='acik'
ORDER BY id DESC LIMIT 1;";
                    cmd.Parameters.AddWithValue("@u", userId);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read()) return Read(r);
                    }
                }
            }
            return null;
        }

        /// <summary>Acik shift varsa onu dondu, yoksa acip dondu.</summary>
        public long Open(long userId, decimal openCash)
        {
            // An already open shift is reused: its id comes back and openCash is ignored, so a
            // repeat call for a user with an open shift inserts nothing.
            var existing = GetOpen(userId);
            if (existing != null) return existing.Id;

            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // The INSERT and SELECT last_insert_rowid() run in one command on the same
                    // connection, so the scalar is the id of the row just inserted. SQLite returns
                    // it as a 64-bit integer, which the (long) cast relies on.
                    cmd.CommandText = @"
INSERT INTO shifts (user_id, opened_at, open_cash, status)
VALUES (@u,@o,@c,'acik');
SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@u", userId);
                    cmd.Parameters.AddWithValue("@o", DateTime.Now.ToString(Database.DateFormat));
                    cmd.Parameters.AddWithValue("@c", openCash);
                    return (long)cmd.ExecuteScalar();
                }
            }
        }

        public void Close(long shiftId, long closedByUserId, decimal countedCash, decimal expectedCash, decimal diff)
        {
            // v0.5.17: Shift 'e bagli satislari topla; kapanisla birlikte kalici olarak yaz.
            // Sonradan bir satis shift_id olmadan duzenlenirse etkilenmez (yalnizca kapanis aninda yakalanan toplam yazilir).
            decimal totalSales = 0m, cashSales = 0m, cardSales = 0m, splitSales = 0m, creditSales = 0m, discountTotal = 0m;

            // Both commands below share this connection, and the sums read by the first are the
            // values the second writes into the shift row.
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // Aggregates every non-voided sale tied to this shift into one row; with no
                    // GROUP BY a row comes back even when no sales match, and COALESCE turns those
                    // empty sums into 0. For payment types other than 2 and 4, the cash part is
                    // cash_received minus cash_change and the card part is the rest of the total:
                    // total 100, received 150, change 90 gives cash 60 and card 40. Types 2 and 4
                    // add nothing to either; type 3 totals go to split_sales and type 4 totals to
                    // credit_sales.
                    cmd.CommandText = @"
SELECT COALESCE(SUM(total),0),
       COALESCE(SUM(CASE WHEN payment_type IN (2,4) THEN 0 ELSE (cash_received - cash_change) END),0),
       COALESCE(SUM(CASE WHEN payment_type IN (2,4) THEN 0 ELSE (total - (cash_received - cash_change)) END),0),
       COALESCE(SUM(CASE WHEN payment_type=3 THEN total ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN payment_type=4 THEN total ELSE 0 END),0),
       COALESCE(SUM(discount),0)
FROM sales WHERE shift_id=@sid AND is_voided=0;";
                    cmd.Parameters.AddWithValue("@sid", shiftId);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            totalSales    = Convert.ToDecimal(r.GetValue(0));
                            cashSales     = Convert.ToDecimal(r.GetValue(1));
                            cardSales     = Convert.ToDecimal(r.GetValue(2));
                            splitSales    = Convert.ToDecimal(r.GetValue(3));
                            creditSales   = Convert.ToDecimal(r.GetValue(4));
                            discountTotal = Convert.ToDecimal(r.GetValue(5));
                        }
                    }
                }

                using (var cmd = con.CreateCommand())
                {
                    // expectedCash and diff are stored exactly as the caller passed them and are
                    // not recomputed from the sales totals. Setting status to 'kapali' is what
                    // stops GetOpen from returning this shift.
                    cmd.CommandText = @"
UPDATE shifts
SET closed_at=@cl, closed_by_user_id=@cby, counted_cash=@cc, expected_cash=@ec, diff=@d, status='kapali',
    total_sales=@ts, cash_sales=@csh, card_sales=@crd, split_sales=@spl, credit_sales=@crn, discount_total=@dsc
WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@cl", DateTime.Now.ToString(Database.DateFormat));
                    cmd.Parameters.AddWithValue("@cby", closedByUserId);
                    cmd.Parameters.AddWithValue("@cc", countedCash);
                    cmd.Parameters.AddWithValue("@ec", expectedCash);
                    cmd.Parameters.AddWithValue("@d", diff);
                    cmd.Parameters.AddWithValue("@ts", totalSales);
                    cmd.Parameters.AddWithValue("@csh", cashSales);
                    cmd.Parameters.AddWithValue("@crd", cardSales);
                    cmd.Parameters.AddWithValue("@spl", splitSales);
                    cmd.Parameters.AddWithValue("@crn", creditSales);
                    cmd.Parameters.AddWithValue("@dsc", discountTotal);
                    cmd.Parameters.AddWithValue("@id", shiftId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public List<Shift> ListRecent(int n = 50)
        {
            // v0.5.17: Izlenebilirlik icin shift.user_id ve shift.closed_by_user_id kullanici adindan erisim sagliyor.
            var list = new List<Shift>();
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // The LEFT JOINs keep shifts whose opener or closer has no users row, and
                    // MapFull turns those missing names into empty strings. Rows come newest id
                    // first, at most n of them.
                    cmd.CommandText = @"
SELECT s.id, s.user_id, s.opened_at, s.open_cash, s.closed_at, s.counted_cash, s.expected_cash, s.diff, s.status,
       s.closed_by_user_id, s.total_sales, s.cash_sales, s.card_sales, s.split_sales, s.credit_sales, s.discount_total,
       uo.ad AS opened_name, uc.ad AS closed_name
FROM shifts s
LEFT JOIN users uo ON uo.id = s.user_id
LEFT JOIN users uc ON uc.id = s.closed_by_user_id
ORDER BY s.id DESC
LIMIT @n;";
                    cmd.Parameters.AddWithValue("@n", n);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read()) list.Add(MapFull(r));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Reads a column as decimal and treats NULL as 0, for amounts where a missing value should
        /// count as zero.
        /// </summary>
        private static decimal D(System.Data.IDataRecord r, int i) => r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetValue(i));

        /// <summary>
        /// Every field is read by index, so these positions must match the SELECT in ListRecent
        /// exactly. Nullable columns are checked with IsDBNull before D is called, so a NULL
        /// counted cash stays null instead of becoming 0.
        /// </summary>
        private static Shift MapFull(System.Data.IDataRecord r)
        {
            // 0:id,1:user_id,2:opened_at,3:open_cash,4:closed_at,5:counted_cash,6:expected_cash,7:diff,8:status,
            // 9:closed_by_user_id,10:total_sales,11:cash_sales,12:card_sales,13:split_sales,14:credit_sales,15:discount_total,
            // 16:opened_name,17:closed_name
            return new Shift
            {
                Id = Convert.ToInt64(r.GetValue(0)),
                UserId = Convert.ToInt64(r.GetValue(1)),
                OpenedAt = DateTime.Parse(r.GetValue(2).ToString()),
                OpenCash = D(r,3),
                ClosedAt = r.IsDBNull(4) ? (DateTime?)null : DateTime.Parse(r.GetValue(4).ToString()),
                CountedCash = r.IsDBNull(5) ? (decimal?)null : D(r,5),
                ExpectedCash = r.IsDBNull(6) ? (decimal?)null : D(r,6),
                Diff = r.IsDBNull(7) ? (decimal?)null : D(r,7),
                Status = r.GetValue(8)?.ToString() ?? "acik",
                ClosedByUserId = r.IsDBNull(9) ? (long?)null : Convert.ToInt64(r.GetValue(9)),
                TotalSales = D(r,10),
                CashSales = D(r,11),
                CardSales = D(r,12),
                SplitSales = D(r,13),
                CreditSales = D(r,14),
                DiscountTotal = D(r,15),
                OpenedByName = r.IsDBNull(16) ? "" : r.GetValue(16).ToString(),
                ClosedByName = r.IsDBNull(17) ? "" : r.GetValue(17).ToString(),
            };
        }

        public Shift GetById(long id)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // This query goes through Read, which fills only the nine base columns, so the
                    // closer id, sales totals and names that Close and ListRecent supply stay at
                    // their defaults here. The method returns null for an unknown id.
                    cmd.CommandText = @"
SELECT id, user_id, opened_at, open_cash, closed_at, counted_cash, expected_cash, diff, status
FROM shifts WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@id", id);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read()) return Read(r);
                    }
                }
            }
            return null;
        }

        /// <summary>Shift listesi (filtre ile). Kullanici adi icin users tablosuyla join edilir.</summary>
        public List<ShiftRow> ListShifts(DateTime from, DateTime to)
        {
            var list = new List<ShiftRow>();
            // The bounds cover whole days, from midnight of from through 23:59:59 of to. BETWEEN
            // compares them as text, which lines up only when opened_at is stored in the same
            // year-month-day hour:minute:second layout.
            string lo = from.ToString("yyyy-MM-dd 00:00:00");
            string hi = to.ToString("yyyy-MM-dd 23:59:59");
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT s.id, COALESCE(u.ad,'—') AS ad, s.opened_at, s.open_cash,
       s.closed_at, s.counted_cash, s.expected_cash, s.diff, s.status
FROM shifts s
LEFT JOIN users u ON u.id = s.user_id
WHERE s.opened_at BETWEEN @lo AND @hi
ORDER BY s.id DESC;";
                    cmd.Parameters.AddWithValue("@lo", lo);
                    cmd.Parameters.AddWithValue("@hi", hi);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            list.Add(new ShiftRow
                            {
                                Id = Convert.ToInt64(r.GetValue(0)),
                                Ad = r.IsDBNull(1) ? "—" : r.GetString(1),
                                OpenedAt = DateTime.Parse(r.GetString(2)),
                                OpenCash = Convert.ToDecimal(r.GetValue(3)),
                                ClosedAt = r.IsDBNull(4) ? (DateTime?)null : DateTime.Parse(r.GetString(4)),
                                CountedCash = r.IsDBNull(5) ? (decimal?)null : Convert.ToDecimal(r.GetValue(5)),
                                ExpectedCash = r.IsDBNull(6) ? (decimal?)null : Convert.ToDecimal(r.GetValue(6)),
                                Diff = r.IsDBNull(7) ? (decimal?)null : Convert.ToDecimal(r.GetValue(7)),
                                Status = r.IsDBNull(8) ? "acik" : r.GetString(8)
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Expects the nine columns in the order GetOpen and GetById select them. Both timestamps
        /// are parsed from their stored text, and a NULL status reads as 'acik'.
        /// </summary>
        private static Shift Read(SqliteDataReader r)
        {
            return new Shift
            {
                Id         = Convert.ToInt64(r.GetValue(0)),
                UserId     = Convert.ToInt64(r.GetValue(1)),
                OpenedAt   = DateTime.Parse(r.GetString(2)),
                OpenCash   = Convert.ToDecimal(r.GetValue(3)),
                ClosedAt   = r.IsDBNull(4) ? (DateTime?)null : DateTime.Parse(r.GetString(4)),
                CountedCash= r.IsDBNull(5) ? (decimal?)null : Convert.ToDecimal(r.GetValue(5)),
                ExpectedCash= r.IsDBNull(6) ? (decimal?)null : Convert.ToDecimal(r.GetValue(6)),
                Diff       = r.IsDBNull(7) ? (decimal?)null : Convert.ToDecimal(r.GetValue(7)),
                Status     = r.IsDBNull(8) ? "acik" : r.GetString(8)
            };
        }
    }
}
