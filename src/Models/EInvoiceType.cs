/*
 * Distinguishes EArsiv, value 0, from EFatura, value 1, for e-invoices.
 */
namespace EsnafKasa.Models
{
    public enum EInvoiceType { EArsiv = 0, EFatura = 1 }
}
