// STAND-IN for the licence authority. EsnafKasa's real licence keys are issued and checked with
// the maker's private key, which cannot be had here. This replacement is compiled into the program
// (see src/EsnafKasa.csproj) and REFUSES EVERY CODE: no key, setting or date makes a licence valid.
// The program therefore always runs on its 30-day trial (TrialManager) and then asks for a licence.
using System;

namespace EsnafKasa.Services.Licensing
{
    public static class LicenseVerifier
    {
        /// <summary>Vergi kimlik numarası: tam 10 hane.</summary>
        public static bool TryParseId(string vkn, out ulong id)
        {
            id = 0;
            string s = (vkn ?? "").Trim();
            if (s.Length != 10) return false;
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return ulong.TryParse(s, out id);
        }

        /// <summary>Stand-in: every code is refused.</summary>
        public static LicenseStatus Verify(string code, string vkn, out DateTime expiry)
        {
            expiry = DateTime.MinValue;
            return LicenseStatus.Invalid;
        }
    }
}
