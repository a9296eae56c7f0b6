using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace EsnafKasa.Data
{
    public class RevenueSummary
    {
        public decimal Total, Profit, AverageBasket, Tax, Cash, Card, Account;
        public int SaleCount;
    }

    public class DailyRevenue
    {
        public string Day { get; set; }
        public int Count { get; set; }
        public decimal Total { get; set; }
    }

    public class ProductSales
    {
        public string Name { get; set; }
        public decimal Quantity { get; set; }
        public decimal Revenue { get; set; }
    }

    public class CashierSales
    {
        public string Ad { get; set; }
        public int Adet { get; set; }
        public decimal Ciro { get; set; }
        public decimal Iade { get; set; }
        public decimal Net { get; set; }
    }

    /// <summary>
    /// Ciro / kâr raporları. İptal edilen satışlar hiç sayılmaz; iade fişleri negatif tutarla girer.
    /// Nakit/kart ayrımı ShiftRepository.Close ile aynıdır; kâr = satır tutarı - miktar × birim maliyet.
    /// </summary>
    public class ReportRepository
    {
        private const string Range = "s.is_voided=0 AND s.created_at BETWEEN @lo AND @hi";

        public RevenueSummary Summary(DateTime from, DateTime to)
        {
            return ReadSummary(Range, cmd => AddRange(cmd, from, to));
        }

        public RevenueSummary SummaryForShift(long shiftId)
        {
            return ReadSummary("s.is_voided=0 AND s.shift_id=@sid", cmd => cmd.Parameters.AddWithValue("@sid", shiftId));
        }

        private static RevenueSummary ReadSummary(string where, Action<SqliteCommand> bind)
        {
            var sm = new RevenueSummary();
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT COALESCE(SUM(s.total),0),
       COALESCE(SUM(CASE WHEN s.is_return=0 THEN 1 ELSE 0 END),0),
       COALESCE(SUM(s.tax_total),0),
       COALESCE(SUM(CASE WHEN s.payment_type IN (2,4) THEN 0 ELSE (s.cash_received - s.cash_change) END),0),
       COALESCE(SUM(CASE WHEN s.payment_type IN (2,4) THEN 0 ELSE (s.total - (s.cash_received - s.cash_change)) END),0),
       COALESCE(SUM(CASE WHEN s.payment_type=4 THEN s.total ELSE 0 END),0),
       (SELECT COALESCE(SUM(i.line_total - i.quantity * i.unit_cost),0)
          FROM sale_items i JOIN sales s ON s.id = i.sale_id WHERE " + where + @")
FROM sales s WHERE " + where + ";";
                    bind(cmd);
                    using (var r = cmd.ExecuteReader())
                    {
                        r.Read();
                        sm.Total = Convert.ToDecimal(r.GetValue(0));
                        sm.SaleCount = Convert.ToInt32(r.GetValue(1));
                        sm.Tax = Convert.ToDecimal(r.GetValue(2));
                        sm.Cash = Convert.ToDecimal(r.GetValue(3));
                        sm.Card = Convert.ToDecimal(r.GetValue(4));
                        sm.Account = Convert.ToDecimal(r.GetValue(5));
                        sm.Profit = Math.Round(Convert.ToDecimal(r.GetValue(6)), 2);
                    }
                }
            }
            sm.AverageBasket = sm.SaleCount > 0 ? Math.Round(sm.Total / sm.SaleCount, 2) : 0m;
            return sm;
        }

        public List<DailyRevenue> DailyBreakdown(DateTime from, DateTime to)
        {
            var list = new List<DailyRevenue>();
            Read(@"
SELECT date(s.created_at), SUM(CASE WHEN s.is_return=0 THEN 1 ELSE 0 END), SUM(s.total)
FROM sales s WHERE " + Range + " GROUP BY date(s.created_at) ORDER BY date(s.created_at);", from, to,
                r => list.Add(new DailyRevenue
                {
                    Day = DateTime.Parse(r.GetString(0)).ToString("dd.MM.yyyy"),
                    Count = Convert.ToInt32(r.GetValue(1)),
                    Total = Convert.ToDecimal(r.GetValue(2))
                }));
            return list;
        }

        /// <summary>En çok ciro yapan ürünler (iadeler düşülmüş net).</summary>
        public List<ProductSales> TopProducts(DateTime from, DateTime to, int n)
        {
            var list = new List<ProductSales>();
            Read(@"
SELECT i.name, SUM(i.quantity), SUM(i.line_total)
FROM sale_items i JOIN sales s ON s.id = i.sale_id WHERE " + Range + @"
GROUP BY COALESCE(i.product_id, -1), i.name ORDER BY SUM(i.line_total) DESC LIMIT " + Math.Max(1, n) + ";", from, to,
                r => list.Add(new ProductSales
                {
                    Name = r.GetString(0),
                    Quantity = Convert.ToDecimal(r.GetValue(1)),
                    Revenue = Convert.ToDecimal(r.GetValue(2))
                }));
            return list;
        }

        public List<CashierSales> SalesByUser(DateTime from, DateTime to)
        {
            var list = new List<CashierSales>();
            Read(@"
SELECT COALESCE(u.ad,'—'),
       SUM(CASE WHEN s.is_return=0 THEN 1 ELSE 0 END),
       COALESCE(SUM(CASE WHEN s.is_return=0 THEN s.total ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN s.is_return=1 THEN -s.total ELSE 0 END),0)
FROM sales s LEFT JOIN users u ON u.id = s.user_id WHERE " + Range + @"
GROUP BY s.user_id ORDER BY 3 DESC;", from, to,
                r =>
                {
                    var c = new CashierSales
                    {
                        Ad = r.GetString(0),
                        Adet = Convert.ToInt32(r.GetValue(1)),
                        Ciro = Convert.ToDecimal(r.GetValue(2)),
                        Iade = Convert.ToDecimal(r.GetValue(3))
                    };
                    c.Net = c.Ciro - c.Iade;
                    list.Add(c);
                });
            return list;
        }

        private static void AddRange(SqliteCommand cmd, DateTime from, DateTime to)
        {
            cmd.Parameters.AddWithValue("@lo", from.ToString("yyyy-MM-dd 00:00:00"));
            cmd.Parameters.AddWithValue("@hi", to.ToString("yyyy-MM-dd 23:59:59"));
        }

        private static void Read(string sql, DateTime from, DateTime to, Action<SqliteDataReader> row)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sql;
                    AddRange(cmd, from, to);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) row(r);
                }
            }
        }
    }
}
