using System;
using System.Collections.Generic;

namespace EsnafKasa.Models
{
    /// <summary>Satış (veya is_return=1 ise iade) fişi — sales tablosu.</summary>
    public class Sale
    {
        public long Id { get; set; }
        public string SaleNo { get; set; }
        /// <summary>KDV hariç toplam.</summary>
        public decimal Subtotal { get; set; }
        /// <summary>Satır indirimlerinin toplamı.</summary>
        public decimal Discount { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal Total { get; set; }
        public PaymentType PaymentType { get; set; }
        public decimal CashReceived { get; set; }
        public decimal CashChange { get; set; }
        /// <summary>Parçalı ödemede parçaların JSON'u, örn. {"nakit":50.00,"kart":25.50}.</summary>
        public string PaymentBreakdown { get; set; }
        public bool IsReturn { get; set; }
        public long? OriginalSaleId { get; set; }
        public long? CustomerId { get; set; }
        public long? UserId { get; set; }
        public long? ShiftId { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool IsVoided { get; set; }
        public string VoidedAt { get; set; }
        public string VoidedBy { get; set; }
        public List<SaleItem> Items { get; set; } = new List<SaleItem>();
    }

    /// <summary>Satış kalemi — sale_items tablosu.</summary>
    public class SaleItem
    {
        public long Id { get; set; }
        public long? ProductId { get; set; }
        public string Name { get; set; }
        public UnitType UnitType { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>KDV dahil birim fiyat.</summary>
        public decimal UnitPrice { get; set; }
        public decimal UnitCost { get; set; }
        public decimal TaxRate { get; set; }
        /// <summary>Satır indirimi (TUTAR, KDV dahil).</summary>
        public decimal LineDiscount { get; set; }

        /// <summary>line_total = quantity*unit_price - line_discount.</summary>
        public decimal LineTotal => Math.Round(Quantity * UnitPrice - LineDiscount, 2);

        public string UnitLabel => UnitType == UnitType.Weight ? "kg" : "adet";
    }

    /// <summary>Satış geçmişi listesindeki bir satır.</summary>
    public class SaleListItem
    {
        public long Id { get; set; }
        public string SaleNo { get; set; }
        public decimal Total { get; set; }
        public PaymentType PaymentType { get; set; }
        public bool IsReturn { get; set; }
        public long? OriginalSaleId { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>Bu satıştan iade edilen toplam (pozitif).</summary>
        public decimal RefundedTotal { get; set; }
        public bool IsVoided { get; set; }

        public string PaymentLabel
        {
            get
            {
                switch (PaymentType)
                {
                    case PaymentType.Cash: return "Nakit";
                    case PaymentType.Card: return "Kart";
                    case PaymentType.Split: return "Parçalı";
                    case PaymentType.Account: return "Veresiye";
                    default: return "Diğer";
                }
            }
        }
    }

    /// <summary>İade edilecek bir kalem (bkz. SaleRepository.SaveReturn).</summary>
    public class ReturnLine
    {
        public long? ProductId { get; set; }
        public string Name { get; set; }
        public UnitType UnitType { get; set; }
        public decimal ReturnQty { get; set; }
        /// <summary>Birim başına gerçekten ödenen fiyat (satır indirimi dağıtılmış).</summary>
        public decimal UnitPrice { get; set; }
        public decimal UnitCost { get; set; }
        public decimal TaxRate { get; set; }
    }
}
