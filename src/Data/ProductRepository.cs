using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using EsnafKasa.Models;

namespace EsnafKasa.Data
{
    public class ProductRepository : IProductRepository
    {
        // Görsel (image) listelerde taşınmaz; GetImage ile ayrı okunur.
        private const string SelectCols =
            "id, barcode, plu, stok_no, name, aciklama, category, unit_type, price, tax_rate, stock, cost_price, min_stock, " +
            "is_active, online_id, is_online, is_pinned, pin_order, is_demo, created_at, " +
            "fiyat2, fiyat3, fiyat4, fiyat5, fiyat6, fiyat7, fiyat8, fiyat9, fiyat10";

        /// <summary>
        /// Maps one row by column position, so it relies on the exact order of SelectCols. The
        /// image column is never read here. CreatedAt is parsed back from the text that Insert
        /// writes.
        /// </summary>
        private static Product Read(SqliteDataReader r)
        {
            var p = new Product
            {
                Id = Convert.ToInt64(r.GetValue(0)),
                Barcode = r.IsDBNull(1) ? null : r.GetString(1),
                Plu = r.IsDBNull(2) ? null : r.GetString(2),
                StokNo = r.IsDBNull(3) ? null : r.GetString(3),
                Name = r.GetString(4),
                Aciklama = r.IsDBNull(5) ? null : r.GetString(5),
                Category = r.IsDBNull(6) ? null : r.GetString(6),
                UnitType = (UnitType)Convert.ToInt32(r.GetValue(7)),
                Price = Convert.ToDecimal(r.GetValue(8)),
                TaxRate = Convert.ToDecimal(r.GetValue(9)),
                Stock = Convert.ToDecimal(r.GetValue(10)),
                CostPrice = Convert.ToDecimal(r.GetValue(11)),
                MinStock = Convert.ToDecimal(r.GetValue(12)),
                IsActive = Convert.ToInt32(r.GetValue(13)) == 1,
                OnlineId = r.IsDBNull(14) ? null : r.GetString(14),
                IsOnline = Convert.ToInt32(r.GetValue(15)) == 1,
                IsPinned = Convert.ToInt32(r.GetValue(16)) == 1,
                PinOrder = Convert.ToInt32(r.GetValue(17)),
                IsDemo = Convert.ToInt32(r.GetValue(18)) == 1,
                CreatedAt = DateTime.Parse(r.GetString(19))
            };
            // Levels 2..10 sit at reader positions 20..28 (for example, level 2 is 18+2=20,
            // fiyat2). Any column added before fiyat2 in SelectCols shifts every level.
            for (int lvl = 2; lvl <= 10; lvl++) p.SetPrice(lvl, Convert.ToDecimal(r.GetValue(18 + lvl)));
            return p;
        }

