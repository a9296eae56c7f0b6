using System.Collections.Generic;
using EsnafKasa.Models;

namespace EsnafKasa.Data
{
    public interface IProductRepository
    {
        // CRUD
        long Insert(Product p);
        void Update(Product p);
        /// <summary>
        /// Unlike DeleteDemo, this keeps the row in the database.
        /// </summary>
        void SoftDelete(long id);

        /// <summary>Demo verilerini kalıcı olarak siler; gerçek ürünlere dokunmaz.</summary>
        int DeleteDemo();

        /// <summary>Veritabanında kaç demo ürün var?</summary>
        int CountDemo();

        /// <summary>Aynı online ID'li demo ürün zaten var mı?</summary>
        bool DemoExistsByOnlineId(string onlineId);

        // Listeleme / arama
        List<Product> All(bool onlyActive = true);
        /// <summary>
        /// Product code and stok number are separate lookup keys; a match on one says nothing about
        /// the other.
        /// </summary>
        Product FindByCode(string code);
        Product FindByStokNo(string stokNo);

        /// <summary>Sık Kullanılanlar — hızlı satış ekranının üst bölmesindeki ürünler.</summary>
        List<Product> GetPinned();

        /// <summary>Bir ürünün sabitli durumunu günceller.</summary>
        void SetPinned(long id, bool pinned);

        // Görsel - ayrı SELECT ile çekilir, listelerde taşınmaz
        byte[] GetImage(long id);

        Product Get(long id);
    }
}
