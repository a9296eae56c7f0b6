using System;
using System.Security.Cryptography;

namespace EsnafKasa.Services.Security
{
    /// <summary>
    /// PIN'ler PBKDF2 (SHA-256, tuzlu) ile saklanır: "pbkdf2$&lt;tur&gt;$&lt;tuz&gt;$&lt;hash&gt;" (base64).
    /// Eski kurulumlardaki düz metin PIN'ler Verify ile yine kabul edilir.
    /// </summary>
    public static class PinHasher
    {
        private const string Prefix = "pbkdf2$";
        private const int Iterations = 10000;

        public static string Hash(string pin)
        {
            byte[] salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            byte[] hash = Derive(pin ?? "", salt, Iterations);
            return Prefix + Iterations + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        public static bool IsHashed(string stored)
        {
            return stored != null && stored.StartsWith(Prefix, StringComparison.Ordinal);
        }

        public static bool Verify(string pin, string stored)
        {
            if (pin == null || stored == null) return false;
            if (!IsHashed(stored)) return pin == stored; // eski düz metin PIN
            try
            {
                string[] parts = stored.Split('$');
                if (parts.Length != 4) return false;
                byte[] salt = Convert.FromBase64String(parts[2]);
                byte[] expected = Convert.FromBase64String(parts[3]);
                byte[] actual = Derive(pin, salt, int.Parse(parts[1]));
                int diff = expected.Length ^ actual.Length;
                for (int i = 0; i < Math.Min(expected.Length, actual.Length); i++) diff |= expected[i] ^ actual[i];
                return diff == 0;
            }
            catch { return false; }
        }

        private static byte[] Derive(string pin, byte[] salt, int iterations)
        {
            using (var kdf = new Rfc2898DeriveBytes(pin, salt, iterations, HashAlgorithmName.SHA256))
                return kdf.GetBytes(32);
        }
    }
}
