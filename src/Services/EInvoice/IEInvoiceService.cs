using System.Threading;
using System.Threading.Tasks;
using EsnafKasa.Models;

namespace EsnafKasa.Services.EInvoice
{
    /// <summary>
    /// The calls follow an order: CreateDraftAsync, then SendSmsAsync with the draft uuid, then
    /// SignWithSmsAsync with an operation id and the SMS code.
    /// </summary>
    public interface IEInvoiceService
    {
        bool IsConfigured { get; }

        /// <summary>e-arşiv/e-fatura "taslak" oluştur (henüz resmileşmez).</summary>
        Task<EInvoiceResult> CreateDraftAsync(Models.EInvoice invoice, CancellationToken ct = default);

        /// <summary>Taslak için SMS gönderimini başlat.</summary>
        Task<EInvoiceResult> SendSmsAsync(string invoiceUuid, CancellationToken ct = default);

        /// <summary>SMS kodu ile imzala → fatura resmileşir.</summary>
        Task<EInvoiceResult> SignWithSmsAsync(string invoiceUuid, string operationId, string smsCode, CancellationToken ct = default);
    }
}