        private static void Bind(SqliteCommand cmd, Product p)
        {
            // Blank or whitespace-only codes and category are stored as NULL and other values are
            // trimmed, so an empty code can never match in FindByCode or FindByStokNo.
            cmd.Parameters.AddWithValue("@barcode", string.IsNullOrWhiteSpace(p.Barcode) ? (object)DBNull.Value : p.Barcode.Trim());
            cmd.Parameters.AddWithValue("@plu", string.IsNullOrWhiteSpace(p.Plu) ? (object)DBNull.Value : p.Plu.Trim());
            cmd.Parameters.AddWithValue("@stokno", string.IsNullOrWhiteSpace(p.StokNo) ? (object)DBNull.Value : p.StokNo.Trim());
            // Name is never written as NULL because Read calls GetString on it without a null
            // check.
            cmd.Parameters.AddWithValue("@name", p.Name ?? "");
            // The description is stored as given, without trimming, and null becomes NULL.
            cmd.Parameters.AddWithValue("@aciklama", (object)p.Aciklama ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@category", string.IsNullOrWhiteSpace(p.Category) ? (object)DBNull.Value : p.Category.Trim());
            cmd.Parameters.AddWithValue("@unit", (int)p.UnitType);
            cmd.Parameters.AddWithValue("@price", p.Price);
            cmd.Parameters.AddWithValue("@tax", p.TaxRate);
            cmd.Parameters.AddWithValue("@stock", p.Stock);
            cmd.Parameters.AddWithValue("@cost", p.CostPrice);
            cmd.Parameters.AddWithValue("@min", p.MinStock);
            cmd.Parameters.AddWithValue("@active", p.IsActive ? 1 : 0);
            cmd.Parameters.AddWithValue("@onlineid", (object)p.OnlineId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@online", p.IsOnline ? 1 : 0);
            cmd.Parameters.AddWithValue("@demo", p.IsDemo ? 1 : 0);
            // Binds @f2..@f10 to match the fiyat2..fiyat10 placeholders in the INSERT and UPDATE
            // text.
            for (int lvl = 2; lvl <= 10; lvl++) cmd.Parameters.AddWithValue("@f" + lvl, p.GetPrice(lvl));
        }

        public long Insert(Product p)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // A pinned new product goes to the end of the pin order: MAX over all rows,
                    // including inactive ones, plus 1. If the largest pin_order is 3, it gets 4.
                    // An unpinned product gets 0.
                    cmd.CommandText = @"
INSERT INTO products (barcode, plu, stok_no, name, aciklama, category, unit_type, price, tax_rate, stock, cost_price, min_stock,
    is_active, online_id, is_online, is_demo, is_pinned, pin_order, image, created_at,
    fiyat2, fiyat3, fiyat4, fiyat5, fiyat6, fiyat7, fiyat8, fiyat9, fiyat10)
VALUES (@barcode,@plu,@stokno,@name,@aciklama,@category,@unit,@price,@tax,@stock,@cost,@min,
    @active,@onlineid,@online,@demo,@pinned,
    CASE WHEN @pinned=1 THEN (SELECT COALESCE(MAX(pin_order),0)+1 FROM products) ELSE 0 END,
    @image,@created,@f2,@f3,@f4,@f5,@f6,@f7,@f8,@f9,@f10);
SELECT last_insert_rowid();";
                    Bind(cmd, p);
                    // @pinned, @image and @created are used only by INSERT, so they are bound here
                    // rather than in Bind.
                    cmd.Parameters.AddWithValue("@pinned", p.IsPinned ? 1 : 0);
                    cmd.Parameters.AddWithValue("@image", (object)p.Image ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString(Database.DateFormat));
                    // last_insert_rowid comes back as a 64-bit integer. The new id is also written
                    // into the passed object.
                    p.Id = (long)cmd.ExecuteScalar();
                    return p.Id;
                }
            }
        }

