using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace EsnafKasa.Online
{
    /// <summary>Brarizo'dan gelen bir ürün (katalog içe aktarma ekranının okuduğu alanlar).</summary>
    public class OnlineProduct
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        /// <summary>"kg" (tartılı) ya da "adet".</summary>
        public string Unit { get; set; }
        public decimal Price { get; set; }
        public string Barcode { get; set; }
        public string Plu { get; set; }
        public decimal Stock { get; set; }
        public decimal TaxRate { get; set; }
        /// <summary>Tam adres ya da api_base'e göre göreli yol (ör. "images/elma.png").</summary>
        public string ImageUrl { get; set; }
    }

    /// <summary>
    /// Brarizo API istemcisi. Adres AYARLAR'daki api_base, anahtar api_token ayarından okunur.
    /// Hatalar, ekranda gösterilecek Türkçe mesajlı istisnaya çevrilir.
    /// </summary>
    public class BrarizoApiClient
    {
        /// <summary>Bu token girilince Örnek Satıcı (demo) ürünleri listelenir.</summary>
        public const string DemoToken = "DEMO";
        private const string DefaultBase = "https://api.brarizo.com";

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private static string Token => (AppSettings.Get("api_token", "") ?? "").Trim();

        private static string BaseUrl
        {
            get
            {
                string b = (AppSettings.Get("api_base", "") ?? "").Trim();
                return (b.Length == 0 ? DefaultBase : b).TrimEnd('/');
            }
        }

        public bool IsConfigured => Token.Length > 0;

        public bool IsDemoMode => Token == DemoToken;

        public Task<List<OnlineProduct>> GetDemoProductsAsync() => GetProductsAsync("api/pos/demo-products", true);

        /// <summary>Dükkânın Brarizo'daki kendi tezgâhı (token gerekir).</summary>
        public Task<List<OnlineProduct>> GetTezgahProductsAsync() => GetProductsAsync("api/pos/tezgah/products", true);

        public Task<List<OnlineProduct>> GetStandartKatalogAsync() => GetProductsAsync("api/pos/standart-katalog", true);

        /// <summary>Standart katalog, token olmadan.</summary>
        public Task<List<OnlineProduct>> GetStandartKatalogPublicAsync() => GetProductsAsync("api/public/standart-katalog", false);

        /// <summary>Görseli indirir; adres boşsa null. Göreli adres api_base'e eklenir.</summary>
        public async Task<byte[]> DownloadImageAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            url = url.Trim();
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = BaseUrl + "/" + url.TrimStart('/');
            using (var resp = await SendAsync(url, null))
                return await resp.Content.ReadAsByteArrayAsync();
        }

        private static async Task<List<OnlineProduct>> GetProductsAsync(string route, bool withToken)
        {
            string token = null;
            if (withToken)
            {
                token = Token;
                if (token.Length == 0)
                    throw new InvalidOperationException("API anahtarı (token) girilmemiş. AYARLAR'dan api_token girin.");
            }
            using (var resp = await SendAsync(BaseUrl + "/" + route, token))
            {
                string json = await resp.Content.ReadAsStringAsync();
                try
                {
                    return JsonConvert.DeserializeObject<List<OnlineProduct>>(json) ?? new List<OnlineProduct>();
                }
                catch (JsonException)
                {
                    throw new InvalidOperationException("Sunucudan gelen ürün listesi okunamadı (beklenmeyen biçim).");
                }
            }
        }

        private static async Task<HttpResponseMessage> SendAsync(string url, string token)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                throw new InvalidOperationException("Sunucu adresi geçersiz: " + url + " (AYARLAR'daki api_base değerini kontrol edin).");
            HttpResponseMessage resp;
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    resp = await Http.SendAsync(req);
                }
            }
            catch (HttpRequestException ex)
            {
                throw new InvalidOperationException("Brarizo sunucusuna bağlanılamadı (" + url + "): "
                    + (ex.InnerException?.Message ?? ex.Message));
            }
            catch (TaskCanceledException)
            {
                throw new InvalidOperationException("Brarizo sunucusu zamanında yanıt vermedi (" + url + ").");
            }

            if (resp.IsSuccessStatusCode) return resp;
            int code = (int)resp.StatusCode;
            string reason = resp.ReasonPhrase;
            resp.Dispose();
            if (code == 401 || code == 403)
                throw new InvalidOperationException("API anahtarı (token) reddedildi. AYARLAR'daki api_token değerini kontrol edin.");
            if (code == 404)
                throw new InvalidOperationException("Sunucuda bulunamadı (HTTP 404): " + url);
            throw new InvalidOperationException("Brarizo sunucusu hata döndürdü (HTTP " + code + " " + reason + ").");
        }
    }
}
