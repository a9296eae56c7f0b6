/*
 * Stores and reads point-of-sale receipts in SQLite, keeping sales, their item lines, product
 * stock and the stock movement log in step. Every method opens and disposes its own connection,
 * and every method that writes wraps its statements in one transaction. Save and SaveReturn both
 * write receipts. A sale lowers stock and logs negative movements. A return is a new sales row
 * with is_return=1, negative totals and quantities, and original_sale_id pointing at the sale; it
 * adds stock back. Void and ChangePaymentType change an existing sale only after checks, and both
 * refuse a sale that has a linked return; List and ReturnedQtyByItem read that link back.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using EsnafKasa.Models;

namespace EsnafKasa.Data
{
    /// <summary>
    /// Holds no fields, so instances keep no state between calls; all data flows through
    /// Database.GetConnection and the Session values read in Save and SaveReturn.
    /// </summary>
    public class SaleRepository : ISaleRepository
    {
        /// <summary>Satışı ve kalemlerini kaydeder, stoğu düşürür — tek transaction. Yeni satış id'sini döndürür.</summary>
        public long Save(Sale sale)
        {
            // Commit is reached only after the header insert, every item insert and every stock
            // change have succeeded. If any command throws, the transaction is disposed
            // uncommitted and none of these rows are kept.
            using (var conn = Database.GetConnection())
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    // One timestamp string is taken up front and reused for the sale row and for
                    // each stock movement, so all rows written by one save carry the same
                    // created_at text.
                    var now = DateTime.Now.ToString(Database.DateFormat);
                    // User and shift come from the sale when it has them, otherwise from the
                    // logged-in session. Either may stay null and is then stored as SQL NULL; both
                    // are written back to the sale after commit.
                    var userId = sale.UserId ?? Session.CurrentUser?.Id;
                    var shiftId = sale.ShiftId ?? Session.CurrentShift?.Id;

                    long saleId;
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        // The INSERT and SELECT last_insert_rowid() run as one command on this
                        // connection, so ExecuteScalar returns the id of the sales row just
                        // inserted.
                        cmd.CommandText = @"
INSERT INTO sales (sale_no, subtotal, discount, tax_total, total, payment_type, cash_received, cash_change, payment_breakdown, is_return, original_sale_id, customer_id, user_id, shift_id, created_at)
VALUES (@no,@sub,@disc,@tax,@total,@pay,@cashRecv,@cashChg,@breakdown,@isret,@orig,@cust,@user,@shift,@created);
SELECT last_insert_rowid();";
                        cmd.Parameters.AddWithValue("@no", sale.SaleNo);
                        cmd.Parameters.AddWithValue("@sub", sale.Subtotal);
                        cmd.Parameters.AddWithValue("@disc", sale.Discount);
                        cmd.Parameters.AddWithValue("@tax", sale.TaxTotal);
                        cmd.Parameters.AddWithValue("@total", sale.Total);
                        // Enums are stored as their integer values, and GetById and List cast them
                        // back, so the numeric values of PaymentType members are what the table
                        // keeps.
                        cmd.Parameters.AddWithValue("@pay", (int)sale.PaymentType);
                        cmd.Parameters.AddWithValue("@cashRecv", sale.CashReceived);
                        cmd.Parameters.AddWithValue("@cashChg", sale.CashChange);
                        cmd.Parameters.AddWithValue("@breakdown",
                            string.IsNullOrEmpty(sale.PaymentBreakdown) ? (object)DBNull.Value : sale.PaymentBreakdown);
                        cmd.Parameters.AddWithValue("@isret", sale.IsReturn ? 1 : 0);
                        cmd.Parameters.AddWithValue("@orig", sale.OriginalSaleId.HasValue ? (object)sale.OriginalSaleId.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@cust", sale.CustomerId.HasValue ? (object)sale.CustomerId.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@shift", shiftId.HasValue ? (object)shiftId.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@created", now);
                        // SQLite returns the rowid as a 64-bit integer, which is why it is cast
                        // straight to long; saleId then links every item row inserted below.
                        saleId = (long)cmd.ExecuteScalar();
                    }

                    foreach (var item in sale.Items)
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            cmd.CommandText = @"
INSERT INTO sale_items (sale_id, product_id, name, unit_type, quantity, unit_price, unit_cost, tax_rate, line_total, line_discount)
VALUES (@sid,@pid,@name,@unit,@qty,@price,@cost,@tax,@line,@linedisc);";
                            cmd.Parameters.AddWithValue("@sid", saleId);
                            // Boxing a long? that has no value yields null, so the ?? turns an
                            // untracked line (no ProductId) into SQL NULL.
                            cmd.Parameters.AddWithValue("@pid", (object)item.ProductId ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@name", item.Name);
                            cmd.Parameters.AddWithValue("@unit", (int)item.UnitType);
                            cmd.Parameters.AddWithValue("@qty", item.Quantity);
                            cmd.Parameters.AddWithValue("@price", item.UnitPrice);
                            cmd.Parameters.AddWithValue("@cost", item.UnitCost);
                            cmd.Parameters.AddWithValue("@tax", item.TaxRate);
                            cmd.Parameters.AddWithValue("@line", item.LineTotal);
                            cmd.Parameters.AddWithValue("@linedisc", item.LineDiscount);
                            cmd.ExecuteNonQuery();
                        }

                        // Ürün takipliyse stoğu düşür ve hareketi yaz.
                        if (item.ProductId.HasValue)
                        {
                            // Stock is reduced by the line quantity inside SQL itself. Selling 2.5
                            // of a product whose stock is 10 leaves 7.5.
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                cmd.CommandText = "UPDATE products SET stock = stock - @q WHERE id=@id;";
                                cmd.Parameters.AddWithValue("@q", item.Quantity);
                                cmd.Parameters.AddWithValue("@id", item.ProductId.Value);
                                cmd.ExecuteNonQuery();
                            }
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                // The movement repeats the sale with its quantity negated (2.5
                                // sold is logged as -2.5), the line's unit cost, and the receipt
                                // number in the note.
                                cmd.CommandText = @"
INSERT INTO stock_movements (product_id, movement_type, quantity, unit_cost, note, created_at)
VALUES (@id,@type,@q,@cost,@note,@created);";
                                cmd.Parameters.AddWithValue("@id", item.ProductId.Value);
                                cmd.Parameters.AddWithValue("@type", (int)StockMovementType.Sale);
                                cmd.Parameters.AddWithValue("@q", -item.Quantity);
                                cmd.Parameters.AddWithValue("@cost", item.UnitCost);
                                cmd.Parameters.AddWithValue("@note", "Satis #" + sale.SaleNo);
                                cmd.Parameters.AddWithValue("@created", now);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    // The sale object gets its Id, UserId and ShiftId only after Commit succeeds,
                    // so a failed save leaves the caller's object without an id.
                    transaction.Commit();
                    sale.Id = saleId;
                    sale.UserId = userId;
                    sale.ShiftId = shiftId;
                    return saleId;
                }
            }
        }

        /// <summary>Verilen günde iptal edilmemiş satışların (iadeler dahil) adedi ve toplamı.</summary>
        public DailyResult DailySummary(DateTime day)
        {
            // date() takes the day part of created_at, so every row of that day matches whatever
            // its time. Return receipts have negative totals and are counted and netted: a 100.00
            // sale and a -30.00 return give Count 2 and Total 70.00. If no rows match, COUNT is 0
            // and COALESCE turns the null sum into 0.
            using (var conn = Database.GetConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(total),0) FROM sales WHERE date(created_at)=@d AND is_voided=0;";
                    cmd.Parameters.AddWithValue("@d", day.ToString("yyyy-MM-dd"));
                    using (var reader = cmd.ExecuteReader())
                    {
                        // An aggregate query without GROUP BY always yields exactly one row, so
                        // the result of Read is not checked.
                        reader.Read();
                        return new DailyResult
                        {
                            Count = Convert.ToInt32(reader.GetValue(0)),
                            Total = Convert.ToDecimal(reader.GetValue(1))
                        };
                    }
                }
            }
        }

        /// <summary>Tarih aralığındaki satışlar: <paramref name="from"/> ve <paramref name="to"/> gün başı/sonu dahil, yeniden eskiye.
        /// <paramref name="search"/> doluysa fiş numarasında LIKE, sayıysa toplamda ±0,005 TL toleransla aranır.</summary>
        public List<SaleListItem> List(DateTime from, DateTime to, string search = null)
        {
            var list = new List<SaleListItem>();
            using (var conn = Database.GetConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // refunded is worked out per sale. Return rows store negative totals, so
                    // negating their sum gives a positive amount: returns of -20.00 and -15.00
                    // give 35.00, and a sale with no return gets 0. COALESCE on is_voided treats a
                    // NULL flag as not voided.
                    var sql = @"
SELECT s.id, s.sale_no, s.total, s.payment_type, s.is_return, s.original_sale_id, s.created_at,
       COALESCE((SELECT -SUM(r.total) FROM sales r
                 WHERE r.is_return=1 AND r.original_sale_id = s.id),0) AS refunded,
       COALESCE(s.is_voided,0) AS voided
FROM sales s
WHERE s.created_at BETWEEN @lo AND @hi";
                    // The bounds are strings compared to created_at as text. The range runs from
                    // the first second of from's day to the last second of to's day, as long as
                    // created_at text starts with the same yyyy-MM-dd HH:mm:ss layout.
                    cmd.Parameters.AddWithValue("@lo", from.ToString("yyyy-MM-dd 00:00:00"));
                    cmd.Parameters.AddWithValue("@hi", to.ToString("yyyy-MM-dd 23:59:59"));

                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        // The receipt-number match is a substring search on the trimmed text. The
                        // amount clause below is ORed inside the same parentheses, so it widens
                        // the search and never relaxes the date range.
                        sql += " AND (s.sale_no LIKE @q";
                        cmd.Parameters.AddWithValue("@q", "%" + search.Trim() + "%");
                        // Sayıya çevrilebiliyorsa toplam için küçük tolerans penceresi (±0,005 TL).
                        var amount = Helpers.ParseDecimal(search);
                        // Only a positive parsed amount adds the total clause, and ParseDecimal
                        // gets the untrimmed text. For "12.50", totals from 12.495 to 12.505
                        // match, and ABS lets a return receipt with total -12.50 match too.
                        if (amount > 0)
                        {
                            sql += " OR ABS(s.total) BETWEEN @amtLo AND @amtHi";
                            cmd.Parameters.AddWithValue("@amtLo", (double)amount - 0.005);
                            cmd.Parameters.AddWithValue("@amtHi", (double)amount + 0.005);
                        }
                        sql += ")";
                    }

                    // Newest first; id breaks ties between rows with the same created_at text, so
                    // later inserts come first.
                    sql += " ORDER BY s.created_at DESC, s.id DESC;";
                    cmd.CommandText = sql;
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Reader indexes follow the SELECT list. A NULL sale_no becomes an
                            // empty string, and index 7 is the positive refunded amount from the
                            // subquery.
                            list.Add(new SaleListItem
                            {
                                Id = Convert.ToInt64(reader.GetValue(0)),
                                SaleNo = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                Total = Convert.ToDecimal(reader.GetValue(2)),
                                PaymentType = (PaymentType)Convert.ToInt32(reader.GetValue(3)),
                                IsReturn = Convert.ToInt32(reader.GetValue(4)) == 1,
                                OriginalSaleId = reader.IsDBNull(5) ? (long?)null : Convert.ToInt64(reader.GetValue(5)),
                                CreatedAt = DateTime.Parse(reader.GetString(6)),
                                RefundedTotal = Convert.ToDecimal(reader.GetValue(7)),
                                IsVoided = Convert.ToInt32(reader.GetValue(8)) == 1
                            });
                        }
                    }
                }
            }
            // An empty list means no sale fell in the range or none matched the search.
            return list;
        }

        /// <summary>Bir satışın başlığı + kalemleri; yoksa null.</summary>
        public Sale GetById(long id)
        {
            // Runs two queries on one connection without a transaction: first the header, then its
            // items in id order, which is the order they were inserted.
            using (var conn = Database.GetConnection())
            {
                conn.Open();

                Sale sale = null;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT id, sale_no, subtotal, discount, tax_total, total, payment_type,
       cash_received, cash_change, payment_breakdown, is_return, original_sale_id, customer_id, user_id, shift_id, created_at,
       COALESCE(is_voided,0), voided_at, voided_by
FROM sales WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@id", id);
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Index 16 is the COALESCE column, so a NULL is_voided reads as false.
                        // voided_at and voided_by are kept as the raw text.
                        if (reader.Read())
                        {
                            sale = new Sale
                            {
                                Id = Convert.ToInt64(reader.GetValue(0)),
                                SaleNo = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                Subtotal = Convert.ToDecimal(reader.GetValue(2)),
                                Discount = Convert.ToDecimal(reader.GetValue(3)),
                                TaxTotal = Convert.ToDecimal(reader.GetValue(4)),
                                Total = Convert.ToDecimal(reader.GetValue(5)),
                                PaymentType = (PaymentType)Convert.ToInt32(reader.GetValue(6)),
                                CashReceived = Convert.ToDecimal(reader.GetValue(7)),
                                CashChange = Convert.ToDecimal(reader.GetValue(8)),
                                PaymentBreakdown = reader.IsDBNull(9) ? null : reader.GetString(9),
                                IsReturn = Convert.ToInt32(reader.GetValue(10)) == 1,
                                OriginalSaleId = reader.IsDBNull(11) ? (long?)null : Convert.ToInt64(reader.GetValue(11)),
                                CustomerId = reader.IsDBNull(12) ? (long?)null : Convert.ToInt64(reader.GetValue(12)),
                                UserId = reader.IsDBNull(13) ? (long?)null : Convert.ToInt64(reader.GetValue(13)),
                                ShiftId = reader.IsDBNull(14) ? (long?)null : Convert.ToInt64(reader.GetValue(14)),
                                CreatedAt = DateTime.Parse(reader.GetString(15)),
                                IsVoided = Convert.ToInt32(reader.GetValue(16)) == 1,
                                VoidedAt = reader.IsDBNull(17) ? null : reader.GetString(17),
                                VoidedBy = reader.IsDBNull(18) ? null : reader.GetString(18)
                            };
                        }
                    }
                }
                // When no header row exists, null is returned before the items query runs.
                if (sale == null) return null;

                using (var cmd = conn.CreateCommand())
                {
                    // line_total is not read back from sale_items, so LineTotal is not filled from
                    // the table here.
                    cmd.CommandText = @"
SELECT id, product_id, name, unit_type, quantity, unit_price, unit_cost, tax_rate, line_discount
FROM sale_items WHERE sale_id=@sid ORDER BY id;";
                    cmd.Parameters.AddWithValue("@sid", id);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Lines of a return receipt load with the negative quantities they
                            // were stored with.
                            sale.Items.Add(new SaleItem
                            {
                                Id = Convert.ToInt64(reader.GetValue(0)),
                                ProductId = reader.IsDBNull(1) ? (long?)null : Convert.ToInt64(reader.GetValue(1)),
                                Name = reader.GetString(2),
                                UnitType = (UnitType)Convert.ToInt32(reader.GetValue(3)),
                                Quantity = Convert.ToDecimal(reader.GetValue(4)),
                                UnitPrice = Convert.ToDecimal(reader.GetValue(5)),
                                UnitCost = Convert.ToDecimal(reader.GetValue(6)),
                                TaxRate = Convert.ToDecimal(reader.GetValue(7)),
                                LineDiscount = Convert.ToDecimal(reader.GetValue(8))
                            });
                        }
                    }
                }
                return sale;
            }
        }

        /// <summary>
        /// Maps each item id of the original sale to the quantity already returned for it. It does
        /// this by matching the original lines against the summed lines of all return receipts
        /// linked through original_sale_id. Matching uses product id plus name, because the return
        /// lines SaveReturn writes don't refer to the original item row.
        /// </summary>
        public Dictionary<long, decimal> ReturnedQtyByItem(long originalSaleId)
        {
            var result = new Dictionary<long, decimal>();
            using (var conn = Database.GetConnection())
            {
                conn.Open();

                // 1) Orijinal satışın kalemlerini oku.
                var origItems = new List<SaleItem>();
                using (var cmd = conn.CreateCommand())
                {
                    // Ordering by id makes step 3 fill earlier lines first when one product
                    // appears on several lines.
                    cmd.CommandText = "SELECT id, product_id, name, quantity FROM sale_items WHERE sale_id=@sid ORDER BY id;";
                    cmd.Parameters.AddWithValue("@sid", originalSaleId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            origItems.Add(new SaleItem
                            {
                                Id = Convert.ToInt64(reader.GetValue(0)),
                                ProductId = reader.IsDBNull(1) ? (long?)null : Convert.ToInt64(reader.GetValue(1)),
                                Name = reader.GetString(2),
                                Quantity = Convert.ToDecimal(reader.GetValue(3))
                            });
                        }
                    }
                }

                // 2) Bu satışa bağlı iadelerde (is_return=1) ilgili kalemlerin miktarlarını topla.
                //    Iade satırları (SaveReturn) negatif quantity ile kaydediliyor: -SUM(quantity) = iade edilen toplam adet.
                //    Anahtar: product_id (NULL ise '-') + '|' + ad.
                var returnedByKey = new Dictionary<string, decimal>();
                using (var cmd = conn.CreateCommand())
                {
                    // Grouping by product_id and name adds up every return of the same item.
                    // Quantities of -1 on one return receipt and -2 on another give 3.
                    cmd.CommandText = @"
SELECT si.product_id, si.name, COALESCE(SUM(-si.quantity),0) AS qty
FROM sale_items si
JOIN sales s ON s.id = si.sale_id
WHERE s.is_return=1 AND s.original_sale_id=@orig
GROUP BY si.product_id, si.name;";
                    cmd.Parameters.AddWithValue("@orig", originalSaleId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // This key must be built exactly as in step 3. Product 7 named "Tea"
                            // becomes "p:7|Tea", and a line without a product becomes "p:-|Tea".
                            var key = (reader.IsDBNull(0) ? "p:-" : "p:" + Convert.ToInt64(reader.GetValue(0))) + "|" + reader.GetString(1);
                            returnedByKey[key] = Convert.ToDecimal(reader.GetValue(2));
                        }
                    }
                }

                // 3) Her orijinal kalem için iade edilmiş toplam adeti bul; yoksa 0.
                //    Aynı ürün birden çok satırdaysa toplam, satırlara sırayla (en çok satılan kadar) dağıtılır.
                foreach (var oi in origItems)
                {
                    var key = (oi.ProductId.HasValue ? "p:" + oi.ProductId.Value : "p:-") + "|" + oi.Name;
                    // Example: the sale has two lines of product 7 with quantities 3 and 2, and 4
                    // were returned. The first line gets min(4,3)=3 and the remainder falls to 1;
                    // the second gets min(1,2)=1. With no matching key, q is left at 0, the line
                    // gets 0, and 0 is stored under that key, so later lines with that key also
                    // get 0.
                    result[oi.Id] = returnedByKey.TryGetValue(key, out var q) ? Math.Min(q, oi.Quantity) : 0m;
                    // Subtracting what this line received carries the rest to the next line with
                    // the same key, so the amounts handed out never exceed the returned total.
                    returnedByKey[key] = q - result[oi.Id];
                }
            }
            // Every item id of the original sale is present in the result; a sale id with no items
            // yields an empty dictionary.
            return result;
        }

        /// <summary>
        /// Marks a sale as voided and puts its tracked stock back, in one transaction. The sale and
        /// its items stay in the tables: DailySummary then leaves the sale out, and List still
        /// shows it with IsVoided set.
        /// </summary>
        public void Void(long saleId, string voidedBy)
        {
            using (var conn = Database.GetConnection())
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        // One timestamp is used for voided_at and for every stock movement written
                        // here.
                        var now = DateTime.Now.ToString(Database.DateFormat);

                        // Satışı doğrula: var mı / zaten iptal mi / iade fişi mi?
                        string saleNo;
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            // The EXISTS column tells whether any return receipt points at this
                            // sale. The checks run in order (not found, already voided, is a
                            // return, has a return); the first that applies throws, and the catch
                            // rolls back.
                            cmd.CommandText = "SELECT sale_no, COALESCE(is_voided,0), is_return, EXISTS(SELECT 1 FROM sales r WHERE r.is_return=1 AND r.original_sale_id=sales.id) FROM sales WHERE id=@id;";
                            cmd.Parameters.AddWithValue("@id", saleId);
                            using (var reader = cmd.ExecuteReader())
                            {
                                if (!reader.Read())
                                    throw new InvalidOperationException("Satış bulunamadı (#" + saleId + ").");
                                saleNo = reader.IsDBNull(0) ? "" : reader.GetString(0);
                                if (Convert.ToInt32(reader.GetValue(1)) == 1)
                                    throw new InvalidOperationException("Bu satış zaten iptal edilmiş.");
                                if (Convert.ToInt32(reader.GetValue(2)) == 1)
                                    throw new InvalidOperationException("İade fişi iptal edilemez.");
                                // A sale with a return can't be voided, because the return already
                                // added its quantities back to stock and voiding would add back
                                // the full sold quantities a second time.
                                if (Convert.ToInt32(reader.GetValue(3)) == 1)
                                    throw new InvalidOperationException("Bu satışın iadesi var — iptal edilemez.");
                            }
                        }

                        // İptal işaretle.
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            cmd.CommandText = "UPDATE sales SET is_voided=1, voided_at=@at, voided_by=@by WHERE id=@id;";
                            cmd.Parameters.AddWithValue("@at", now);
                            // voidedBy may be null, which is stored as SQL NULL.
                            cmd.Parameters.AddWithValue("@by", (object)voidedBy ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@id", saleId);
                            cmd.ExecuteNonQuery();
                        }

                        // Stok iadesi: ürün takipli her kalem geri eklenir.
                        var sold = new List<SaleItem>();
                        // Only lines with a product id are read, the same lines Save took stock
                        // from. They are collected into a list so the reader is disposed before
                        // the update commands run.
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            cmd.CommandText = "SELECT product_id, quantity, unit_cost FROM sale_items WHERE sale_id=@sid AND product_id IS NOT NULL;";
                            cmd.Parameters.AddWithValue("@sid", saleId);
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    sold.Add(new SaleItem
                                    {
                                        ProductId = Convert.ToInt64(reader.GetValue(0)),
                                        Quantity = Convert.ToDecimal(reader.GetValue(1)),
                                        UnitCost = Convert.ToDecimal(reader.GetValue(2))
                                    });
                                }
                            }
                        }

                        foreach (var item in sold)
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                // Adds back exactly the sold quantity: a 2.5 line restores 2.5,
                                // undoing the decrease made in Save.
                                cmd.CommandText = "UPDATE products SET stock = stock + @q WHERE id=@id;";
                                cmd.Parameters.AddWithValue("@q", item.Quantity);
                                cmd.Parameters.AddWithValue("@id", item.ProductId.Value);
                                cmd.ExecuteNonQuery();
                            }
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                cmd.CommandText = @"
INSERT INTO stock_movements (product_id, movement_type, quantity, unit_cost, note, created_at)
VALUES (@id,@type,@q,@cost,@note,@created);";
                                cmd.Parameters.AddWithValue("@id", item.ProductId.Value);
                                // The reversal is logged as ReturnToStock with a positive quantity
                                // and the receipt number in the note, the same movement type
                                // SaveReturn uses.
                                cmd.Parameters.AddWithValue("@type", (int)StockMovementType.ReturnToStock);
                                cmd.Parameters.AddWithValue("@q", item.Quantity);
                                cmd.Parameters.AddWithValue("@cost", item.UnitCost);
                                cmd.Parameters.AddWithValue("@note", "Satış iptal (#" + saleNo + ")");
                                cmd.Parameters.AddWithValue("@created", now);
                                cmd.ExecuteNonQuery();
                            }
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        // Any failure, including the check exceptions above, discards the void
                        // flag and the stock changes before the exception reaches the caller.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Switches a sale between Cash and Card after checks, in one transaction.
        /// </summary>
        public void ChangePaymentType(long saleId, PaymentType newType)
        {
            // This check runs before a connection is opened, so an unsupported target type does no
            // database work.
            if (newType != PaymentType.Cash && newType != PaymentType.Card)
                throw new InvalidOperationException("Yalnız Nakit ↔ Kart düzeltmesi desteklenir.");

            using (var conn = Database.GetConnection())
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        decimal total;
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            cmd.CommandText = @"
SELECT total, payment_type, COALESCE(is_voided,0), is_return,
       EXISTS(SELECT 1 FROM sales r WHERE r.is_return=1 AND r.original_sale_id=sales.id)
FROM sales WHERE id=@id;";
                            cmd.Parameters.AddWithValue("@id", saleId);
                            using (var reader = cmd.ExecuteReader())
                            {
                                if (!reader.Read())
                                    throw new InvalidOperationException("Satış bulunamadı (#" + saleId + ").");

                                // The total is read before the checks so the update below can set
                                // cash_received without a second query.
                                total = Convert.ToDecimal(reader.GetValue(0));
                                var current = (PaymentType)Convert.ToInt32(reader.GetValue(1));
                                if (Convert.ToInt32(reader.GetValue(2)) == 1)
                                    throw new InvalidOperationException("İptal edilmiş satışta ödeme tipi düzeltilemez.");
                                if (Convert.ToInt32(reader.GetValue(3)) == 1)
                                    throw new InvalidOperationException("İade fişinde ödeme tipi düzeltilemez.");
                                // The update below clears payment_breakdown, so only sales paid
                                // purely by Cash or Card are accepted.
                                if (current != PaymentType.Cash && current != PaymentType.Card)
                                    throw new InvalidOperationException("Bu satışın ödeme tipi Nakit/Kart değil — içerik düzeltme kullanın.");
                                // Asking for the current type throws rather than running an update
                                // that would change nothing.
                                if (current == newType)
                                    throw new InvalidOperationException("Satış zaten bu ödeme tipinde.");
                                if (Convert.ToInt32(reader.GetValue(4)) == 1)
                                    throw new InvalidOperationException("Bu satışın iadesi var — ödeme tipi düzeltilemez.");
                            }
                        }

                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            // Cash stores the total as received with zero change; Card stores 0
                            // received. A 250.00 card sale switched to cash ends with
                            // cash_received 250.00 and cash_change 0.
                            cmd.CommandText = @"
UPDATE sales SET payment_type=@p, cash_received=@cr, cash_change=0, payment_breakdown=NULL
WHERE id=@id;";
                            cmd.Parameters.AddWithValue("@p", (int)newType);
                            cmd.Parameters.AddWithValue("@cr", newType == PaymentType.Cash ? total : 0m);
                            cmd.Parameters.AddWithValue("@id", saleId);
                            cmd.ExecuteNonQuery();
                        }

                        // Commit follows the single update; any check that throws is caught below
                        // and rolled back.
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Records a return against an existing sale and adds returned tracked stock back. It
        /// writes a new sales row with negative amounts and negative item lines, then an audit
        /// entry. The original sale row is not read here; originalSaleId is stored only as the
        /// link.
        /// </summary>
        public long SaveReturn(long originalSaleId, IList<ReturnLine> returnLines, PaymentType paymentType, decimal refundCash, string note)
        {
            // A null or empty list throws before a connection opens. Lines with zero or negative
            // ReturnQty pass this check but are skipped in both loops below.
            if (returnLines == null || returnLines.Count == 0)
                throw new InvalidOperationException("Iade edilecek kalem yok.");

            using (var conn = Database.GetConnection())
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        var now = DateTime.Now.ToString(Database.DateFormat);

                        // Toplamları hesapla (kaleme göre KDV oranı — bedelden KDV ayrıştırması).
                        decimal subtotal = 0, taxTotal = 0, totalAbs = 0;
                        // Prices include tax, so tax is taken out of the rounded line rather than
                        // added to it. Example: 2 × 59.00 = 118.00 at rate 18 gives 118.00 −
                        // 118.00/1.18 = 18.00 tax and a 100.00 subtotal. Each line is rounded to 2
                        // decimals before summing, so the header total equals the sum of the
                        // stored lines.
                        foreach (var rl in returnLines)
                        {
                            if (rl.ReturnQty <= 0) continue;
                            var line = Math.Round(rl.ReturnQty * rl.UnitPrice, 2);
                            var tax = rl.TaxRate > 0
                                ? Math.Round(line - (line / (1m + rl.TaxRate / 100m)), 2)
                                : 0m;
                            totalAbs += line;
                            taxTotal += tax;
                            subtotal += line - tax;
                        }

                        // Throws when every line was skipped or priced at zero, before any row is
                        // written.
                        if (totalAbs <= 0)
                            throw new InvalidOperationException("Iade tutari sifir.");

                        // Iade satisini negatif olarak kaydet.
                        long returnSaleId;
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            cmd.CommandText = @"
INSERT INTO sales (sale_no, subtotal, discount, tax_total, total, payment_type, cash_received, cash_change, payment_breakdown, is_return, original_sale_id, user_id, shift_id, created_at)
VALUES (@no,@sub,0,@tax,@total,@pay,@cashRecv,0,NULL,1,@orig,@user,@shift,@created);
SELECT last_insert_rowid();";
                            // The receipt number is built from the current local time to whole
                            // seconds.
                            cmd.Parameters.AddWithValue("@no", "IADE-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                            // All amounts are stored negated, so summing sales rows nets returns
                            // against sales. cash_received holds the refunded cash as a negative
                            // number, and discount and change are fixed at 0 in the SQL.
                            cmd.Parameters.AddWithValue("@sub", -subtotal);
                            cmd.Parameters.AddWithValue("@tax", -taxTotal);
                            cmd.Parameters.AddWithValue("@total", -totalAbs);
                            cmd.Parameters.AddWithValue("@pay", (int)paymentType);
                            cmd.Parameters.AddWithValue("@cashRecv", -refundCash);
                            cmd.Parameters.AddWithValue("@orig", originalSaleId);
                            // Unlike Save, user and shift always come from the session here.
                            var userId = Session.CurrentUser?.Id;
                            cmd.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                            var shiftId = Session.CurrentShift?.Id;
                            cmd.Parameters.AddWithValue("@shift", shiftId.HasValue ? (object)shiftId.Value : DBNull.Value);
                            cmd.Parameters.AddWithValue("@created", now);
                            returnSaleId = (long)cmd.ExecuteScalar();
                        }

                        // Iade kalemlerini kaydet ve stogu geri ekle.
                        foreach (var rl in returnLines)
                        {
                            // This uses the same skip rule as the totals loop, so the lines
                            // written add up to the totals stored on the header.
                            if (rl.ReturnQty <= 0) continue;

                            var lineTotal = Math.Round(rl.ReturnQty * rl.UnitPrice, 2);

                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                cmd.CommandText = @"
INSERT INTO sale_items (sale_id, product_id, name, unit_type, quantity, unit_price, unit_cost, tax_rate, line_total)
VALUES (@sid,@pid,@name,@unit,@qty,@price,@cost,@tax,@line);";
                                cmd.Parameters.AddWithValue("@sid", returnSaleId);
                                cmd.Parameters.AddWithValue("@pid", rl.ProductId.HasValue ? (object)rl.ProductId.Value : DBNull.Value);
                                cmd.Parameters.AddWithValue("@name", rl.Name);
                                cmd.Parameters.AddWithValue("@unit", (int)rl.UnitType);
                                // Quantity and line total are stored negative, and
                                // ReturnedQtyByItem negates the summed quantity to get returned
                                // units. line_discount is not set by this insert.
                                cmd.Parameters.AddWithValue("@qty", -rl.ReturnQty);
                                cmd.Parameters.AddWithValue("@price", rl.UnitPrice);
                                cmd.Parameters.AddWithValue("@cost", rl.UnitCost);
                                cmd.Parameters.AddWithValue("@tax", rl.TaxRate);
                                cmd.Parameters.AddWithValue("@line", -lineTotal);
                                cmd.ExecuteNonQuery();
                            }

                            // Urun takipliyse stogu geri ekle.
                            if (rl.ProductId.HasValue)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.Transaction = transaction;
                                    cmd.CommandText = "UPDATE products SET stock = stock + @q WHERE id=@id;";
                                    // Stock grows by the returned quantity, undoing that part of
                                    // the decrease made when the sale was saved.
                                    cmd.Parameters.AddWithValue("@q", rl.ReturnQty);
                                    cmd.Parameters.AddWithValue("@id", rl.ProductId.Value);
                                    cmd.ExecuteNonQuery();
                                }
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.Transaction = transaction;
                                    cmd.CommandText = @"
INSERT INTO stock_movements (product_id, movement_type, quantity, unit_cost, note, created_at)
VALUES (@id,@type,@q,@cost,@note,@created);";
                                    cmd.Parameters.AddWithValue("@id", rl.ProductId.Value);
                                    cmd.Parameters.AddWithValue("@type", (int)StockMovementType.ReturnToStock);
                                    cmd.Parameters.AddWithValue("@q", rl.ReturnQty);
                                    cmd.Parameters.AddWithValue("@cost", rl.UnitCost);
                                    // The note carries the original sale's id, not its receipt
                                    // number.
                                    cmd.Parameters.AddWithValue("@note", "Iade (Satis #" + originalSaleId + ")");
                                    cmd.Parameters.AddWithValue("@created", now);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }

                        transaction.Commit();

                        // The audit entry is written after commit, so it describes a return that
                        // is already stored. The line count covers every line passed in, skipped
                        // ones included, and the amount shown is refundCash, not the computed
                        // total.
                        Audit.Log("iade",
                            "İade #" + returnSaleId + " (Satış #" + originalSaleId + "), " + returnLines.Count + " kalem, " + Helpers.Money(refundCash), null);

                        return returnSaleId;
                    }
                    catch
                    {
                        // Any failure before commit throws away the header, the lines and the
                        // stock changes together.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }
    }
}
