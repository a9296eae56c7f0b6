using System;

namespace EsnafKasa.Models
{
    /// <summary>Cari (veresiye) müşteri — customers tablosu. Bakiye hareketlerden hesaplanır.</summary>
    public class Customer
    {
        public long Id { get; set; }
        public string Ad { get; set; }
        public string Telefon { get; set; }
        /// <summary>1..10; satışta uygulanan fiyat seviyesi.</summary>
        public int FiyatSeviyesi { get; set; } = 1;
        /// <summary>0 = limitsiz.</summary>
        public decimal RiskLimiti { get; set; }
        public string Notlar { get; set; }
        public DateTime OlusturmaTarihi { get; set; }
        public decimal Bakiye { get; set; }
    }

    /// <summary>Cari hareket — customer_transactions tablosu.</summary>
    public class CustomerTransaction
    {
        public long Id { get; set; }
        public long CustomerId { get; set; }
        /// <summary>"borc" | "tahsilat" (bkz. CustomerTxnType).</summary>
        public string Tip { get; set; }
        public decimal Tutar { get; set; }
        public DateTime Tarih { get; set; }
        public long? SaleId { get; set; }
        public string Aciklama { get; set; }
        /// <summary>Ekstrede bu harekete kadarki bakiye.</summary>
        public decimal Kalan { get; set; }

        public bool IsBorc => Tip == CustomerTxnType.Borc;
    }
}
