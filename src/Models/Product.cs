using System;

namespace EsnafKasa.Models
{
    /// <summary>Ürün (stok) kartı — products tablosunun bir satırı.</summary>
    public class Product
    {
        public long Id { get; set; }
        public string Barcode { get; set; }
        public string Plu { get; set; }
        public string StokNo { get; set; }
        public string Name { get; set; }
        public string Aciklama { get; set; }
        public string Category { get; set; }
        public UnitType UnitType { get; set; }
        /// <summary>Fiyat1 = Perakende (price sütunu).</summary>
        public decimal Price { get; set; }
        public decimal TaxRate { get; set; }
        public decimal Stock { get; set; }
        public decimal CostPrice { get; set; }
        public decimal MinStock { get; set; }
        public bool IsActive { get; set; } = true;
        public string OnlineId { get; set; }
        public bool IsOnline { get; set; }
        public bool IsPinned { get; set; }
        public int PinOrder { get; set; }
        public bool IsDemo { get; set; }
        /// <summary>Küçültülmüş görsel; listelerde taşınmaz (bkz. ProductRepository.GetImage).</summary>
        public byte[] Image { get; set; }
        public DateTime CreatedAt { get; set; }

        // fiyat2..fiyat10 (indeks = seviye; 0 ve 1 kullanılmaz).
        private readonly decimal[] _fiyat = new decimal[11];

        public string UnitLabel => UnitType == UnitType.Weight ? "kg" : "adet";

        /// <summary>Seviye fiyatı: 1 = Price, 2..10 = fiyat2..fiyat10.</summary>
        public decimal GetPrice(int level)
        {
            if (level <= 1 || level > 10) return Price;
            return _fiyat[level];
        }

        public void SetPrice(int level, decimal value)
        {
            if (level == 1) Price = value;
            else if (level >= 2 && level <= 10) _fiyat[level] = value;
        }
    }
}
