using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using EsnafKasa.Online;

namespace EsnafKasa.Services.Touch
{
    /// <summary>
    /// Seri (PenMount tipi) dokunmatik kontrolcu surucusu.
    ///
    /// Paket 5 bayt: 1. bayt durum (ust biti 1; 0x40 = parmak basili), ardindan ust biti 0 olan
    /// 4 veri bayti. Ham X = B1*128 + B2, ham Y = B3*128 + B4 (14 bit, 0..16383).
    /// Kalibrasyon sirasinda yalniz ham degerler tutulur; disinda ham nokta kayitli afin ile
    /// (x = a*rx + b*ry + c, y = d*rx + e*ry + f) ekrana eslenir ve imlec oraya tasinir.
    /// Ayarlar: touch_port, touch_baud (varsayilan 9600), touch_calib ("a;b;c;d;e;f", invariant).
    /// </summary>
    public static class TouchDriver
    {
        private const string KeyPort = "touch_port", KeyBaud = "touch_baud", KeyCalib = "touch_calib";
        private const int DefaultBaud = 9600;
        private const int MOUSEEVENTF_LEFTDOWN = 0x0002, MOUSEEVENTF_LEFTUP = 0x0004;

        private static readonly object _lock = new object();
        private static volatile bool _running, _calibrating;
        private static volatile double[] _calib;      // a,b,c,d,e,f; null = kalibrasyon yok (imlec oynatilmaz)
        private static readonly byte[] _pkt = new byte[5];
        private static int _idx;                      // pakette siradaki bayt; 0 = paket basi bekleniyor
        private static bool _down;                    // son paketteki basili durumu
        private static bool _noMouseEvent;            // user32 yok (Mono): yalniz imlec tasinir

        [DllImport("user32.dll")]
        private static extern void mouse_event(int flags, int dx, int dy, int data, UIntPtr extraInfo);

        /// <summary>true iken imlec oynatilmaz, yalniz ham degerler guncellenir.</summary>
        public static bool Calibrating { get => _calibrating; set => _calibrating = value; }
        /// <summary>Port acik ve arka planda okunuyor mu.</summary>
        public static bool Running => _running;
        public static int LastRawX { get; private set; }
        public static int LastRawY { get; private set; }
        public static int LastB1 { get; private set; }
        public static int LastB2 { get; private set; }
        public static int LastB3 { get; private set; }
        public static int LastB4 { get; private set; }

