/*
 * Opens and prepares the application's SQLite database and hands out connections to it. Initialize
 * records the path and connection string, then on one connection turns on WAL journaling, runs the
 * idempotent Schema script, lets DbMigrator bring older files up to date, and adds sample products
 * only when the products table is empty. Initialize must run before any other member, because
 * GetConnection, SchemaVersion and BackupTo all build connections from ConnectionString. Each of
 * these methods opens and disposes its own short-lived connection, and every connection sets a
 * busy timeout as it opens.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace EsnafKasa.Data
{
    /// <summary>
    /// Static holder of the database location. Its state is set by Initialize and read by every
    /// later call.
    /// </summary>
    public static class Database
    {
        // Tek yazim standardi: yil-ay-gun + 24saat. Veritabanina yazilan tarihler bu formatta tutulur: "2026-05-29 14:23:05".
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so the script can run on each start against a new or
        /// an existing file. It runs before the migrator, which is why indexes on columns that
        /// migrations add later are left out here.
        /// </summary>
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS products (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    barcode TEXT,
    plu TEXT,
    name TEXT NOT NULL,
    category TEXT,
    unit_type INTEGER NOT NULL DEFAULT 0,
    price REAL NOT NULL DEFAULT 0,
    tax_rate REAL NOT NULL DEFAULT 0,
    stock REAL NOT NULL DEFAULT 0,
    cost_price REAL NOT NULL DEFAULT 0,
    min_stock REAL NOT NULL DEFAULT 0,
    is_active INTEGER NOT NULL DEFAULT 1,
    online_id TEXT,
    is_online INTEGER NOT NULL DEFAULT 0,
    is_pinned INTEGER NOT NULL DEFAULT 0,
    pin_order INTEGER NOT NULL DEFAULT 0,
    -- Genisletilmis stok karti (bkz. DbMigrator v3). Fiyat1 = Perakende = price sutunu
    -- (ayri sutun YOK, geriye uyumluluk icin). Burada yalnizca fiyat2..fiyat10 tutulur.
    stok_no TEXT,
    aciklama TEXT,
    fiyat2 REAL NOT NULL DEFAULT 0,
    fiyat3 REAL NOT NULL DEFAULT 0,
    fiyat4 REAL NOT NULL DEFAULT 0,
    fiyat5 REAL NOT NULL DEFAULT 0,
    fiyat6 REAL NOT NULL DEFAULT 0,
    fiyat7 REAL NOT NULL DEFAULT 0,
    fiyat8 REAL NOT NULL DEFAULT 0,
    fiyat9 REAL NOT NULL DEFAULT 0,
    fiyat10 REAL NOT NULL DEFAULT 0,
    -- Urun gorseli (opsiyonel, kucultulmus). bkz. DbMigrator v9. NULL = gorselsiz.
    image BLOB,
    created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_products_barcode ON products(barcode);
CREATE INDEX IF NOT EXISTS idx_products_plu ON products(plu);
-- NOT: idx_products_stokno, DbMigrator v3 icinde (stok_no sutunu eklendikten SONRA) olusturulur.
-- Schema migrasyondan ONCE calisir; mevcut DB'de (v2) stok_no yokken buraya konulursa
-- 'no such column: stok_no' ile Initialize cokerdi (idx_sales_customer/idx_sales_shift ile ayni gerekce).

CREATE TABLE IF NOT EXISTS sales (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_no TEXT NOT NULL,
    subtotal REAL NOT NULL DEFAULT 0,
    discount REAL NOT NULL DEFAULT 0,
    tax_total REAL NOT NULL DEFAULT 0,
    total REAL NOT NULL DEFAULT 0,
    payment_type INTEGER NOT NULL DEFAULT 0,
    -- Iade / iptal (bkz. DbMigrator v5). is_return=1 -> negatif tutarli iade fisi;
    -- original_sale_id iadenin bagli oldugu orijinal satis. Normal satista 0 / NULL.
    is_return INTEGER NOT NULL DEFAULT 0,
    original_sale_id INTEGER,
    -- Satisa baglanan cari musteri (bkz. DbMigrator v8). NULL = musterisiz satis (varsayilan).
    -- Tum odeme tipleri icin dolabilir; veresiyede ayrica customer_transactions'a borc yazilir.
    customer_id INTEGER,
    -- Satisi yapan kasa kullanicisi (bkz. DbMigrator v10). NULL = kullanicisiz/eski satis.
    user_id INTEGER,
    -- Satisin baglandigi vardiya (bkz. DbMigrator v11). NULL = vardiyasiz/eski satis.
    -- created_at EN SONDA kalir (GetById indeks kaymasin diye).
    shift_id INTEGER,
    created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_sales_created ON sales(created_at);
-- NOT: idx_sales_original, DbMigrator v5 icinde (original_sale_id sutunu eklendikten SONRA) olusturulur.
-- (mevcut v2 DB'de sutun yokken Schema'da olusturulursa 'no such column' ile cokerdi.)
-- NOT: idx_sales_shift, DbMigrator v11 icinde (sutun eklendikten SONRA) olusturulur.
-- (idx_sales_customer ile ayni gerekce; Schema migrasyondan ONCE calisir.)
-- NOT: idx_sales_customer, DbMigrator v8 icinde (sutun eklendikten SONRA) olusturulur.
-- Schema migrasyondan ONCE calistigi icin buraya konulursa mevcut DB'de sutun yokken cokerdi.

CREATE TABLE IF NOT EXISTS sale_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id INTEGER NOT NULL,
    product_id INTEGER,
    name TEXT NOT NULL,
    unit_type INTEGER NOT NULL,
    quantity REAL NOT NULL,
    unit_price REAL NOT NULL,
    unit_cost REAL NOT NULL DEFAULT 0,
    tax_rate REAL NOT NULL,
    line_total REAL NOT NULL,
    -- Satir bazli indirim (TUTAR, KDV dahil) — bkz. DbMigrator v7. line_total = quantity*unit_price - line_discount.
    line_discount REAL NOT NULL DEFAULT 0,
    FOREIGN KEY(sale_id) REFERENCES sales(id)
);

CREATE TABLE IF NOT EXISTS stock_movements (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id INTEGER NOT NULL,
    movement_type INTEGER NOT NULL,
    quantity REAL NOT NULL,
    unit_cost REAL,
    note TEXT,
    created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_stockmov_created ON stock_movements(created_at);

CREATE TABLE IF NOT EXISTS cash_movements (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    movement_type INTEGER NOT NULL,
    amount REAL NOT NULL,
    note TEXT,
    created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_cashmov_created ON cash_movements(created_at);

CREATE TABLE IF NOT EXISTS settings (
    key TEXT PRIMARY KEY,
    value TEXT
);

-- Cari / veresiye (acik hesap) — bkz. DbMigrator v4. Bakiye SAKLANMAZ; SUM(borc)-SUM(tahsilat) ile hesaplanir.
CREATE TABLE IF NOT EXISTS customers (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    ad TEXT NOT NULL,
    telefon TEXT,
    fiyat_seviyesi INTEGER NOT NULL DEFAULT 1,
    risk_limiti REAL NOT NULL DEFAULT 0,
    notlar TEXT,
    olusturma_tarihi TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_customers_ad ON customers(ad);
CREATE INDEX IF NOT EXISTS idx_customers_tel ON customers(telefon);

CREATE TABLE IF NOT EXISTS customer_transactions (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    customer_id INTEGER NOT NULL,
    tip TEXT NOT NULL,            -- 'borc' | 'tahsilat'
    tutar REAL NOT NULL,
    tarih TEXT NOT NULL,
    sale_id INTEGER,             -- borc bir satisa bagliysa sales.id; degilse NULL
    aciklama TEXT,
    FOREIGN KEY(customer_id) REFERENCES customers(id)
);
CREATE INDEX IF NOT EXISTS idx_custtxn_customer ON customer_transactions(customer_id);
CREATE INDEX IF NOT EXISTS idx_custtxn_sale ON customer_transactions(sale_id);

-- Kasa kullanicilari (kasiyer / yonetici) — bkz. DbMigrator v10. PIN duz metin (kucuk isletme).
-- Varsayilan admin (ad='Yönetici', pin='1234') migrasyon v10 seed'inde eklenir.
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
);

-- Vardiya (shift) yasam dongusu — bkz. DbMigrator v11. Her kasiyer bir vardiya acar (open_cash),
-- satislar vardiyaya baglanir (sales.shift_id), kapanista kasa sayimi (Z) yapilir.
-- status 'acik' | 'kapali'. IF NOT EXISTS ile migrasyonla cifte calismaya karsi guvenli.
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
);
CREATE INDEX IF NOT EXISTS idx_shifts_user ON shifts(user_id);";

        /// <summary>
        /// Stays null until Initialize assigns it. Initialize builds it from the path with
        /// read-write-create mode.
        /// </summary>
        public static string ConnectionString { get; private set; }
        public static string DbPath { get; private set; }

        // Mevcut DB'nin bulundugu sema surumunu okur. DB acilamadiysa 0.
        public static int SchemaVersion {
            // Opens a separate connection on every read.
            get {
                try {
                    // Any exception while opening or querying is caught by the bare catch and
                    // reported as 0, the same value a failed open gives.
                    using (var con = GetConnection()) { con.Open(); return DbMigrator.GetUserVersion(con); }
                } catch { return 0; }
            }
        }
        /// <summary>
        /// Comparing this with SchemaVersion shows whether the file on disk is behind the code's
        /// migrations.
        /// </summary>
        public static int LatestSchemaVersion => DbMigrator.LatestVersion;

        /// <summary>Veritabanini acar, tablolari olusturur, sema migrasyonunu calistirir ve urun tablosu bossa ornek urunleri ekler.</summary>
        public static void Initialize(string dbPath = null)
        {
            // A null argument selects the per-user default location. DbPath keeps whichever path
            // was used so that BackupDir can find it.
            var path = dbPath ?? GetDefaultDbPath();
            DbPath = path;
            // ReadWriteCreate makes SQLite create the file on first open if it does not exist yet.
            ConnectionString = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWriteCreate
            }.ToString();

            using (var con = GetConnection())
            {
                con.Open();
                // WAL mode is stored in the database file, so it persists for later connections.
                // It lets readers keep working while one writer commits.
                Exec(con, "PRAGMA journal_mode=WAL;");
                // Schema holds many statements in a single command text. Exec runs them all in one
                // ExecuteNonQuery.
                Exec(con, Schema); // CREATE TABLE IF NOT EXISTS: hem yeni kurulum hem mevcut DB guvenli
                // The order matters: Schema must run first so the base tables exist, and the
                // migrations then add columns and the indexes that depend on them.
                DbMigrator.Run(con, path); // mevcut DB (onceki indisler eksik) icin eksik indisler/sema
                // Seeding runs after the migrations. Its insert lists only base columns, so every
                // migrated column takes its default value.
                SeedIfEmpty(con);
            }
        }
        /// <summary>Veritabaninin yedegini verilen klasore alir.</summary>
        public static string BackupTo(string destFolder)
        {
            // Opens a fresh connection for the backup and returns whatever DbBackup.ToFolder
            // returns for it.
            using (var con = GetConnection()) { con.Open(); return DbBackup.ToFolder(con, destFolder); }
        }
        /// <summary>Yedek klasorunun yolunu dondurur.</summary>
        public static string BackupDir() => DbBackup.Dir(DbPath);

        /// <summary>
        /// Builds the default path as a fixed subfolder of the user's local application data
        /// folder.
        /// </summary>
        private static string GetDefaultDbPath()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveNor", "EsnafKasa");
            // CreateDirectory does nothing if the folder already exists, so calling it on every
            // start is harmless.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "esnafkasa.db");
        }

        public static SqliteConnection GetConnection()
        {
            var con = new SqliteConnection(ConnectionString);
            // busy_timeout is a per-connection setting, so it must be set on every open, including
            // reopens of the same object. With it, a locked database makes statements wait up to
            // 3000 ms before failing with a busy error.
            con.StateChange += (s, e) => { if (e.CurrentState == System.Data.ConnectionState.Open)
            using (var cmd = con.CreateCommand()) { cmd.CommandText = "PRAGMA busy_timeout=3000;"; cmd.ExecuteNonQuery(); } };
            return con;
        }

        private static void Exec(SqliteConnection con, string sql)
        {
            using (var cmd = con.CreateCommand()) { cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
        }

        private static void SeedIfEmpty(SqliteConnection con)
        {
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM products;";
                // SQLite returns COUNT(*) as a 64-bit integer, which is why the result is cast to
                // long rather than int.
                var count = (long)cmd.ExecuteScalar();
                // Any row, active or not, prevents seeding. An emptied products table gets the
                // sample rows again on the next Initialize.
                if (count > 0) return;
            }

            // All six rows share one local timestamp written in DateFormat. This is the same text
            // format the other created_at columns use.
            var now = DateTime.Now.ToString(DateFormat);
            // Each sample row has either a barcode with unit_type 0 or a PLU code with unit_type
            // 1, and the unused field is NULL. Columns that are not listed fall back to their
            // defaults, such as is_online 0 and fiyat2 through fiyat10 at 0.
            var sql = @"
INSERT INTO products (barcode, plu, name, category, unit_type, price, tax_rate, stock, cost_price, min_stock, is_active, created_at) VALUES
 ('8690000000017', NULL, 'Ekmek',        'Fırın',  0, 10.00, 1,  500, 6.50,  50, 1, '" + now + @"'),
 ('8690000000024', NULL, 'Su 0.5L',      'İçecek', 0, 7.50,  10, 300, 4.00,  48, 1, '" + now + @"'),
 (NULL, '0001', 'Domates',     'Sebze',  1, 24.90, 1,  80,  16.00, 10, 1, '" + now + @"'),
 (NULL, '0002', 'Salatalık',   'Sebze',  1, 19.90, 1,  60,  12.00, 10, 1, '" + now + @"'),
 (NULL, '0010', 'Dana Kıyma',  'Kasap',  1, 399.00,10, 25,  320.00, 5, 1, '" + now + @"'),
 (NULL, '0011', 'Tavuk But',   'Kasap',  1, 149.00,10, 40,  110.00, 8, 1, '" + now + "');";
            // Runs the whole multi-row insert as one statement, on the same connection Initialize
            // opened.
            Exec(con, sql);
        }
    }
}
