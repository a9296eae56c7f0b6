/*
 * Converts between byte arrays and a grouped base-32 text code, and reports license state from
 * stored settings. LicenseManager reads the stored key and tax number on every call and passes
 * them to LicenseVerifier. Validity, expiry and days left all come from that result. Activate
 * stores the key only after the verifier returns Valid, so later Status calls pick it up.
 */
using System;
using System.Text;
using EsnafKasa.Online;

namespace EsnafKasa.Services.Licensing
{
    /// <summary>Base32 literal code: 0123456789ABCDEFGHJKMNPQRSTVWXYZ.
    /// (I, L, O, U are not used; on input O→0, I/L→1 and U→V.)</summary>
    internal static class LicenseCodec
    {
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        public static readonly DateTime BaseDate = new DateTime(2020, 1, 1);

        /// <summary>
        /// Packs bits most-significant first into 5-bit characters, then adds dashes via Group.
        /// Example: byte 0xFF gives its top five bits, 31 ('Z'), then its last three bits shifted
        /// left by two, 28 ('W'), so "ZW".
        /// </summary>
        public static string Encode(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            int bits = 0, value = 0;
            foreach (byte b in bytes)
            {
                // At most 12 bits are pending at this point, so masking to 24 bits keeps value
                // bounded.
                value = ((value << 8) | b) & 0xFFFFFF;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    sb.Append(Alphabet[(value >> bits) & 31]);
                }
            }
            // Leftover bits are padded with zeros on the right; Decode drops them because they
            // never complete a byte.
            if (bits > 0) sb.Append(Alphabet[(value << (5 - bits)) & 31]);
            return Group(sb.ToString());
        }

        /// <summary>
        /// Skips dashes and spaces, ignores case and maps look-alike letters, then emits a byte
        /// whenever 8 bits are pending. Example: "zw" gives value 1020 with 10 bits, emits
        /// (1020&gt;&gt;2)&amp;0xFF = 255, and the 2 padding bits are dropped. Blank input or any
        /// other character returns null; only dashes gives an empty array.
        /// </summary>
        public static byte[] Decode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            System.Collections.Generic.List<byte> list = new System.Collections.Generic.List<byte>();
            int bits = 0, value = 0;
            string s = code.Trim().ToUpperInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '-' || c == ' ') continue;
                if (c == 'O') c = '0';
                else if (c == 'I' || c == 'L') c = '1';
                else if (c == 'U') c = 'V';
                int v = Alphabet.IndexOf(c);
                if (v < 0) return null; // invalid character
                value = (value << 5) | v;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    list.Add((byte)((value >> bits) & 0xFF));
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Puts a dash before every fifth character: 12 characters become ABCDE-FGHJK-MN.
        /// </summary>
        private static string Group(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0 && i % 5 == 0) sb.Append('-');
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    public static class LicenseManager
    {
        /// <summary>
        /// No result is cached. Without a stored key it returns NotActivated without calling the
        /// verifier, and expiry stays DateTime.MinValue.
        /// </summary>
        public static LicenseStatus Status(out DateTime expiry)
        {
            expiry = DateTime.MinValue;
            string code = AppSettings.Get("license_key", "");
            string vkn = AppSettings.Get("business_vkn", "");
            if (string.IsNullOrWhiteSpace(code)) return LicenseStatus.NotActivated;
            return LicenseVerifier.Verify(code, vkn, out expiry);
        }

        public static LicenseStatus Status() { DateTime d; return Status(out d); }

        public static bool IsValid { get { return Status() == LicenseStatus.Valid; } }

        /// <summary>
        /// Returns whatever expiry the verifier set, even when the status is not Valid.
        /// </summary>
        public static DateTime Expiry { get { DateTime d; Status(out d); return d; } }

        /// <summary>Expiry date if the license is valid; otherwise null.</summary>
        public static DateTime? ExpiryDate()
        {
            DateTime d;
            if (Status(out d) == LicenseStatus.Valid) return d;
            return null;
        }

        /// <summary>Days remaining until expiry (0 if expired); null if not valid.</summary>
        public static int? DaysRemaining()
        {
            DateTime exp;
            if (Status(out exp) != LicenseStatus.Valid) return null;
            // Compares dates only: an expiry on the 10th checked on the 7th gives 3, and a past
            // date is clamped to 0.
            int d = (int)(exp.Date - DateTime.Now.Date).TotalDays;
            return d < 0 ? 0 : d;
        }

        /// <summary>Activates with the code (and saves it to the settings).</summary>
        public static LicenseStatus Activate(string code, string vkn, out DateTime expiry)
        {
            // Nothing is stored unless the verifier returns Valid.
            LicenseStatus st = LicenseVerifier.Verify(code, vkn, out expiry);
            if (st == LicenseStatus.Valid)
            {
                AppSettings.Set("business_vkn", (vkn ?? "").Trim());
                // Status later hands this trimmed, upper-cased form back to the verifier together
                // with the stored tax number.
                AppSettings.Set("license_key", (code ?? "").Trim().ToUpperInvariant());
                AppSettings.Set("license_expiry", expiry.ToString("yyyy-MM-dd"));
            }
            return st;
        }
    }
}