        /// <summary>Kartı günceller; stok, sabitleme ve görsel ayrı yönetilir (StockRepository, SetPinned, SetImage).</summary>
        public void Update(Product p)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // Stock, pin state, pin order, image and created_at are left unchanged by this
                    // statement.
                    cmd.CommandText = @"
UPDATE products SET barcode=@barcode, plu=@plu, stok_no=@stokno, name=@name, aciklama=@aciklama, category=@category,
    unit_type=@unit, price=@price, tax_rate=@tax, cost_price=@cost, min_stock=@min, is_active=@active,
    online_id=@onlineid, is_online=@online, is_demo=@demo,
    fiyat2=@f2, fiyat3=@f3, fiyat4=@f4, fiyat5=@f5, fiyat6=@f6, fiyat7=@f7, fiyat8=@f8, fiyat9=@f9, fiyat10=@f10
WHERE id=@id;";
                    Bind(cmd, p);
                    cmd.Parameters.AddWithValue("@id", p.Id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void SoftDelete(long id)
        {
            // The row is kept so that existing references still resolve. Clearing is_pinned drops
            // it from GetPinned, while pin_order is left as it was.
            Exec("UPDATE products SET is_active=0, is_pinned=0 WHERE id=@id;", id);
        }

        public int DeleteDemo()
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // Physically removes every demo row, active or not, and returns the number of
                    // rows deleted.
                    cmd.CommandText = "DELETE FROM products WHERE is_demo=1;";
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        public int CountDemo()
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM products WHERE is_demo=1;";
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        public bool DemoExistsByOnlineId(string onlineId)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM products WHERE is_demo=1 AND online_id=@o;";
                    // A null id is compared as an empty string. Rows whose online_id is NULL never
                    // match.
                    cmd.Parameters.AddWithValue("@o", onlineId ?? "");
                    return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
                }
            }
        }

        public List<Product> All(bool onlyActive = true)
        {
            // SQLite NOCASE folds only ASCII letters, so letters such as Ç or İ sort by their code
            // value.
            return Query("SELECT " + SelectCols + " FROM products" + (onlyActive ? " WHERE is_active=1" : "") +
                         " ORDER BY name COLLATE NOCASE;", null, null);
        }

        /// <summary>Barkod veya PLU ile (bulunamazsa stok no ile) aktif ürün.</summary>
        public Product FindByCode(string code)
        {
            code = (code ?? "").Trim();
            if (code.Length == 0) return null;
            // When one code matches both a barcode and a PLU, the barcode match wins; ties go to
            // the lowest id. Stock number is tried only when neither matches.
            var list = Query("SELECT " + SelectCols + " FROM products WHERE is_active=1 AND (barcode=@c OR plu=@c)" +
                             " ORDER BY (barcode=@c) DESC, id LIMIT 1;", "@c", code);
            return list.Count > 0 ? list[0] : FindByStokNo(code);
        }

        public Product FindByStokNo(string stokNo)
        {
            stokNo = (stokNo ?? "").Trim();
            if (stokNo.Length == 0) return null;
            var list = Query("SELECT " + SelectCols + " FROM products WHERE is_active=1 AND stok_no=@s ORDER BY id LIMIT 1;", "@s", stokNo);
            return list.Count > 0 ? list[0] : null;
        }

        public List<Product> GetPinned()
        {
            return Query("SELECT " + SelectCols + " FROM products WHERE is_pinned=1 AND is_active=1 ORDER BY pin_order, id;", null, null);
        }

        public void SetPinned(long id, bool pinned)
        {
            // The is_pinned=0 condition makes pinning an already pinned product a no-op, so it
            // keeps its place. Unpinning resets pin_order to 0.
            Exec(pinned
                ? "UPDATE products SET is_pinned=1, pin_order=(SELECT COALESCE(MAX(pin_order),0)+1 FROM products) WHERE id=@id AND is_pinned=0;"
                : "UPDATE products SET is_pinned=0, pin_order=0 WHERE id=@id;", id);
        }

        public byte[] GetImage(long id)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "SELECT image FROM products WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@id", id);
                    object v = cmd.ExecuteScalar();
                    // Null both when the id does not exist and when the product has no image.
                    return (v == null || v == DBNull.Value) ? null : (byte[])v;
                }
            }
        }

        /// <summary>Görseli yazar; null görseli kaldırır.</summary>
        public void SetImage(long id, byte[] image)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "UPDATE products SET image=@img WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@img", (object)image ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public Product Get(long id)
        {
            // No is_active filter, so soft-deleted products are still returned.
            var list = Query("SELECT " + SelectCols + " FROM products WHERE id=@id;", "@id", id);
            return list.Count > 0 ? list[0] : null;
        }

        /// <summary>
        /// Takes at most one named parameter; a null param means none is bound. Every call opens
        /// and closes its own connection.
        /// </summary>
        private static List<Product> Query(string sql, string param, object value)
        {
            var list = new List<Product>();
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sql;
                    if (param != null) cmd.Parameters.AddWithValue(param, value);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) list.Add(Read(r));
                }
            }
            return list;
        }

        private static void Exec(string sql, long id)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
