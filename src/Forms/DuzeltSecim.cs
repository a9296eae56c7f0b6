namespace EsnafKasa.Forms
{
    /// <summary>
    /// "Düzelt" çağrısından dönen seçim.
    /// </summary>
    public enum DuzeltSecim
    {
        /// <summary>
        /// Zero is the default, so an unset result reads as cancelled.
        /// </summary>
        Vazgec = 0,   // kullanıcı iptal etti
        Odeme = 1,    // ödeme tipi değişikliği
        Icerik = 2,   // içerik değişikliği
    }
}
