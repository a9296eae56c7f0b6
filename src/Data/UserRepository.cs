/*
 * Stores users in the SQLite users table and opens a new connection through Database.GetConnection
 * for every call. Reads map each row through Read by column position, so every SELECT must list
 * its columns in the order of SelectCols. Insert and Update both go through Bind, which hashes any
 * PIN that is not already hashed and forces every permission flag on for admins. Authenticate
 * loads an active user by id, checks the PIN with PinHasher.Verify, and on success replaces a
 * plain-text stored PIN with a hash through SetPin. EnsureDefaultAdmin adds a user only when the
 * table is empty.
 */
using System;
using System.Collections.Generic;
using EsnafKasa.Models;
using EsnafKasa.Services.Security;
using Microsoft.Data.Sqlite;

namespace EsnafKasa.Data
{
    public class UserRepository : IUserRepository
    {
        /// <summary>
        /// The column order here is the order Read expects by position, from id at 0 to can_iptal
        /// at 9.
        /// </summary>
        private const string SelectCols =
            "id, ad, pin, rol, aktif, can_iade, can_iskonto, can_ayarlar, can_urun, can_iptal";

        /// <summary>
        /// Maps columns by ordinal. A NULL name or pin becomes an empty string and a NULL role
        /// becomes kasiyer. A flag counts as true only when it equals 1, so a stored 2 reads as
        /// false.
        /// </summary>
        private static User Read(SqliteDataReader r)
        {
            return new User
            {
                Id          = Convert.ToInt64(r.GetValue(0)),
                Ad          = r.IsDBNull(1) ? "" : r.GetString(1),
                Pin         = r.IsDBNull(2) ? "" : r.GetString(2),
                Rol         = r.IsDBNull(3) ? "kasiyer" : r.GetString(3),
                Aktif       = Convert.ToInt32(r.GetValue(4)) == 1,
                CanIade     = Convert.ToInt32(r.GetValue(5)) == 1,
                CanIskonto  = Convert.ToInt32(r.GetValue(6)) == 1,
                CanAyarlar  = Convert.ToInt32(r.GetValue(7)) == 1,
                CanUrun     = Convert.ToInt32(r.GetValue(8)) == 1,
                CanIptal    = Convert.ToInt32(r.GetValue(9)) == 1,
            };
        }

        /// <summary>
        /// With onlyActive false, inactive users are listed as well. (rol='admin') yields 1 for
        /// admins and 0 for others, so sorting it DESC puts admins first. COLLATE NOCASE ignores
        /// case only for ASCII letters.
        /// </summary>
        public List<User> All(bool onlyActive = false)
        {
            var list = new List<User>();
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // En üstte adminler, sonra isim sırasına göre.
                    cmd.CommandText =
                        "SELECT id, ad, pin, rol, aktif, can_iade, can_iskonto, can_ayarlar, can_urun, can_iptal FROM users" +
                        (onlyActive ? " WHERE aktif=1" : "") +
                        " ORDER BY (rol='admin') DESC, ad COLLATE NOCASE;";

                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read()) list.Add(Read(r));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// ID + PIN eşleşirse ve kullanıcı aktifse kullanıcıyı döndürür.
        /// PIN hashlenmişse Verify ile; eski düz metinse direkt yazı kıyasıyla doğrular
        /// (eski kurulumlardaki "1234" gibi değerlerin çalışması için).
        /// </summary>
        public User Authenticate(long id, string pin)
        {
            User u = null;
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // Inactive users are filtered out in SQL, so a correct PIN for a disabled user
                    // still returns null.
                    cmd.CommandText =
                        "SELECT id, ad, pin, rol, aktif, can_iade, can_iskonto, can_ayarlar, can_urun, can_iptal FROM users WHERE id=@id AND aktif=1 LIMIT 1;";
                    cmd.Parameters.AddWithValue("@id", id);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read()) u = Read(r);
                    }
                }
            }

            if (u == null) return null;

            // Verify hem hashli hem de legacy düz metin değeri kabul eder.
            if (!PinHasher.Verify(pin, u.Pin)) return null;

            // Legacy düz metin PIN başarılı olduysa hashleriz (lazy migration).
            if (!PinHasher.IsHashed(u.Pin))
            {
                // If rehashing throws, the error is swallowed and login still succeeds with the
                // plain value left in the table. u.Pin is replaced only after SetPin returns
                // without throwing.
                try
                {
                    SetPin(u.Id, pin);
                    u.Pin = PinHasher.Hash(pin);
                }
                catch { /* sorun olursa eski değer kalsın */ }
            }

            return u;
        }

        /// <summary>Sadece PIN'i değiştirir (hash'leyerek saklar). Admin yetkisi olmadan çağırmayın.</summary>
        public void SetPin(long id, string newPin)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "UPDATE users SET pin=@p WHERE id=@id;";
                    // A null PIN is stored as the hash of an empty string. An id that matches no
                    // row updates nothing and raises no error.
                    cmd.Parameters.AddWithValue("@p", PinHasher.Hash(newPin ?? ""));
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public long Insert(User u)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // Both statements run in one command. ExecuteScalar returns the first value of
                    // the last result, which is this connection's new rowid as a SQLite integer,
                    // and that is why the cast to long works.
                    cmd.CommandText = @"
