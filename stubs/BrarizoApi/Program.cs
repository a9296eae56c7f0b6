// Stand-in for the maker's Brarizo API (the online catalog behind CatalogImportForm), which cannot be had here.
// It serves the routes BrarizoApiClient calls, on http://127.0.0.1:<port>/ only, from the files in data/:
//   GET /api/pos/demo-products        demo seller      (bearer token: the given token or "DEMO")
//   GET /api/pos/tezgah/products      one shop's counter (bearer token)
//   GET /api/pos/standart-katalog     standard catalog (bearer token)
//   GET /api/public/standart-katalog  standard catalog (no token)
//   GET /images/NAME.png              product images   (no token)
// A missing or wrong token gets 401. Usage: mono BrarizoApi.exe <port> <token>
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrarizoApi
{
    public sealed class BrarizoStub
    {
        private HttpListener _listener;
        private string _token;
        private readonly string _dataDir =
            Path.Combine(Path.GetDirectoryName(typeof(BrarizoStub).Assembly.Location), "data");

        public void Start(int port, string token)
        {
            _token = token;
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Task.Run(Loop);
        }

        public void Stop()
        {
            try { _listener?.Close(); } catch { }
        }

        private async Task Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; } // durduruldu
                try { Handle(ctx); } catch { }
                try { ctx.Response.Close(); } catch { }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            string bearer = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null;
            bool ok = bearer == _token;

            string file = null;
            switch (path)
            {
                case "/api/pos/demo-products": file = "demo.json"; ok |= bearer == "DEMO"; break;
                case "/api/pos/tezgah/products": file = "tezgah.json"; break;
                case "/api/pos/standart-katalog": file = "standart-katalog.json"; break;
                case "/api/public/standart-katalog": file = "standart-katalog.json"; ok = true; break;
                default:
                    if (path.StartsWith("/images/") && path.EndsWith(".png") && path.IndexOf("..") < 0)
                    {
                        string img = Path.Combine(_dataDir, path.Substring(8));
                        if (File.Exists(img)) { Send(ctx, 200, "image/png", File.ReadAllBytes(img)); return; }
                    }
                    SendError(ctx, 404, "Bulunamadı: " + path);
                    return;
            }
            if (!ok) { SendError(ctx, 401, "Geçersiz veya eksik token."); return; }
            Send(ctx, 200, "application/json; charset=utf-8", File.ReadAllBytes(Path.Combine(_dataDir, file)));
        }

        private static void SendError(HttpListenerContext ctx, int code, string msg)
        {
            Send(ctx, code, "application/json; charset=utf-8",
                Encoding.UTF8.GetBytes("{\"error\": \"" + msg.Replace("\"", "'") + "\"}"));
        }

        private static void Send(HttpListenerContext ctx, int code, string type, byte[] body)
        {
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: BrarizoApi.exe <port> <token>");
                return 2;
            }
            new BrarizoStub().Start(port, args[1]);
            Console.WriteLine("Brarizo API stand-in listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
