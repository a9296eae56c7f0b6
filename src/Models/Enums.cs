namespace EsnafKasa.Models
{
    /// <summary>
    /// Ödeme yöntemi:
    /// Cash = nakit, Card = kart, Other = havale/pos vb.
    /// Split = Kart + Nakit (hem kasada hem kredi kartı POS'unda işlem yapılır).
    /// Account = Veresiye / Cari hesap (tahsilat sonradan yapılır).
    /// </summary>
    public enum PaymentType
    {
        /// <summary>
        /// The numbers are explicit; append new types instead of renumbering them.
        /// </summary>
        Cash = 0,
        Card = 1,
        Other = 2,
        /// <summary>
        /// Split has a card part and a cash part, which SendSale takes as separate amounts.
        /// </summary>
        Split = 3,
        Account = 4
    }

    /// <summary>
    /// Ürünün birimi:
    /// Piece = Adet, Weight = Tartılı
    /// </summary>
    public enum UnitType
    {
        /// <summary>
        /// Weighed quantities are fractional, which is why quantities are decimal.
        /// </summary>
        Piece = 0,
        Weight = 1,
    }

    /// <summary>
    /// Stok hareketi tipi:
    /// Purchase = Alım (girdi) - Sale = Satış (çıktı) - Adjustment = Düzeltme - Waste = Fire/Zayi
    /// ReturnToStock = İade / iptal ile stoğa geri giriş
    /// </summary>
    public enum StockMovementType
    {
        Purchase = 0,
        Sale = 1,
        Adjustment = 2,
        Waste = 3,
        ReturnToStock = 4
    }
}
