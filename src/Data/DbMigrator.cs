using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;

namespace EsnafKasa.Data
{
    /// <summary>
    /// Sürüm numarasına duyarlı, GERİ UYUMLU şema yükseltmeleri.
    ///
    ///  - Her adım kendi transaction'ında uygulanır: hata olursa transaction
    ///    geri alınır, PRAGMA user_version ilerlemez.
    ///  - Geri alma ('down') adımı yoktur; mevcut bir veritabanı yükseltilmeden
    ///    ÖNCE yedeklenir (bkz. Run).
    ///
    /// Yeni şema değişikliği eklemek:
    ///  1) Aşağıdaki Steps listesinin SONUNA artan sürüm numarasıyla yeni bir
    ///     (sayı, ad, up) ekleyin.
    ///  2) PRAGMA user_version kod tarafından yönetilir (elle değiştirmeyin).
    /// </summary>
    internal static class DbMigrator
    {
        /// <summary>
        /// One registered upgrade. Up receives the same connection Run holds, already inside that
        /// step's transaction. Within this class, Name is used only in the log line.
        /// </summary>
        sealed class Step
        {
            /// <summary>
            /// Value written to user_version once Up succeeds; Run skips the step when the stored
            /// version is at or above it.
            /// </summary>
            public int Version;
            public string Name;
            public Action<SqliteConnection> Up;
        }

        /// <summary>Listedeki son adımın sürümü (liste boşsa 0).</summary>
        public static int LatestVersion
        {
            get
            {
                // Relies on Steps being in ascending order, because the last element is taken as
                // the newest; with the current list this yields 18.
                if (Steps.Count != 0)
                    return Steps[Steps.Count - 1].Version;
                return 0;
            }
        }

        /// <summary>
        /// The connection must already be open. dbPath only locates the backup folder and the log
        /// file. A failing step's exception propagates to the caller, but earlier steps stay
        /// committed, so user_version names the last good step and the next call resumes from the
        /// failed one.
        /// </summary>
        public static void Run(SqliteConnection con, string dbPath)
        {
            int current = GetUserVersion(con);
            // A database stamped by a newer build, with a version above LatestVersion, also
            // returns here untouched.
            if (current >= LatestVersion) return;

            // Yükseltmeden önce (sıfırdan kurulum hariç) fiziksel yedek.
            if (current > 0 || HasAnyData(con))
            {
                // A user_version of 0 with rows in products marks a database that existed before
                // versioning, so it is backed up too. A backup failure is only logged and the
                // upgrade still proceeds; current goes into the "-v<n>" part of the backup file
                // name.
                try { DbBackup.Auto(con, dbPath, current); }
                catch (Exception ex) { TryLog(dbPath, "Otomatik yedek alınamadı: " + ex.Message); }
            }

            foreach (Step s in Steps)
            {
                // Example: with a stored version of 15, steps 1–15 are skipped and 16, 17 and 18
                // run in that order.
                if (s.Version <= current) continue;
                // Schema changes, data fixes and the new user_version commit or roll back
                // together, so a database never carries a half-applied step.
                using (SqliteTransaction tx = con.BeginTransaction())
                {
                    try
                    {
                        s.Up(con);
                        // Written before Commit so that the version bump belongs to the same
                        // transaction as the step's changes.
                        SetUserVersion(con, s.Version);
                        tx.Commit();
                    }
                    catch
                    {
                        tx.Rollback();
                        // Rethrowing stops the loop, so no later step is tried and no log line is
                        // written for the failed one.
                        throw;
                    }
                }
                // Only logged after a successful commit, so the log lists completed versions only.
                TryLog(dbPath, "Migrasyon uygulandı -> v" + s.Version + " (" + s.Name + ")");
                current = s.Version;
            }
        }

        /// <summary>
        /// A freshly created database reports 0, which makes every step eligible.
        /// </summary>
        public static int GetUserVersion(SqliteConnection con)
        {
            using (SqliteCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = "PRAGMA user_version;";
                object v = cmd.ExecuteScalar();
                // A null result is mapped to 0 as well, so callers always get a number.
                return v == null ? 0 : Convert.ToInt32(v);
            }
        }