INSERT INTO users (ad, pin, rol, aktif, can_iade, can_iskonto, can_ayarlar, can_urun, can_iptal, created_at)
VALUES (@ad,@pin,@rol,@aktif,@iade,@isk,@ayar,@urun,@iptal,@created);
SELECT last_insert_rowid();";
                    Bind(cmd, u);
                    // created_at is written in local time using Database.DateFormat.
                    cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString(Database.DateFormat));
                    return (long)cmd.ExecuteScalar();
                }
            }
        }

        public void Update(User u)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // Every column is overwritten, pin included. Bind rehashes only a plain value,
                    // so passing back a user as it was read keeps the stored hash unchanged.
                    cmd.CommandText = @"
UPDATE users SET ad=@ad, pin=@pin, rol=@rol, aktif=@aktif,
       can_iade=@iade, can_iskonto=@isk, can_ayarlar=@ayar, can_urun=@urun, can_iptal=@iptal
WHERE id=@id;";
                    Bind(cmd, u);
                    cmd.Parameters.AddWithValue("@id", u.Id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private static void Bind(SqliteCommand cmd, User u)
        {
            bool admin = u.IsAdmin;
            // PIN henüz hashlenmemişse hashle; zaten hashliyse dokunma.
            string pinSaklanacak = u.Pin ?? "";
            if (!PinHasher.IsHashed(pinSaklanacak))
                pinSaklanacak = PinHasher.Hash(pinSaklanacak);

            cmd.Parameters.AddWithValue("@ad", u.Ad ?? "");
            cmd.Parameters.AddWithValue("@pin", pinSaklanacak);
            // The role is written from IsAdmin and not copied from Rol, so any role other than
            // admin is saved as kasiyer.
            cmd.Parameters.AddWithValue("@rol", admin ? "admin" : "kasiyer");
            cmd.Parameters.AddWithValue("@aktif", u.Aktif ? 1 : 0);
            // For example, an admin with CanIade false is still saved with can_iade 1, while a
            // cashier keeps each flag exactly as set.
            cmd.Parameters.AddWithValue("@iade",  admin || u.CanIade    ? 1 : 0);
            cmd.Parameters.AddWithValue("@isk",   admin || u.CanIskonto ? 1 : 0);
            cmd.Parameters.AddWithValue("@ayar",  admin || u.CanAyarlar ? 1 : 0);
            cmd.Parameters.AddWithValue("@urun",  admin || u.CanUrun    ? 1 : 0);
            cmd.Parameters.AddWithValue("@iptal", admin || u.CanIptal   ? 1 : 0);
        }

        public void Delete(long id)
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // Removes the row outright instead of clearing aktif. An id that matches no
                    // row affects nothing.
                    cmd.CommandText = "DELETE FROM users WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public int Count()
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // Counts inactive users as well as active ones.
                    cmd.CommandText = "SELECT COUNT(*) FROM users;";
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        public int ActiveAdminCount()
        {
            using (var con = Database.GetConnection())
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // The role is matched against the exact string admin, which Bind writes for
                    // every admin.
                    cmd.CommandText = "SELECT COUNT(*) FROM users WHERE aktif=1 AND rol='admin';";
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Hiç kullanıcı yoksa (ilk kurulum) varsayılan bir Yönetici + PIN 1234 ekler.
        /// </summary>
        public void EnsureDefaultAdmin()
        {
            // Any error, such as a failed connection or a missing table, is swallowed, and the
            // method returns without seeding an admin.
            try
            {
                using (var con = Database.GetConnection())
                {
                    con.Open();
                    long n;
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM users;";
                        n = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                    // Any existing row stops seeding, even a single inactive cashier.
                    if (n > 0) return;

                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = @"
INSERT INTO users (ad, pin, rol, aktif, can_iade, can_iskonto, can_ayarlar, can_urun, can_iptal, created_at)
VALUES ('Yönetici',@pin,'admin',1,1,1,1,1,1,@created);";
                        cmd.Parameters.AddWithValue("@pin", PinHasher.Hash("1234"));
                        cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString(Database.DateFormat));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }
    }
}
