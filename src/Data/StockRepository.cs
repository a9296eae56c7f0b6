/*
 * Keeps product stock levels in products.stock and logs each change as a stock_movements row.
 * AddDelta applies a signed quantity and SetStock sets an absolute count. Both run the products
 * update and InsertMovement inside one transaction on one connection, so the new level and its log
 * entry are committed together or, if anything throws before Commit, dropped together. LowStock,
 * StockValue and Movements are read-only reports, with TypeLabel turning stored movement type
 * numbers into display text.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using EsnafKasa.Models;

namespace EsnafKasa.Data
{
    /// <summary>
    /// One line of the Movements report; Day holds the raw created_at text and Type the label from
    /// TypeLabel.
    /// </summary>
    public class StockMovementRow
    {
        public string Day, Product, Type, Note; public decimal Qty;
    }

    /// <summary>
    /// One line of the LowStock report; Unit holds display text chosen from unit_type.
    /// </summary>
    public class LowStockRow
    {
        public string Name; public decimal Stock; public string Unit;
    }

    public class StockRepository
    {
        /// <summary>Stok miktarina ekler/cikarir + movement kaydi. Mal girisi pozitif, fire/sayim negatif.</summary>
        public void AddDelta(long productId, StockMovementType type, decimal signedQty, string note)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var tx = con.BeginTransaction())
                {
                    string now = DateTime.Now.ToString(Database.DateFormat);
                    // 1) products.stock guncelle
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // The increment is done in SQL from the current column value, and
                        // signedQty is applied as given: positive raises stock, negative lowers
                        // it, and no lower bound is checked here.
                        cmd.CommandText = "UPDATE products SET stock = stock + @q WHERE id=@id;";
                        cmd.Parameters.AddWithValue("@q", signedQty);
                        cmd.Parameters.AddWithValue("@id", productId);
                        cmd.ExecuteNonQuery();
                    }
                    // 2) stock_movements
                    InsertMovement(con, tx, productId, type, signedQty, note, now);
                    // Commit makes the stock update and the movement row visible together; leaving
                    // the using block without it discards both.
                    tx.Commit();
                }
            }
        }

        /// <summary>Sayim: stok mutlak bir degere ayarlanir (fark hesaplanir, movement olarak kaydedilir).</summary>
        public void SetStock(long productId, decimal newStock, string note = null)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var tx = con.BeginTransaction())
                {
                    string now = DateTime.Now.ToString(Database.DateFormat);
                    decimal oldStock;
                    // The old value is read inside the same transaction, so the logged difference
                    // is measured against the value actually being replaced.
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "SELECT stock FROM products WHERE id=@id;";
                        cmd.Parameters.AddWithValue("@id", productId);
                        oldStock = Convert.ToDecimal(cmd.ExecuteScalar());
                    }
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "UPDATE products SET stock=@s WHERE id=@id;";
                        cmd.Parameters.AddWithValue("@s", newStock);
                        cmd.Parameters.AddWithValue("@id", productId);
                        cmd.ExecuteNonQuery();
                    }
                    // The movement records the difference, not the new level, and is always typed
                    // Adjustment: counting 9 where 12 was stored logs -3. The note shows both
                    // quantities formatted by Helpers.Qty, with ' | ' and the caller's note
                    // appended only when that note is not blank.
                    decimal diff = newStock - oldStock;
                    string movementNote = "Sayim: " + Helpers.Qty(oldStock) + " -> " + Helpers.Qty(newStock) + (string.IsNullOrWhiteSpace(note) ? "" : " | " + note);
                    InsertMovement(con, tx, productId, StockMovementType.Adjustment, diff, movementNote, now);
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Must be given the caller's open connection and transaction so the log row commits or
        /// rolls back with the stock change. A null note is stored as NULL, and the type is stored
        /// as its integer value.
        /// </summary>
        private void InsertMovement(SqliteConnection con, SqliteTransaction tx, long productId,
            StockMovementType type, decimal qty, string note, string now)
        {
            using (var cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
INSERT INTO stock_movements (product_id, movement_type, quantity, note, created_at)
VALUES (@id,@type,@q,@note,@created);";
                cmd.Parameters.AddWithValue("@id", productId);
                cmd.Parameters.AddWithValue("@type", (int)type);
                cmd.Parameters.AddWithValue("@q", qty);
                cmd.Parameters.AddWithValue("@note", (object)note ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@created", now);
                cmd.ExecuteNonQuery();
            }
        }

        public List<LowStockRow> LowStock(decimal threshold)
        {
            var list = new List<LowStockRow>();
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // Lists only active products; the threshold is inclusive, so stock equal to it
                    // counts, and the lowest stock comes first. Unit is 'kg' for UnitType.Weight
                    // and 'adet' for every other unit type.
                    cmd.CommandText = "SELECT name, stock, unit_type FROM products WHERE is_active=1 AND stock<=@th ORDER BY stock ASC;";
                    cmd.Parameters.AddWithValue("@th", threshold);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            list.Add(new LowStockRow
                            {
                                Name = r.GetString(0),
                                Stock = Convert.ToDecimal(r.GetValue(1)),
                                Unit = (UnitType)Convert.ToInt32(r.GetValue(2)) == UnitType.Weight ? "kg" : "adet"
                            });
                }
            }
            return list;
        }

        /// <summary>Toplam stok degeri (aktif urunlerin stok_miktari * fiyatlari) — envanter degeri.</summary>
        public decimal StockValue()
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // Sums stock*price over active products; COALESCE returns 0 when there are
                    // none.
                    cmd.CommandText = "SELECT COALESCE(SUM(stock*price),0) FROM products WHERE is_active=1;";
                    return Convert.ToDecimal(cmd.ExecuteScalar());
                }
            }
        }

        public List<StockMovementRow> Movements(DateTime from, DateTime to)
        {
            var list = new List<StockMovementRow>();
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // Covers whole days from the start of from to 23:59:59 of to, compared as text
                    // against created_at, and returns at most the 500 newest rows. The LEFT JOIN
                    // keeps movements whose product row is gone and names them '(silinmis)'; a
                    // NULL note becomes an empty string.
                    cmd.CommandText = @"
SELECT m.created_at, COALESCE(p.name,'(silinmis)'), m.movement_type, m.quantity, m.note
FROM stock_movements m LEFT JOIN products p ON p.id=m.product_id
WHERE m.created_at>=@from AND m.created_at<=@to
ORDER BY m.created_at DESC LIMIT 500;";
                    cmd.Parameters.AddWithValue("@from", from.ToString("yyyy-MM-dd") + " 00:00:00");
                    cmd.Parameters.AddWithValue("@to", to.ToString("yyyy-MM-dd") + " 23:59:59");
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            list.Add(new StockMovementRow
                            {
                                Day = r.GetString(0),
                                Product = r.GetString(1),
                                Type = TypeLabel(Convert.ToInt32(r.GetValue(2))),
                                Qty = Convert.ToDecimal(r.GetValue(3)),
                                Note = r.IsDBNull(4) ? "" : r.GetString(4)
                            });
                }
            }
            return list;
        }

        /// <summary>
        /// Any number outside the five listed movement types is shown as '?'.
        /// </summary>
        private static string TypeLabel(int t)
        {
            switch ((StockMovementType)t)
            {
                case StockMovementType.Purchase: return "Mal Girisi";
                case StockMovementType.Sale: return "Satis";
                case StockMovementType.Adjustment: return "Sayim/Duzeltme";
                case StockMovementType.Waste: return "Fire";
                case StockMovementType.ReturnToStock: return "Iade/Iptal Girisi";
                default: return "?";
            }
        }
    }
}
