/*
 * Manages product categories in product_categories, which products reference by name text in
 * products.category, matched case-insensitively, not by id. All lists categories with product
 * counts. Add and Rename trim names and reject empty or duplicate ones through Exists. Rename and
 * Delete each run in one transaction: GetName reads the current name, then Run rewrites the
 * matching product rows before the category row itself is changed. Every public method opens its
 * own connection from Database.GetConnection.
 */
using System;
using System.Collections.Generic;

namespace EsnafKasa.Data
{
    public class CategoryItem
    {
        public long Id;
        public string Name;
        public int SortOrder;
        public int ProductCount;
    }

    public class CategoryRepository
    {
        /// <summary>
        /// Counts products with a correlated subquery on name under NOCASE, so a category "Tea"
        /// also counts products whose category is "tea". Rows sort by sort_order, then by name. Add
        /// always writes 0, so new categories sort by name among the others at 0. A NULL name
        /// becomes "".
        /// </summary>
        public List<CategoryItem> All()
        {
            var list = new List<CategoryItem>();
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT c.id, c.name, c.sort_order,
       (SELECT COUNT(*) FROM products p WHERE p.category = c.name COLLATE NOCASE) AS cnt
FROM product_categories c
ORDER BY c.sort_order, c.name COLLATE NOCASE;";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            list.Add(new CategoryItem
                            {
                                Id = r.GetInt64(0),
                                Name = r.IsDBNull(1) ? "" : r.GetString(1),
                                SortOrder = r.IsDBNull(2) ? 0 : r.GetInt32(2),
                                ProductCount = r.IsDBNull(3) ? 0 : r.GetInt32(3)
                            });
                }
            }
            return list;
        }

        // Büyük/küçük harf duyarsız aynı ad kontrolü. exceptId: rename'de kendisini hariç tut.
        public bool Exists(string name, long? exceptId = null)
        {
            // Null or whitespace reports "not found" without querying. Add and Rename reject such
            // names before calling this anyway.
            if (string.IsNullOrWhiteSpace(name)) return false;
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // With exceptId the row being renamed is left out, so renaming id 3 from "tea"
                    // to "Tea" is not counted as a clash with itself.
                    cmd.CommandText = "SELECT COUNT(*) FROM product_categories WHERE name = @n COLLATE NOCASE"
                                    + (exceptId.HasValue ? " AND id <> @id" : "") + ";";
                    // The trim means " Tea " is checked as "Tea", matching the value Add and
                    // Rename store.
                    cmd.Parameters.AddWithValue("@n", name.Trim());
                    if (exceptId.HasValue) cmd.Parameters.AddWithValue("@id", exceptId.Value);
                    return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
                }
            }
        }

        // Boş veya aynı (büyük/küçük duyarsız) ad false döndürür.
        public bool Add(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0 || Exists(name)) return false;
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO product_categories (name, sort_order, created_at) VALUES (@n, 0, @now);";
                    cmd.Parameters.AddWithValue("@n", name);
                    // created_at is stored as text in Database.DateFormat.
                    cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString(Database.DateFormat));
                    cmd.ExecuteNonQuery();
                }
            }
            return true;
        }

        // İsim değiştir + o isimdeki tüm ürünler güncellenir (transaction). Başarılıysa true.
        public bool Rename(long id, string newName)
        {
            newName = (newName ?? "").Trim();
            if (newName.Length == 0) return false;
            // This duplicate check runs on its own connection, before the transaction below
            // begins.
            if (Exists(newName, id)) return false;
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var tx = con.BeginTransaction())
                {
                    string oldName = GetName(con, tx, id);
                    // Returning here disposes the transaction without Commit, so nothing is
                    // applied.
                    if (oldName == null) return false;
                    // Products are matched by the old name, case-insensitively, and moved to the
                    // new name before the category row changes. Both updates take effect together
                    // at Commit.
                    Run(con, tx, "UPDATE products SET category = @new WHERE category = @old COLLATE NOCASE;",
                        p => { p("@new", newName); p("@old", oldName); });
                    Run(con, tx, "UPDATE product_categories SET name = @new WHERE id = @id;",
                        p => { p("@new", newName); p("@id", id); });
                    tx.Commit();
                }
            }
            return true;
        }

        // Kategoriyi sil; içindeki ürünler moveToCategory yoksa '—' (NULL) olur.
        public bool Delete(long id, string moveToCategory = null)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var tx = con.BeginTransaction())
                {
                    string name = GetName(con, tx, id);
                    if (name == null) return false;
                    // A null or whitespace target sets the products' category to NULL. Any other
                    // text is written as given after trimming.
                    string target = (moveToCategory ?? "").Trim();
                    if (target.Length == 0)
                        Run(con, tx, "UPDATE products SET category = NULL WHERE category = @old COLLATE NOCASE;",
                            p => { p("@old", name); });
                    else
                        Run(con, tx, "UPDATE products SET category = @new WHERE category = @old COLLATE NOCASE;",
                            p => { p("@new", target); p("@old", name); });
                    // The category row is removed only after its products were reassigned, within
                    // the same transaction.
                    Run(con, tx, "DELETE FROM product_categories WHERE id = @id;", p => { p("@id", id); });
                    tx.Commit();
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null when no row has this id or its name is NULL. Rename and Delete treat that
        /// as "not found".
        /// </summary>
        private static string GetName(Microsoft.Data.Sqlite.SqliteConnection con,
                                      Microsoft.Data.Sqlite.SqliteTransaction tx, long id)
        {
            using (var cmd = con.CreateCommand())
            {
                // Microsoft.Data.Sqlite requires commands on a connection with an open transaction
                // to name that transaction, or execution throws.
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT name FROM product_categories WHERE id = @id;";
                cmd.Parameters.AddWithValue("@id", id);
                object o = cmd.ExecuteScalar();
                return (o == null || o == DBNull.Value) ? null : Convert.ToString(o);
            }
        }

        // Basit transaction içi komut çalıştırıcı (parametreleri delegate ile doldurur).
        private static void Run(Microsoft.Data.Sqlite.SqliteConnection con,
                                Microsoft.Data.Sqlite.SqliteTransaction tx, string sql,
                                Action<Action<string, object>> bind)
        {
            using (var cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                // The callback hands bind an adder that turns null values into DBNull.Value, so
                // p("@x", null) binds SQL NULL.
                bind((n, v) => cmd.Parameters.AddWithValue(n, v ?? DBNull.Value));
                cmd.ExecuteNonQuery();
            }
        }
    }
}
