using System;
using System.Collections.Generic;
using EsnafKasa.Models;

namespace EsnafKasa.Data
{
    /// <summary>
    /// Save and SaveReturn are documented as atomic across several tables. A partial write would
    /// leave stock, cash and receipts out of step. Returned quantities are decimal because weighed
    /// items can be returned in fractions.
    /// </summary>
    public interface ISaleRepository
    {
        // Satış kaydet — atomik (sales + sale_items + stok + hareketler)
        long Save(Sale sale);

        // Günlük özet
        DailyResult DailySummary(DateTime day);

        // Liste / arama
        List<SaleListItem> List(DateTime from, DateTime to, string search = null);

        // Detay
        Sale GetById(long id);

        /// <summary>Bir satır kalemi için daha önce iade edilmiş toplam miktarın haritasını döndürür.</summary>
        Dictionary<long, decimal> ReturnedQtyByItem(long originalSaleId);

        /// <summary>
        /// İade fişini kaydeder — atomik olarak:
        /// returns + return_items + stok girişi + stock_movements + orijinal satışın returned_amount alanı + kasadan nakit çıkarma.
        /// </summary>
        long SaveReturn(long originalSaleId, IList<ReturnLine> returnLines,
                        PaymentType paymentType, decimal refundCash, string note);

        /// <summary>Satışı iptal eder; kasada bu satışa ait nakit varsa düşürür.</summary>
        void Void(long saleId, string voidedBy);

        /// <summary>Satışın ödeme tipini değiştirir (nakit kasayı senkron tutar).</summary>
        void ChangePaymentType(long saleId, PaymentType newType);
    }
}