        static void SetUserVersion(SqliteConnection con, int v)
        {
            using (SqliteCommand cmd = con.CreateCommand())
            {
                // The value is an int, so the concatenated text is digits only.
                cmd.CommandText = "PRAGMA user_version = " + v + ";";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Probes products as a sign of real data. Any error, including a missing table, counts as
        /// no data.
        /// </summary>
        static bool HasAnyData(SqliteConnection con)
        {
            try
            {
                using (SqliteCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM products;";
                    return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
                }
            }
            catch
            {
                // Tablo henüz yoksa (sıfırdan kurulum) veri de yoktur.
                return false;
            }
        }

        /// <summary>Tabloya kolon ekler; kolon zaten varsa hiçbir şey yapmaz (idempotent).</summary>
        internal static void EnsureColumn(SqliteConnection con, string table, string column, string decl)
        {
            // HashSet<string> uses ordinal, case-sensitive comparison, so column must be spelled
            // in the same case as the existing column for the check to match.
            var cols = new HashSet<string>();
            using (SqliteCommand cmd = con.CreateCommand())
            {
                // table_info returns one row per column with the name in field 1. For a table that
                // does not exist it returns no rows, so the column looks absent and the ALTER
                // below then throws, rolling back the step.
                cmd.CommandText = "PRAGMA table_info(" + table + ");";
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        cols.Add(r.GetString(1)); // name
            }
            // This early return is what lets a step be rerun on databases where some of the
            // columns already exist.
            if (cols.Contains(column)) return;
            using (SqliteCommand cmd = con.CreateCommand())
            {
                // decl is appended verbatim, e.g. "REAL NOT NULL DEFAULT 0". Existing rows take
                // that default, and SQLite's ADD COLUMN accepts NOT NULL only when a non-null
                // default is given, which the NOT NULL declarations here all include.
                cmd.CommandText = "ALTER TABLE " + table + " ADD COLUMN " + column + " " + decl + ";";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Tabloyu yeniden kurar: createNewSql '&lt;table&gt;_new' tablosunu oluşturur,
        /// copySql mevcut veriyi taşır; ardından eski tablo silinir ve yenisi eski adla
        /// yeniden adlandırılır. İşlem süresince PRAGMA foreign_keys kapatılır.
        /// </summary>
        internal static void RebuildTable(SqliteConnection con, string table, string createNewSql, string copySql)
        {
            // Foreign-key enforcement is turned off before the drop and switched back on after the
            // rename.
            Exec(con, "PRAGMA foreign_keys=OFF;");
            // createNewSql must create a table named exactly table + "_new", since the rename
            // below uses that name.
            Exec(con, createNewSql);
            // The copy has to run before the DROP; after it the old rows are gone.
            Exec(con, copySql);
            Exec(con, "DROP TABLE " + table + ";");
            Exec(con, "ALTER TABLE " + table + "_new RENAME TO " + table + ";");
            Exec(con, "PRAGMA foreign_keys=ON;");
        }
        /// <summary>
        /// Runs one statement and discards any result; used for DDL and bulk updates.
        /// </summary>
        static void Exec(SqliteConnection con, string sql)
        {
            using (SqliteCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Appends one timestamped line per call; any I/O error is swallowed so logging can never
        /// abort a migration.
        /// </summary>
        static void TryLog(string dbPath, string msg)
        {
            try
            {
                string log = Path.Combine(Path.GetDirectoryName(dbPath), "migrasyon.log");
                File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // KAYITLI ADIMLAR: sürüm numaraları artan sırada olmalıdır; son adımın
        // sürümü LatestVersion'dır. Mevcut adımlar değiştirilmez, her yeni
        // değişiklik için listenin sonuna yeni bir adım eklenir.
        // ---------------------------------------------------------------
        static readonly List<Step> Steps = new List<Step>
        {
            new Step { Version = 1, Name = "v1: online / maliyet / parçalı ödeme sütunları", Up = con =>
            {
                // Each column goes through EnsureColumn, so this step is safe on databases that
                // already had some of them.
                EnsureColumn(con, "products", "online_id", "TEXT");
                EnsureColumn(con, "products", "is_online", "INTEGER NOT NULL DEFAULT 0");
                EnsureColumn(con, "products", "cost_price", "REAL NOT NULL DEFAULT 0");
                EnsureColumn(con, "products", "min_stock", "REAL NOT NULL DEFAULT 0");
                EnsureColumn(con, "sale_items", "unit_cost", "REAL NOT NULL DEFAULT 0");
                // Unlike sale_items.unit_cost, this one has no default and stays NULL on existing
                // rows.
                EnsureColumn(con, "stock_movements", "unit_cost", "REAL");
                EnsureColumn(con, "sales", "cash_received", "REAL NOT NULL DEFAULT 0");
                EnsureColumn(con, "sales", "cash_change", "REAL NOT NULL DEFAULT 0");
                EnsureColumn(con, "sales", "payment_breakdown", "TEXT");
            }},
            new Step { Version = 2, Name = "v2: hizli satis (sabit urun) sutunlari", Up = con =>
            {
                // Existing products start with is_pinned and pin_order at 0.
                EnsureColumn(con, "products", "is_pinned", "INTEGER NOT NULL DEFAULT 0");
                EnsureColumn(con, "products", "pin_order", "INTEGER NOT NULL DEFAULT 0");
            }},
            new Step { Version = 3, Name = "v3: genisletilmis stok karti (stok no, aciklama, 10 fiyat seviyesi)", Up = con =>
            {
                EnsureColumn(con, "products", "stok_no", "TEXT");
                EnsureColumn(con, "products", "aciklama", "TEXT");
                // The step name counts 10 levels; this loop adds the nine columns fiyat2 through
                // fiyat10.
                for (int i = 2; i <= 10; i++) EnsureColumn(con, "products", "fiyat" + i, "REAL NOT NULL DEFAULT 0");
                // IF NOT EXISTS keeps the index creation rerunnable, matching EnsureColumn.
                Exec(con, "CREATE INDEX IF NOT EXISTS idx_products_stokno ON products(stok_no);");
            }},
            new Step { Version = 4, Name = "v4: cari / veresiye (acik hesap) tablolari", Up = con =>
            {
                // IF NOT EXISTS leaves an already present customers table as it is, even if its
                // columns differ.
                Exec(con, @"
CREATE TABLE IF NOT EXISTS customers (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    ad TEXT NOT NULL,
    telefon TEXT,
    fiyat_seviyesi INTEGER NOT NULL DEFAULT 1,
    risk_limiti REAL NOT NULL DEFAULT 0,
    notlar TEXT,
    olusturma_tarihi TEXT NOT NULL
);");
                Exec(con, "CREATE INDEX IF NOT EXISTS idx_customers_ad ON customers(ad);");
                Exec(con, "CREATE INDEX IF NOT EXISTS idx_customers_tel ON customers(telefon);");
                // Only customer_id carries a foreign key; sale_id is a plain nullable integer.
                Exec(con, @"
CREATE TABLE IF NOT EXISTS customer_transactions (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    customer_id INTEGER NOT NULL,
    tip TEXT NOT NULL,            -- 'borc' | 'tahsilat'
    tutar REAL NOT NULL,
    tarih TEXT NOT NULL,
    sale_id INTEGER,             -- borc bir satisa bagliysa sales.id; degilse NULL
    aciklama TEXT,
    FOREIGN KEY(customer_id) REFERENCES customers(id)
);");
                Exec(con, "CREATE INDEX IF NOT EXISTS idx_custtxn_customer ON customer_transactions(customer_id);");
                Exec(con, "CREATE INDEX IF NOT EXISTS idx_custtxn_sale ON customer_transactions(sale_id);");
            }},
            new Step { Version = 5, Name = "v5: iade / satis iptali sutunlari (sales.is_return, sales.original_sale_id)", Up = con =>
            {
                // Existing sales become non-returns (0), and original_sale_id stays NULL for them.
                EnsureColumn(con, "sales", "is_return", "INTEGER NOT NULL DEFAULT 0");
                EnsureColumn(con, "sales", "original_sale_id", "INTEGER");
                Exec(con, "CREATE INDEX IF NOT EXISTS idx_sales_original ON sales(original_sale_id);");
            }},
            new Step { Version = 6, Name = "v6: demo seed urun/kategori adlari duzgun Turkce (Icecek->İçecek vb.)", Up = con =>
            {
                // Eski demo verisindeki Türkçe karaktersiz adları bir kerelik düzeltir:
                Exec(con, "UPDATE products SET category='İçecek' WHERE category='Icecek';");
                // Exact-match WHERE clauses touch only the listed old spellings, so already
                // corrected rows are left unchanged.
                Exec(con, "UPDATE products SET category='Fırın'  WHERE category='Firin';");
                Exec(con, "UPDATE products SET name='Salatalık'   WHERE name='Salatalik';");
                Exec(con, "UPDATE products SET name='Dana Kıyma'  WHERE name='Dana Kiyma';");
            }},
            new Step { Version = 7, Name = "v7: satir bazli indirim (sale_items.line_discount)", Up = con =>
            {
                // Existing sale lines get a line discount of 0.
                EnsureColumn(con, "sale_items", "line_discount", "REAL NOT NULL DEFAULT 0");
            }},
            new Step { Version = 8, Name = "v8: satisa musteri baglama (sales.customer_id)", Up = con =>
            {
                // Nullable with no foreign key; earlier sales keep NULL.
                EnsureColumn(con, "sales", "customer_id", "INTEGER");
                Exec(con, "CREATE INDEX IF NOT EXISTS idx_sales_customer ON sales(customer_id);");
            }},
            new Step { Version = 9, Name = "v9: urun gorseli (products.image BLOB)", Up = con =>
            {
                // Nullable BLOB; products without an image keep NULL.
                EnsureColumn(con, "products", "image", "BLOB");
            }},
            new Step { Version = 10, Name = "v10: kasa kullanicilari (users) + sales.user_id + varsayilan admin seed", Up = con =>
            {
                // users tablosu + sales.user_id; hiç kullanıcı yoksa varsayılan yönetici eklenir:
                Exec(con, @"
CREATE TABLE IF NOT EXISTS users (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    ad TEXT NOT NULL,
    pin TEXT NOT NULL,
    rol TEXT NOT NULL DEFAULT 'kasiyer',
    aktif INTEGER NOT NULL DEFAULT 1,
    can_iade INTEGER NOT NULL DEFAULT 0,
    can_iskonto INTEGER NOT NULL DEFAULT 0,
    can_ayarlar INTEGER NOT NULL DEFAULT 0,
    can_urun INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL
);");
                // Added without a foreign key, so existing sales keep NULL.
                EnsureColumn(con, "sales", "user_id", "INTEGER");
                long n = 0;
                using (SqliteCommand sc = con.CreateCommand())
                {
                    sc.CommandText = "SELECT COUNT(*) FROM users;";
                    n = Convert.ToInt64(sc.ExecuteScalar());
                }
                // Seeds only when users has no rows at all, so a database with only inactive users
                // gets no default account.
                if (n == 0)
                {
                    // The timestamp is formatted with Database.DateFormat and embedded as a SQL
                    // literal.
                    string now = DateTime.Now.ToString(Database.DateFormat);
                    // The PIN is inserted as plain text; when v12 runs afterwards it is replaced
                    // with a hash.
                    Exec(con, @"
INSERT INTO users (ad, pin, rol, aktif, can_iade, can_iskonto, can_ayarlar, can_urun, created_at)
VALUES ('Yönetici','1234','admin',1,1,1,1,1,'" + now + "');");
                }
            }},

            new Step { Version = 11, Name = "v11: vardiya (shift) yasam dongusu + kasa sayim (shifts, sales.shift_id)", Up = con =>
            {
                Exec(con, @"
CREATE TABLE IF NOT EXISTS shifts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id INTEGER NOT NULL,
    opened_at TEXT NOT NULL,
    open_cash REAL NOT NULL DEFAULT 0,
    closed_at TEXT,
    counted_cash REAL,
    expected_cash REAL,
    diff REAL,
    status TEXT NOT NULL DEFAULT 'acik'
);");
                // Earlier sales keep a NULL shift_id.
                EnsureColumn(con, "sales", "shift_id", "INTEGER");
                Exec(con, "CREATE INDEX IF NOT EXISTS idx_shifts_user ON shifts(user_id);");
                Exec(con, "CREATE INDEX IF NOT EXISTS idx_sales_shift ON sales(shift_id);");
            }},

            new Step { Version = 12, Name = "v12: guvenlik — audit_log tablosu + PIN'ler PBKDF2 hash'e gecirilir", Up = con =>
            {
                Exec(con, @"
CREATE TABLE IF NOT EXISTS audit_log (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_ad TEXT NOT NULL DEFAULT '',
    islem TEXT NOT NULL,
    detay TEXT NOT NULL DEFAULT '',
    created_at TEXT NOT NULL
);");
                Exec(con, "CREATE INDEX IF NOT EXISTS idx_audit_created ON audit_log(created_at);");
                // Mevcut düz metin users.pin değerleri hash'lenir (zaten hash'liyse dokunulmaz):
                List<KeyValuePair<long, string>> plains = new List<KeyValuePair<long, string>>();
                // Rows needing a hash are collected first and updated only after the reader is
                // disposed, so nothing is changed while the table is still being read.
                using (SqliteCommand sc = con.CreateCommand())
                {
                    sc.CommandText = "SELECT id, pin FROM users;";
                    using (SqliteDataReader r = sc.ExecuteReader())
                        while (r.Read())
                        {
                            // A NULL pin is handled as the empty string and goes through the same
                            // IsHashed check.
                            string cur = r.IsDBNull(1) ? "" : r.GetString(1);
                            // Skipping values IsHashed accepts keeps this step from hashing a hash
                            // a second time.
                            if (!EsnafKasa.Services.Security.PinHasher.IsHashed(cur))
                                plains.Add(new KeyValuePair<long, string>(Convert.ToInt64(r.GetValue(0)), cur));
                        }
                }
                foreach (KeyValuePair<long, string> kv in plains)
                {
                    using (SqliteCommand sc = con.CreateCommand())
                    {
                        sc.CommandText = "UPDATE users SET pin=@p WHERE id=@id;";
                        // Passed as a parameter rather than concatenated into the SQL.
                        sc.Parameters.AddWithValue("@p", EsnafKasa.Services.Security.PinHasher.Hash(kv.Value));
                        sc.Parameters.AddWithValue("@id", kv.Key);
                        sc.ExecuteNonQuery();
                    }
                }
                // Tek-PIN modu: settings.admin_pin varsa onu da hashle (key='admin_pin'):
                string oldPin = null;
                using (SqliteCommand sc = con.CreateCommand())
                {
                    // ExecuteScalar returns null when no admin_pin row exists, leaving oldPin
                    // null.
                    sc.CommandText = "SELECT value FROM settings WHERE key='admin_pin' LIMIT 1;";
                    object v = sc.ExecuteScalar();
                    if (v != null) oldPin = v.ToString();
                }
                // A missing or empty admin_pin is left as is, and so is a value that is already
                // hashed.
                if (!string.IsNullOrEmpty(oldPin) && !EsnafKasa.Services.Security.PinHasher.IsHashed(oldPin))
                {
                    using (SqliteCommand sc = con.CreateCommand())
                    {
                        sc.CommandText = "UPDATE settings SET value=@p WHERE key='admin_pin';";
                        sc.Parameters.AddWithValue("@p", EsnafKasa.Services.Security.PinHasher.Hash(oldPin));
                        sc.ExecuteNonQuery();
                    }
                }
            }},

            new Step { Version = 13, Name = "v13: satis iptal (sales.is_voided / voided_at / voided_by)", Up = con =>
            {
                // Existing sales start as not voided; voided_at and voided_by stay NULL.
                EnsureColumn(con, "sales", "is_voided", "INTEGER NOT NULL DEFAULT 0");
                EnsureColumn(con, "sales", "voided_at", "TEXT");
                EnsureColumn(con, "sales", "voided_by", "TEXT");
                Exec(con, "CREATE INDEX IF NOT EXISTS idx_sales_voided ON sales(is_voided);");
            }},

            new Step { Version = 14, Name = "v14: satis iptal/duzelt yetkisi (users.can_iptal)", Up = con =>
            {
                // Yönetici rolündeki kullanıcılara iptal yetkisi verilir:
                EnsureColumn(con, "users", "can_iptal", "INTEGER NOT NULL DEFAULT 0");
                // Only rows with rol 'admin' receive the permission; all other users keep the
                // default 0.
                Exec(con, "UPDATE users SET can_iptal=1 WHERE rol='admin';");
            }},

            new Step { Version = 15, Name = "v15: vardiya kapanis kirilim snapshot + kapatan kullanici", Up = con =>
            {
                // Existing shifts get NULL for closed_by_user_id and 0 in every snapshot total
                // below.
                EnsureColumn(con, "shifts", "closed_by_user_id", "INTEGER");
                EnsureColumn(con, "shifts", "total_sales", "REAL NOT NULL DEFAULT 0");
                EnsureColumn(con, "shifts", "cash_sales", "REAL NOT NULL DEFAULT 0");
                EnsureColumn(con, "shifts", "card_sales", "REAL NOT NULL DEFAULT 0");
                EnsureColumn(con, "shifts", "split_sales", "REAL NOT NULL DEFAULT 0");
                EnsureColumn(con, "shifts", "credit_sales", "REAL NOT NULL DEFAULT 0");
                EnsureColumn(con, "shifts", "discount_total", "REAL NOT NULL DEFAULT 0");
            }},

            new Step { Version = 16, Name = "v16: kullanici-tanimli kategori tablosu + Manav->alt-kategori gocu + backfill", Up = con =>
            {
                // created_at has no NOT NULL constraint; the backfill below fills it with
                // datetime('now').
                Exec(con, "CREATE TABLE IF NOT EXISTS product_categories (" +
                          "  id INTEGER PRIMARY KEY AUTOINCREMENT," +
                          "  name TEXT NOT NULL," +
                          "  sort_order INTEGER NOT NULL DEFAULT 0," +
                          "  created_at TEXT" +
                          ");");
                // The NOCASE unique index lets the later INSERT OR IGNORE drop names that differ
                // only in case, keeping the first one inserted. The UPDATE before the backfill
                // takes the text after the first colon, so a 'Manav' row whose aciklama is 'Alt
                // kategori: Meyve' gets category 'Meyve', while a row with nothing after the colon
                // stays 'Manav'.
                Exec(con, "CREATE UNIQUE INDEX IF NOT EXISTS idx_prodcat_name ON product_categories(name COLLATE NOCASE);");

                // Manav urunlerinde 'Alt kategori: X' aciklamasindan category'yi tasi (sadece henuz tasinmamis Manav satirlar):
                Exec(con, "UPDATE products SET category = TRIM(SUBSTR(aciklama, INSTR(aciklama, ':') + 1))" +
                          " WHERE category = 'Manav'" +
                          "   AND aciklama LIKE 'Alt kategori:%'" +
                          "   AND TRIM(SUBSTR(aciklama, INSTR(aciklama, ':') + 1)) <> '';");

                // Urunlerde kullanilan her farkli category, product_categories'e backfill edilir:
                Exec(con, "INSERT OR IGNORE INTO product_categories (name, sort_order, created_at)" +
                          " SELECT DISTINCT TRIM(category), 0, datetime('now') FROM products" +
                          " WHERE category IS NOT NULL AND TRIM(category) <> '';");
            }},
            new Step { Version = 17, Name = "v17: demo urun isareti (is_demo) — demo verileri kullanici urunlerinden ayirir", Up = con =>
            {
                // All existing products start as non-demo (0).
                EnsureColumn(con, "products", "is_demo", "INTEGER NOT NULL DEFAULT 0");
            }},
            new Step { Version = 18, Name = "v18: satis tile gorseli VARSAYILAN ACIK — mevcut makinelerde tek seferlik ac", Up = con =>
            {
                // Satır varsa da değer '1' yapılır:
                Exec(con, "INSERT INTO settings(key,value) VALUES('show_product_images','1') ON CONFLICT(key) DO UPDATE SET value='1';");
                // ON CONFLICT(key) needs a unique constraint or primary key on settings.key. This
                // second key records that the one-time switch has already been applied.
                Exec(con, "INSERT INTO settings(key,value) VALUES('show_product_images_migrated','1') ON CONFLICT(key) DO UPDATE SET value='1';");
            }},
        };
    }
}
