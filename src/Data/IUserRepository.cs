/*
 * Contract for storing users, checking an id plus PIN at login, and counting users so that a first
 * admin can be seeded and active admins tracked.
 */
using System.Collections.Generic;
using EsnafKasa.Models;

namespace EsnafKasa.Data
{
    public interface IUserRepository
    {
        List<User> All(bool onlyActive = false);
        User Authenticate(long id, string pin);   // id + pin eşleşirse kullanıcıyı döndürür
        /// <summary>Sadece PIN'i değiştirir (hash'leyerek).</summary>
        void SetPin(long id, string newPin);
        long Insert(User u);
        void Update(User u);
        void Delete(long id);
        int Count();
        int ActiveAdminCount();
        void EnsureDefaultAdmin();
    }
}
