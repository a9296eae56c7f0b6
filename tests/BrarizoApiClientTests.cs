using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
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
        private readonly int _port;

        public BrarizoApiClientTests()
        {
            // Port 0 lets the OS pick a free loopback port; the probe is stopped so the stub can
            // listen on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _stub.Start(_port, Token);
            Database.Initialize(_dbPath);
            // Points the client's settings at the stub and its token.
            AppSettings.Set("api_base", "http://127.0.0.1:" + _port);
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

            // The counts and values below come from data/tezgah.json served by the stub.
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
            // The stub answers 401 to any token but its own; the client must turn that into a
            // message containing these words.
            AppSettings.Set("api_token", "yanlis");

            var ex = await Assert.ThrowsAnyAsync<Exception>(() => _api.GetTezgahProductsAsync());
            Assert.Contains("token", ex.Message);
            Assert.Contains("reddedildi", ex.Message);
        }

        [Fact]
        public async Task ImageDownloads()
        {
            byte[] png = await _api.DownloadImageAsync("images/meyve.png");

            // The first four bytes of every PNG file.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
        }

        [Fact]
        public async Task ImportedWeighedProductIsStoredAsWeightWithOnlineId()
        {
            // Formun yolu: katalogu çek, görseli indir, MapToProduct ile ürüne çevir, ekle.
            var op = (await _api.GetStandartKatalogPublicAsync()).Single(p => p.Id == "std-1004");
            // MapToProduct is private static and reached by reflection; renaming or changing its
            // signature breaks this test only at run time.
            var map = typeof(CatalogImportForm).GetMethod("MapToProduct", BindingFlags.NonPublic | BindingFlags.Static);
            var product = (Product)map.Invoke(null, new object[] { op });
            product.Image = await _api.DownloadImageAsync(op.ImageUrl);
            var repo = new ProductRepository();
            repo.Insert(product);

            var stored = repo.All(false).Single(p => p.OnlineId == "std-1004");
            Assert.Equal("Domates", stored.Name);
            Assert.Equal(UnitType.Weight, stored.UnitType);
            // This weighed catalog item has no barcode, so none is stored.
            Assert.Null(stored.Barcode);
            Assert.True(stored.IsOnline);
            Assert.Equal(product.Image, repo.GetImage(stored.Id));
        }

        // await'lerin devamı bu kuyruğa düşer ve testin kendi iş parçacığında çalışır.
        private sealed class Queue : SynchronizationContext
        {
            private readonly System.Collections.Concurrent.ConcurrentQueue<Action> _work = new System.Collections.Concurrent.ConcurrentQueue<Action>();
            /// <summary>
            /// Send is not overridden and runs synchronously; only Post is deferred to the test
            /// thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => _work.Enqueue(() => d(state));
            public void Drain() { while (_work.TryDequeue(out var a)) a(); }
        }

        // Formu gösterir; açılan bilgi kutularını kapatarak iş bitene dek mesaj döngüsünü ve kuyruğu çevirir.
        private static void Run(Form f, Func<bool> done)
        {
            var old = SynchronizationContext.Current;
            var queue = new Queue();
            SynchronizationContext.SetSynchronizationContext(queue);
            using (var closer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                // Closes any modal form every 200 ms so message boxes opened by the form cannot
                // block the loop.
                closer.Tick += (s, e) => { foreach (var m in Application.OpenForms.Cast<Form>().Where(o => o.Modal).ToList()) m.Close(); };
                closer.Start();
                // Showing the form raises Shown, which starts its first load.
                if (!f.Visible) f.Show();
                // Up to 1000 rounds with 10 ms sleeps, roughly 10 seconds plus work, before done()
                // is asserted.
                for (int i = 0; i < 1000 && !done(); i++) { Application.DoEvents(); queue.Drain(); Thread.Sleep(10); }
                Assert.True(done());
            }
            SynchronizationContext.SetSynchronizationContext(old);
        }

        private static void Call(Form f, string method)
        {
            Task task = null;                    // Run'ın kuyruğu kurulduktan sonra başlatılır: await'ler ona döner
            // The Task returned by the private method is polled through IsCompleted until it
            // finishes.
            Run(f, () => (task = task ?? (Task)typeof(CatalogImportForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null)).IsCompleted);
        }

        [Fact]
        public void DemoImportTakesTheCheckedRowOfASortedGridAndStandardCatalogIsNoDemo()
        {
            // Restarted with the demo token as its own, so every route accepts it, not only the
            // demo route.
            _stub.Stop();
            _stub.Start(_port, BrarizoApiClient.DemoToken);
            AppSettings.Set("api_token", BrarizoApiClient.DemoToken);
            var repo = new ProductRepository();
            using (var f = new CatalogImportForm())
            {
                var grid = f.Controls.OfType<DataGridView>().Single();
                Run(f, () => grid.Rows.Count > 0);                       // Shown: demo listesi
                // Sorting descending makes row 0 differ from list order, so the import must follow
                // the checked row of the view.
                grid.Sort(grid.Columns["Urun"], System.ComponentModel.ListSortDirection.Descending);
                grid.Rows[0].Cells["Sec"].Value = true;
                Call(f, "ImportSelected");
                Assert.Equal(grid.Rows[0].Cells["Urun"].Value, repo.All(false).Single(p => p.IsDemo).Name);

                Call(f, "LoadStandartKatalog");
                grid.Rows[0].Cells["Sec"].Value = true;
                var standard = grid.Rows[0].Cells["Urun"].Value;
                Call(f, "ImportSelected");
                // The standard-catalog import adds a product not marked demo, and the earlier demo
                // product stays the only demo one.
                Assert.Single(repo.All(false), p => p.IsDemo);
                Assert.Single(repo.All(false), p => p.Name == (string)standard && !p.IsDemo);
            }
        }
    }
}
