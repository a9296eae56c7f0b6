using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using BrarizoApi;
using EsnafKasa.Data;
using EsnafKasa.Forms;
using EsnafKasa.Models;
using EsnafKasa.Online;
using Xunit;

namespace EsnafKasa.Tests
{
    // Brarizo API yerine stubs/BrarizoApi'deki stand-in, boş bir loopback portunda başlatılır.
    [Collection("db")]
    public class BrarizoApiClientTests : IDisposable
    {
        private const string Token = "test-token";
        private readonly BrarizoStub _stub = new BrarizoStub();
        private readonly string _dbPath = Path.Combine(Path.GetTempPath(), "brarizo-" + Guid.NewGuid().ToString("N") + ".db");
        private readonly BrarizoApiClient _api = new BrarizoApiClient();

        public BrarizoApiClientTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _stub.Start(port, Token);
            Database.Initialize(_dbPath);
            AppSettings.Set("api_base", "http://127.0.0.1:" + port);
            AppSettings.Set("api_token", Token);
        }

        public void Dispose()
        {
            _stub.Stop();
            foreach (var f in new[] { _dbPath, _dbPath + "-wal", _dbPath + "-shm" })
                try { File.Delete(f); } catch { }
        }

        [Fact]
        public async Task TezgahListIsParsedIntoOnlineProducts()
        {
            var items = await _api.GetTezgahProductsAsync();

            Assert.Equal(5, items.Count);
            var muz = items.Single(p => p.Id == "tz-101");
            Assert.Equal("Muz", muz.Name);
            Assert.Equal("kg", muz.Unit);
            Assert.Equal(69.9m, muz.Price);
            Assert.Equal("201", muz.Plu);
            Assert.Equal(35m, muz.Stock);
            Assert.Equal("images/meyve.png", muz.ImageUrl);
            Assert.Equal("8690002000010", items.Single(p => p.Id == "tz-103").Barcode);
        }

        [Fact]
        public async Task WrongTokenGivesReadableError()
        {
            AppSettings.Set("api_token", "yanlis");

            var ex = await Assert.ThrowsAnyAsync<Exception>(() => _api.GetTezgahProductsAsync());
            Assert.Contains("token", ex.Message);
            Assert.Contains("reddedildi", ex.Message);
        }

        [Fact]
        public async Task ImageDownloads()
        {
            byte[] png = await _api.DownloadImageAsync("images/meyve.png");

            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
        }

        [Fact]
        public async Task ImportedWeighedProductIsStoredAsWeightWithOnlineId()
        {
            // Formun yolu: katalogu çek, görseli indir, MapToProduct ile ürüne çevir, ekle.
            var op = (await _api.GetStandartKatalogPublicAsync()).Single(p => p.Id == "std-1004");
            var map = typeof(CatalogImportForm).GetMethod("MapToProduct", BindingFlags.NonPublic | BindingFlags.Static);
            var product = (Product)map.Invoke(null, new object[] { op });
            product.Image = await _api.DownloadImageAsync(op.ImageUrl);
            var repo = new ProductRepository();
            repo.Insert(product);

            var stored = repo.All(false).Single(p => p.OnlineId == "std-1004");
            Assert.Equal("Domates", stored.Name);
            Assert.Equal(UnitType.Weight, stored.UnitType);
            Assert.Null(stored.Barcode);
            Assert.True(stored.IsOnline);
            Assert.Equal(product.Image, repo.GetImage(stored.Id));
        }
    }
}
