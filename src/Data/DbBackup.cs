using Microsoft.Data.Sqlite;
using System;
using System.IO;

namespace EsnafKasa.Data
{
    /// <summary>
    /// SQLite 'Online Backup API' ile CANLI fiziksel yedek (kullanımdayken de tutarlı
    /// tek bir anlık görüntü alır).
    ///
    /// Yedekler veritabanı dosyasının bulunduğu klasörün altına alınır:
    ///   yedek\esnafkasa-&lt;zaman&gt;-v&lt;eski_sürüm&gt;.db   (migrasyon öncesi)
    ///   yedek\gunluk\esnafkasa-gunluk-&lt;gün&gt;.db     (günlük yedek)
    /// </summary>
    internal static class DbBackup
    {
        /// <summary>
        /// Returns the yedek folder beside the database file and creates it if needed.
        /// CreateDirectory does nothing when the folder already exists.
        /// </summary>
        public static string Dir(string dbPath)
        {
            string d = Path.Combine(Path.GetDirectoryName(dbPath), "yedek");
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Migrasyon öncesi otomatik yedek (en yeni 20 yedek tutulur, eskiler silinir).</summary>
        public static string Auto(SqliteConnection con, string dbPath, int fromVersion)
        {
            string dir = Dir(dbPath);
            // The stamp has one-second resolution. Two backups from the same version within the
            // same second get the same name, and the later one replaces the earlier.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string path = Path.Combine(dir, "esnafkasa-" + stamp + "-v" + fromVersion + ".db");
            BackupToFile(con, path);
            // Prune lists only this folder's top level, so daily backups in the gunluk subfolder
            // don't count toward these 20.
            Prune(dir, 20);
            return path;
        }

        /// <summary>Günlük yedek: yedek\gunluk altında günde tek dosya (aynı gün tekrar alınırsa üzerine yazılır; en yeni 14 dosya tutulur).</summary>
        public static string Daily(SqliteConnection con, string dbPath)
        {
            string dir = Path.Combine(Dir(dbPath), "gunluk");
            Directory.CreateDirectory(dir);
            // There is one name per calendar day. A second run on the same day replaces the file
            // because BackupToFile deletes it first.
            string day = DateTime.Now.ToString("yyyyMMdd");
            string path = Path.Combine(dir, "esnafkasa-gunluk-" + day + ".db");
            BackupToFile(con, path);
            Prune(dir, 14);

            // İsteğe bağlı EK kopya alan (settings.backup_extra_dir): yerel yedeğe ek olarak
            // aynı dosyayı kullanıcının belirlediği bir klasöre de kopyalar (ağ paylaşımı,
            // ikinci disk vb.). Alan boş ya da klasör mevcut değilse sessizce atlanır.
            try
            {
                string extra = Online.AppSettings.Get("backup_extra_dir", "").Trim();
                if (extra.Length > 0 && Directory.Exists(extra))
                {
                    // The extra copy keeps the same file name, so it is overwritten daily too.
                    // Nothing here prunes that folder.
                    string dest = Path.Combine(extra, Path.GetFileName(path));
                    File.Copy(path, dest, true);
                }
            }
            catch { /* ek kopya alınamadıysa temel yedek zaten alındı */ }

            return path;
        }

        /// <summary>Kullanıcının seçtiği bir klasöre elle yedek.</summary>
        public static string ToFolder(SqliteConnection con, string destFolder)
        {
            Directory.CreateDirectory(destFolder);
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string path = Path.Combine(destFolder, "esnafkasa-yedek-" + stamp + ".db");
            BackupToFile(con, path);
            return path;
        }

        static void BackupToFile(SqliteConnection src, string destPath)
        {
            // Any existing file is removed so ReadWriteCreate starts a new file. If the file is
            // locked, Delete throws and the backup fails.
            if (File.Exists(destPath)) File.Delete(destPath);
            // Pooling is off so disposing the connection closes the file handle. That lets the
            // File.Copy and Prune calls that follow work on the file.
            var csb = new SqliteConnectionStringBuilder { DataSource = destPath, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false };
            using (var dest = new SqliteConnection(csb.ToString()))
            {
                dest.Open();
                src.BackupDatabase(dest);
            }
        }

        static void Prune(string dir, int keep)
        {
            try
            {
                var di = new DirectoryInfo(dir);
                FileInfo[] files = di.GetFiles("esnafkasa-*.db");
                // Files are sorted newest first by last write time. With keep 20 and 25 files,
                // indexes 20–24 (the five oldest) are deleted. With fewer files than keep, nothing
                // is deleted.
                Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                for (int i = keep; i < files.Length; i++)
                    try { files[i].Delete(); } catch { }
            }
            catch { }
        }
    }
}
