using System;
using System.IO;
using EsnafKasa.Data;
using Xunit;

namespace EsnafKasa.Tests
{
    // Database ve Session statik: veritabanı kullanan tüm testler tek koleksiyonda, sırayla çalışır.
    [CollectionDefinition("db")]
    public class DbCollection { }

    internal static class TestDb
    {
        /// <summary>Geçici klasörde yeni bir veritabanı açar (şema v18 + örnek ürünler), oturumu boşaltır.</summary>
        public static string Fresh()
        {
            // Each call gets its own GUID folder, so no test sees another test's database.
            string path = Path.Combine(Path.GetTempPath(), "ek-" + Guid.NewGuid().ToString("N"), "esnafkasa.db");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Database.Initialize(path);
            // Session is static, so clearing the user and shift stops an earlier test's login from
            // leaking in.
            Session.CurrentUser = null;
            Session.CurrentShift = null;
            return path;
        }
    }
}
