/*
 * Stores customers and their account ledger in customer_transactions. No balance is stored: it is
 * computed as the sum of 'borc' amounts minus 'tahsilat' amounts, and rows of other types count as
 * 0 in SQL. Insert and Update share Bind for the column parameters. All and Get compute each
 * balance in the same query through LEFT JOIN and GROUP BY, and Map reads it from column 7.
 * GetStatement returns ledger rows with a running balance computed in memory, and
 * GetTotalReceivables adds only positive per-customer balances.
 */
using System;
using System.Collections.Generic;
using EsnafKasa.Models;

namespace EsnafKasa.Data
{
    public class CustomerRepository : ICustomerRepository
    {
        public long Insert(Customer c)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // Both statements run in one command. ExecuteScalar returns the SELECT
                    // last_insert_rowid() result, the new row's id, which SQLite returns as a
                    // 64-bit integer.
                    cmd.CommandText = @"
INSERT INTO customers (ad, telefon, fiyat_seviyesi, risk_limiti, notlar, olusturma_tarihi)
VALUES (@ad,@tel,@lvl,@risk,@not,@created);
SELECT last_insert_rowid();";
                    Bind(cmd, c);
                    // The creation time is set only here. Update never changes olusturma_tarihi.
                    cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString(Database.DateFormat));
                    return (long)cmd.ExecuteScalar();
                }
            }
        }

        public void Update(Customer c)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = @"
UPDATE customers SET ad=@ad, telefon=@tel, fiyat_seviyesi=@lvl, risk_limiti=@risk, notlar=@not
WHERE id=@id;";
                    Bind(cmd, c);
                    // If no row has this id, the UPDATE changes nothing and raises no error.
                    cmd.Parameters.AddWithValue("@id", c.Id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private static void Bind(Microsoft.Data.Sqlite.SqliteCommand cmd, Customer c)
        {
            // A null name is stored as "". An empty phone or note is stored as NULL instead.
            cmd.Parameters.AddWithValue("@ad", c.Ad ?? "");
            cmd.Parameters.AddWithValue("@tel", string.IsNullOrEmpty(c.Telefon) ? (object)DBNull.Value : c.Telefon);
            // Price levels outside 1..10 are stored as 1. For example, 0 or 11 becomes 1, while 5
            // stays 5.
            int lvl = (c.FiyatSeviyesi < 1 || c.FiyatSeviyesi > 10) ? 1 : c.FiyatSeviyesi;
            cmd.Parameters.AddWithValue("@lvl", lvl);
            cmd.Parameters.AddWithValue("@risk", c.RiskLimiti);
            cmd.Parameters.AddWithValue("@not", string.IsNullOrEmpty(c.Notlar) ? (object)DBNull.Value : c.Notlar);
        }

        // Bakiye listeyle birlikte gelir — her satır ayrı sorgu atılmaz (N+1 yok).
        public List<Customer> All()
        {
            var list = new List<Customer>();
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // The LEFT JOIN keeps customers with no transactions, and COALESCE gives them
                    // a balance of 0. For example, borc 100 and tahsilat 30 give bakiye 70. Rows
                    // are ordered by name, case-insensitively.
                    cmd.CommandText = @"
SELECT c.id, c.ad, c.telefon, c.fiyat_seviyesi, c.risk_limiti, c.notlar, c.olusturma_tarihi,
       COALESCE(SUM(CASE WHEN t.tip='borc' THEN t.tutar
                         WHEN t.tip='tahsilat' THEN -t.tutar ELSE 0 END),0) AS bakiye
FROM customers c
LEFT JOIN customer_transactions t ON t.customer_id = c.id
GROUP BY c.id
ORDER BY c.ad COLLATE NOCASE;";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            list.Add(Map(r, 7));
                }
            }
            return list;
        }

        public Customer Get(long id)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT c.id, c.ad, c.telefon, c.fiyat_seviyesi, c.risk_limiti, c.notlar, c.olusturma_tarihi,
       COALESCE(SUM(CASE WHEN t.tip='borc' THEN t.tutar
                         WHEN t.tip='tahsilat' THEN -t.tutar ELSE 0 END),0) AS bakiye
FROM customers c
LEFT JOIN customer_transactions t ON t.customer_id = c.id
WHERE c.id=@id
GROUP BY c.id;";
                    cmd.Parameters.AddWithValue("@id", id);
                    using (var r = cmd.ExecuteReader())
                        return r.Read() ? Map(r, 7) : null;
                }
            }
        }

        public decimal GetBalance(long customerId)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT COALESCE(SUM(CASE WHEN tip='borc' THEN tutar
                        WHEN tip='tahsilat' THEN -tutar ELSE 0 END),0)
