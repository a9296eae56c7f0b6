/*
 * Contract for customer account storage: customer cards are saved and read, and each customer's
 * transactions feed a balance, a statement and a receivables total across all customers.
 */
using System.Collections.Generic;
using EsnafKasa.Models;

namespace EsnafKasa.Data
{
    public interface ICustomerRepository
    {
        // Cari kartı
        long Insert(Customer c);
        void Update(Customer c);
        List<Customer> All();
        Customer Get(long id);

        // Hareketler / bakiye
        decimal GetBalance(long customerId);
        /// <summary>
        /// saleId is nullable, so a transaction can be recorded without a sale.
        /// </summary>
        long AddTransaction(long customerId, string tip, decimal tutar,
                            long? saleId, string aciklama);
        long? FindCustomerIdBySale(long saleId);
        List<CustomerTransaction> GetStatement(long customerId);

        /// <summary>Toplam alacak (tüm carilerin bakiyesi üzerinden).</summary>
        decimal GetTotalReceivables();
    }
}