        /// <summary>Ayarlardaki portu acar ve okumaya baslar. Port yok ya da acilmiyorsa sessizce calismaz.</summary>
        public static void Start()
        {
            lock (_lock)
            {
                if (_running) return;
                string port = AppSettings.Get(KeyPort, "").Trim();
                if (port.Length == 0) return;
                int baud;
                if (!int.TryParse(AppSettings.Get(KeyBaud, "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out baud) || baud <= 0)
                    baud = DefaultBaud;
                LoadCalib();

                Stream s = OpenPort(port, baud);
                if (s == null) return;
                _idx = 0;
                _running = true;
                new Thread(() => ReadLoop(s)) { IsBackground = true, Name = "TouchDriver" }.Start();
            }
        }

        private static Stream OpenPort(string port, int baud)
        {
            SerialPort sp = null;
            try
            {
                sp = new SerialPort(port, baud, Parity.None, 8, StopBits.One) { ReadTimeout = 250 };
                sp.Open();
                try { sp.DiscardInBuffer(); } catch { }       // acilmadan once birikmis eski veri
                return sp.BaseStream;
            }
            catch { try { sp?.Dispose(); } catch { } return null; }
        }

        private static void ReadLoop(Stream s)
        {
            var buf = new byte[256];
            while (true)
            {
                int n;
                try { n = s.Read(buf, 0, buf.Length); }
                catch (TimeoutException) { continue; }
                catch { break; }                              // port koptu / kapandi
                if (n <= 0) break;
                Feed(buf, n);
            }
            _running = false;
            try { s.Dispose(); } catch { }
        }

        /// <summary>
        /// Okunan bir parcayi isler. Yarim paket sonraki cagriya tasinir; ust biti 1 olan bayt yeni
        /// paket baslatir (yarim kalan atilir), paket basi beklenirken gelen veri bayti atlanir.
        /// </summary>
        internal static void Feed(byte[] buf, int count)
        {
            for (int i = 0; i < count; i++)
            {
                byte b = buf[i];
                if ((b & 0x80) != 0) { _pkt[0] = b; _idx = 1; continue; }
                if (_idx == 0) continue;
                _pkt[_idx++] = b;
                if (_idx == _pkt.Length) { _idx = 0; OnPacket(); }
            }
        }

        private static void OnPacket()
        {
            LastB1 = _pkt[1]; LastB2 = _pkt[2]; LastB3 = _pkt[3]; LastB4 = _pkt[4];
            LastRawX = _pkt[1] * 128 + _pkt[2];
            LastRawY = _pkt[3] * 128 + _pkt[4];
            bool down = (_pkt[0] & 0x40) != 0;
            bool changed = down != _down;
            _down = down;
            int x, y;
            if (_calibrating || !Map(LastRawX, LastRawY, out x, out y)) return;

            try { Cursor.Position = new Point(x, y); } catch { }
            if (!changed || _noMouseEvent) return;
            try { mouse_event(down ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP, 0, 0, 0, UIntPtr.Zero); }
            catch { _noMouseEvent = true; }                  // Mono: DllNotFound / EntryPointNotFound
        }

        /// <summary>Ham noktayi kayitli afin ile ekrana esler; kalibrasyon yoksa false.</summary>
        internal static bool Map(int rx, int ry, out int x, out int y)
        {
            var c = _calib;
            x = y = 0;
            if (c == null) return false;
            x = (int)Math.Round(c[0] * rx + c[1] * ry + c[2]);
            y = (int)Math.Round(c[3] * rx + c[4] * ry + c[5]);
            return true;
        }

        /// <summary>
        /// En kucuk kareler ile afin katsayilari: cx = {a,b,c} (X icin), cy = {d,e,f} (Y icin).
        /// Noktalar tek dogru uzerindeyse (sistem tekil) false.
        /// </summary>
        public static bool SolveAffine(double[] rx, double[] ry, double[] reqX, double[] reqY, out double[] cx, out double[] cy)
        {
            cx = cy = null;
            int n = rx?.Length ?? 0;
            if (n < 3 || ry == null || reqX == null || reqY == null || ry.Length != n || reqX.Length != n || reqY.Length != n) return false;

            // Ortalamaya gore merkezle: sabit terim ayrisir, kalan 2x2 normal denklemler cozulur.
            double mx = 0, my = 0, mX = 0, mY = 0;
            for (int i = 0; i < n; i++) { mx += rx[i]; my += ry[i]; mX += reqX[i]; mY += reqY[i]; }
            mx /= n; my /= n; mX /= n; mY /= n;
            double suu = 0, svv = 0, suv = 0, suX = 0, svX = 0, suY = 0, svY = 0;
            for (int i = 0; i < n; i++)
            {
                double u = rx[i] - mx, v = ry[i] - my, X = reqX[i] - mX, Y = reqY[i] - mY;
                suu += u * u; svv += v * v; suv += u * v;
                suX += u * X; svX += v * X; suY += u * Y; svY += v * Y;
            }
            double det = suu * svv - suv * suv;
            if (suu <= 0 || svv <= 0 || det <= 1e-9 * suu * svv) return false;

            double a = (suX * svv - svX * suv) / det, b = (svX * suu - suX * suv) / det;
            double d = (suY * svv - svY * suv) / det, e = (svY * suu - suY * suv) / det;
            cx = new[] { a, b, mX - a * mx - b * my };
            cy = new[] { d, e, mY - d * mx - e * my };
            return true;
        }

        /// <summary>Katsayilari ayarlara yazar ve hemen kullanmaya baslar.</summary>
        public static void SaveCalibAffine(double a, double b, double c, double d, double e, double f)
        {
            var v = new[] { a, b, c, d, e, f };
            _calib = v;
            AppSettings.Set(KeyCalib, string.Join(";", Array.ConvertAll(v, t => t.ToString("R", CultureInfo.InvariantCulture))));
        }

        /// <summary>Kayitli kalibrasyonu okur; yoksa/bozuksa kalibrasyonsuz kalir (false).</summary>
        public static bool LoadCalib()
        {
            string[] parts = AppSettings.Get(KeyCalib, "").Split(';');
            var v = new double[6];
            bool ok = parts.Length == 6;
            for (int i = 0; ok && i < 6; i++)
                ok = double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])
                     && !double.IsNaN(v[i]) && !double.IsInfinity(v[i]);
            _calib = ok ? v : null;
            return ok;
        }
    }
}