FROM customer_transactions WHERE customer_id=@id;";
                    cmd.Parameters.AddWithValue("@id", customerId);
                    // Returns 0 both for a customer with no transactions and for an id with no
                    // customer row.
                    return Convert.ToDecimal(cmd.ExecuteScalar());
                }
            }
        }

        // tip: "borc" | "tahsilat". Geçersiz tip DB'ye gitmeden reddedilir.
        public long AddTransaction(long customerId, string tip, decimal tutar, long? saleId, string aciklama)
        {
            // The type must equal one of the two CustomerTxnType constants exactly. Anything else
            // throws before any connection is opened.
            if (tip != CustomerTxnType.Borc && tip != CustomerTxnType.Tahsilat)
                throw new ArgumentException("Gecersiz cari hareket tipi: " + tip, "tip");
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO customer_transactions (customer_id, tip, tutar, tarih, sale_id, aciklama)
VALUES (@cid,@tip,@tutar,@tarih,@sale,@acik);
SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@cid", customerId);
                    cmd.Parameters.AddWithValue("@tip", tip);
                    // The amount is stored as passed. Whether it raises or lowers the balance
                    // comes only from tip.
                    cmd.Parameters.AddWithValue("@tutar", tutar);
                    cmd.Parameters.AddWithValue("@tarih", DateTime.Now.ToString(Database.DateFormat));
                    // A sale id links the entry to a sale, which is what FindCustomerIdBySale
                    // looks up.
                    cmd.Parameters.AddWithValue("@sale", saleId.HasValue ? (object)saleId.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@acik", string.IsNullOrEmpty(aciklama) ? (object)DBNull.Value : aciklama);
                    return (long)cmd.ExecuteScalar();
                }
            }
        }

        // Bu satışa bağlı borç hareketi varsa müşteri id döndürür.
        public long? FindCustomerIdBySale(long saleId)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // Only 'borc' rows count. If several exist, the one with the lowest id wins.
                    // Returns null when there is none.
                    cmd.CommandText = "SELECT customer_id FROM customer_transactions WHERE sale_id=@s AND tip='borc' ORDER BY id LIMIT 1;";
                    cmd.Parameters.AddWithValue("@s", saleId);
                    object scalar = cmd.ExecuteScalar();
                    return (scalar != null && scalar != DBNull.Value) ? (long?)Convert.ToInt64(scalar) : null;
                }
            }
        }

        // Kronolojik ekstre + çalışan kalan (debit artırır, credit azaltır).
        public List<CustomerTransaction> GetStatement(long customerId)
        {
            var list = new List<CustomerTransaction>();
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // Rows are ordered by the stored tarih text, and id breaks ties between equal
                    // timestamps.
                    cmd.CommandText = @"
SELECT id, customer_id, tip, tutar, tarih, sale_id, aciklama
FROM customer_transactions WHERE customer_id=@id
ORDER BY tarih ASC, id ASC;";
                    cmd.Parameters.AddWithValue("@id", customerId);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            list.Add(new CustomerTransaction
                            {
                                Id = Convert.ToInt64(r.GetValue(0)),
                                CustomerId = Convert.ToInt64(r.GetValue(1)),
                                Tip = r.GetString(2),
                                Tutar = Convert.ToDecimal(r.GetValue(3)),
                                Tarih = DateTime.Parse(r.GetString(4)),
                                SaleId = r.IsDBNull(5) ? (long?)null : Convert.ToInt64(r.GetValue(5)),
                                Aciklama = r.IsDBNull(6) ? null : r.GetString(6)
                            });
                }
            }
            // Entries with IsBorc true add to the running total and all others subtract. For
            // example, borc 100, tahsilat 30, then borc 20 give Kalan 100, 70, 90.
            decimal run = 0m;
            foreach (var t in list)
            {
                run += t.IsBorc ? t.Tutar : -t.Tutar;
                t.Kalan = run;
            }
            return list;
        }

        // Tüm pozitif bakiyelerin toplamı (alacak).
        public decimal GetTotalReceivables()
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // The inner query gives one balance per customer, and only positive ones are
                    // summed. For example, balances 70, -20 and 50 give 120, so customers in
                    // credit do not lower the total. An empty ledger gives 0.
                    cmd.CommandText = @"
SELECT COALESCE(SUM(bakiye),0) FROM (
    SELECT COALESCE(SUM(CASE WHEN tip='borc' THEN tutar
                            WHEN tip='tahsilat' THEN -tutar ELSE 0 END),0) AS bakiye
    FROM customer_transactions
    GROUP BY customer_id
) WHERE bakiye > 0;";
                    return Convert.ToDecimal(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Columns 0–6 must be in the order that All and Get select them. balanceOrdinal says where
        /// the computed balance column sits.
        /// </summary>
        private static Customer Map(Microsoft.Data.Sqlite.SqliteDataReader r, int balanceOrdinal)
        {
            return new Customer {
                Id = Convert.ToInt64(r.GetValue(0)),
                Ad = r.GetString(1),
                Telefon = r.IsDBNull(2) ? null : r.GetString(2),
                FiyatSeviyesi = Convert.ToInt32(r.GetValue(3)),
                RiskLimiti = Convert.ToDecimal(r.GetValue(4)),
                Notlar = r.IsDBNull(5) ? null : r.GetString(5),
                OlusturmaTarihi = DateTime.Parse(r.GetString(6)),
                Bakiye = Convert.ToDecimal(r.GetValue(balanceOrdinal))
            };
        }
    }
}
