namespace EsnafKasa.Models
{
    /// <summary>
    /// Veresiye carisi. customer_transactions.tip değerleri (string):
    /// "borc" (müşteri bize borçlandı: veresiye satışı) ve "tahsilat" (borcundan bize ödedi).
    /// </summary>
    public static class CustomerTxnType
    {
        /// <summary>
        /// These are stored as text, so changing a spelling orphans existing rows.
        /// </summary>
        public const string Borc = "borc";
        public const string Tahsilat = "tahsilat";
    }
}
