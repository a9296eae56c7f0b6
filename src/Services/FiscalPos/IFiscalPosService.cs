using EsnafKasa.Models;

namespace EsnafKasa.Services.FiscalPos
{
    /// <summary>
    /// For a Split payment, SendSale reports the card and cash parts as separate amounts.
    /// </summary>
    public interface IFiscalPosService
    {
        bool IsConfigured { get; }

        string DeviceInfo { get; }

        /// <summary>Bağlantı / cihaz hazır mı kontrol et.</summary>
        FiscalPosResult TestConnection();

        /// <summary>Satışı mali cihaza gönder (mali fiş kes).</summary>
        FiscalPosResult SendSale(Sale sale, PaymentType payment, decimal cardAmount, decimal cashAmount);
    }
}
