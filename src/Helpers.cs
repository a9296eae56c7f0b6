using System;
using System.Globalization;

namespace EsnafKasa
{
    public static class Helpers
    {
        private static readonly CultureInfo Tr = new CultureInfo("tr-TR");

        /// <summary>"1.500,50" veya "1500.50" gibi metni sayıya çevirir.</summary>
        public static decimal ParseDecimal(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return 0m;

            // Hem '.' hem ',' destekle: son ayracı ondalık kabul et.
            // Virgülsüz ve noktası üçerli gruplar ayıran tutar ("2.000", "1.250.000") binliktir.
            string normalized = s.Replace(',', '.');
            // The index is taken after commas become dots, so the last separator of either kind is
            // the decimal point: "1.500,50" gives "1500.50".
            int lastDot = normalized.LastIndexOf('.');
            // Only dot-grouped thousands with no comma match this, e.g. "1.250.000" becomes
            // 1250000. Without it, "2.000" would fall through to the next branch and parse as 2.
            if (System.Text.RegularExpressions.Regex.IsMatch(s, @"^-?[1-9]\d{0,2}(\.\d{3})+$"))
                normalized = s.Replace(".", "");
            else if (lastDot >= 0)
            {
                string intPart = normalized.Substring(0, lastDot).Replace(".", "");
                string decPart = normalized.Substring(lastDot + 1);
                normalized = intPart + "." + decPart;
            }

            if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal result))
                return result;
            // Text that cannot be parsed also gives 0, so callers cannot tell it apart from empty
            // input.
            return 0m;
        }

        public static string Money(decimal v) => v.ToString("N2", Tr) + " ₺";
        public static string Qty(decimal v) => v.ToString("0.###", Tr);

        /// <summary>Türkçe harfleri karşılaştırılabilir hâle getirir: büyük/küçük harf + İ/ı dengelemesi.</summary>
        public static string NormalizeTr(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // 'I' maps to 'ı' and 'İ' to 'i' before lowering, so matching follows Turkish casing
            // rather than invariant casing.
            s = s.Replace('İ', 'i').Replace('I', 'ı');
            return s.ToLowerInvariant();
        }

        /// <summary>
        /// Türkçe-duyarlı "içerir" kontrolü — Contains'in İ/i veya I/ı hatasını düzeltir.
        /// Aranan terim önceden NormalizeTr ile normalleştirilmiş olmalıdır.
        /// </summary>
        public static bool ContainsTr(string source, string normalizedTerm)
        {
            // An empty term matches every source, including a null one.
            if (string.IsNullOrEmpty(normalizedTerm)) return true;
            if (string.IsNullOrEmpty(source)) return false;
            return NormalizeTr(source).IndexOf(normalizedTerm, StringComparison.Ordinal) >= 0;
        }
    }
}
