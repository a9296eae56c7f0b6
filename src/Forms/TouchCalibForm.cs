using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using EsnafKasa.Services.Touch;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// 9 noktali dokunmatik kalibrasyon.
    ///
    /// Her noktada kullanici parmagini 3 saniye basili tutar; ilk 0.8 sn atlanir,
    /// kalan ham orneklerin medyani alinir. Dokuz noktadan afin esleme cozulup kaydedilir.
    /// </summary>
    public class TouchCalibForm : Form
    {
        private readonly Point[] _targets;
        private const int N = 9;
        private int _stage;
        private double _elapsed;                   // bu noktada gecen sure (sn)
        private Timer? _timer;
        private bool _ok;
        /// <summary>
        /// Row-major order, matching the index j * 3 + i used for _targets.
        /// </summary>
        private readonly string[] _names = { "SOL ÜST", "ORTA ÜST", "SAĞ ÜST", "SOL ORTA", "MERKEZ", "SAĞ ORTA", "SOL ALT", "ORTA ALT", "SAĞ ALT" };
        private readonly double[] _rx = new double[N];
        private readonly double[] _ry = new double[N];
        /// <summary>
        /// Raw samples for the current point only. They are cleared at each stage change.
        /// </summary>
        private readonly List<int> _sx = new List<int>();
        private readonly List<int> _sy = new List<int>();
        private string _msg = "";

        public TouchCalibForm()
        {
            Text = "Dokunmatik Kalibrasyon";
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.DarkBg;
            DoubleBuffered = true;
            KeyPreview = true;
            TopMost = true;
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            // Uses full screen bounds rather than the working area because the window is
            // borderless, maximized and topmost. E.g. on 1920x1080 the targets are at x
            // 80/960/1840 and y 80/540/1000.
            int w = Screen.PrimaryScreen!.Bounds.Width, h = Screen.PrimaryScreen.Bounds.Height;
            int m = 80;
            var xs = new[] { m, w / 2, w - m };
            var ys = new[] { m, h / 2, h - m };
            _targets = new Point[N];
            for (int j = 0; j < 3; j++) for (int i = 0; i < 3; i++) _targets[j * 3 + i] = new Point(xs[i], ys[j]);

            Shown += (_, _) =>
            {
                // Calibrating is cleared again only on a successful save or when the form closes.
                TouchDriver.Calibrating = true;
                if (!TouchDriver.Running) TouchDriver.Start();
                _sx.Clear(); _sy.Clear();
                _elapsed = 0;
                _timer = new Timer { Interval = 100 };
                _timer.Tick += Tick;
                _timer.Start();
                Invalidate();
            };
        }

        private void Tick(object? sender, EventArgs e)
        {
            // Each 100 ms tick adds 0.1 s. Samples start after about 0.8 s, giving roughly 22
            // readings per point.
            _elapsed += 0.1;
            if (_elapsed > 0.8)
            {
                _sx.Add(TouchDriver.LastRawX);
                _sy.Add(TouchDriver.LastRawY);
            }
            // Whole-second countdown, e.g. 1.2 s elapsed shows 2.
            int left = (int)Math.Ceiling(3 - _elapsed);
            _msg = (_stage + 1) + "/" + N + "  " + _names[_stage] + " noktaya BASTIR ve BEKLE (" + left + ")\r\n"
                 + "ham: X=" + TouchDriver.LastRawX + "  Y=" + TouchDriver.LastRawY
                 + "   [" + TouchDriver.LastB1 + " " + TouchDriver.LastB2 + " " + TouchDriver.LastB3 + " " + TouchDriver.LastB4 + "]";
            Invalidate();
            if (_elapsed >= 3) NextStage();
        }

        private void NextStage()
        {
            _rx[_stage] = Median(_sx);
            _ry[_stage] = Median(_sy);
            _stage++;
            _sx.Clear(); _sy.Clear();
            _elapsed = 0;
            if (_stage >= N) Compute();
        }

        private void Compute()
        {
            // Stopping first matters because a further Tick with _stage == N would index past
            // _names.
            try { _timer?.Stop(); } catch { }

            double minX = _rx[0], maxX = _rx[0], minY = _ry[0], maxY = _ry[0];
            for (int i = 1; i < N; i++)
            {
                if (_rx[i] < minX) minX = _rx[i];
                if (_rx[i] > maxX) maxX = _rx[i];
                if (_ry[i] < minY) minY = _ry[i];
                if (_ry[i] > maxY) maxY = _ry[i];
            }
            // If the readings span less than 2000 raw units on either axis, nothing is saved.
            // Points with no samples give a median of 0, which can produce this result.
            if (maxX - minX < 2000 || maxY - minY < 2000)
            {
                _msg = "KALİBRASYON BAŞARISIZ — noktalar arasında yeterli fark yok.\r\nHer noktaya PARMAĞINIZI BASTIRIP süre boyunca BEKLEYİN.\r\n(ESC ile çık, tekrar deneyin. Fabrika ayarı korunuyor.)";
                _ok = false;
                Invalidate();
                return;
            }

            var reqX = new double[N];
            var reqY = new double[N];
            for (int i = 0; i < N; i++) { reqX[i] = _targets[i].X; reqY[i] = _targets[i].Y; }

            // Solves screen = a·rawX + b·rawY + c separately for X and Y from the nine pairs.
            if (!TouchDriver.SolveAffine(_rx, _ry, reqX, reqY, out double[] cx, out double[] cy))
            {
                _msg = "KALİBRASYON BAŞARISIZ — eşleme çözülemedi.\r\n(ESC ile çık, tekrar deneyin.)";
                _ok = false;
                Invalidate();
                return;
            }

            // Residual in pixels between each mapped raw median and its target, used for the
            // quality rating.
            double maxErr = 0, sumErr = 0;
            for (int i = 0; i < N; i++)
            {
                double px = cx[0] * _rx[i] + cx[1] * _ry[i] + cx[2];
                double py = cy[0] * _rx[i] + cy[1] * _ry[i] + cy[2];
                double err = Math.Sqrt((px - reqX[i]) * (px - reqX[i]) + (py - reqY[i]) * (py - reqY[i]));
                sumErr += err;
                if (err > maxErr) maxErr = err;
            }

            TouchDriver.SaveCalibAffine(cx[0], cx[1], cx[2], cy[0], cy[1], cy[2]);
            TouchDriver.Calibrating = false;
            _ok = true;
            string quality = maxErr <= 15 ? "ÇOK İYİ" : maxErr <= 35 ? "İYİ" : "ZAYIF (panel doğrusal değil olabilir)";
            _msg = "KALİBRASYON KAYDEDİLDİ\r\n9 nokta ölçüldü, afin eşleme uygulandı.\r\nHata: ort " + (sumErr / N).ToString("0") + " px, en çok " + maxErr.ToString("0") + " px — " + quality + "\r\n\r\nArtık ekrana dokunarak deneyin. Pencere kapanıyor...";
            Invalidate();
            // Gives the user about 3.2 s to read the result before closing.
            var closer = new Timer { Interval = 3200 };
            closer.Tick += (_, _) => { closer.Stop(); Close(); };
            closer.Start();
        }

        private static int Median(List<int> values)
        {
            if (values.Count == 0) return 0;
            int[] arr = values.ToArray();
            Array.Sort(arr);
            // For an even count this takes the upper middle, e.g. index 2 of 4.
            return arr[arr.Length / 2];
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            using (var font = new Font("Segoe UI", 15, FontStyle.Bold))
            using (var body = new SolidBrush(Theme.TextPrimary))
            {
                float ytxt = 40;
                // Messages use \r\n, so the split is on \n and each line has \r trimmed. Lines are
                // drawn 30 px apart.
                foreach (var line in _msg.Split('\n'))
                {
                    g.DrawString(line.Trim('\r'), font, body, 60, ytxt);
                    ytxt += 30;
                }
            }
            using (var small = new Font("Segoe UI", 10))
            using (var sub = new SolidBrush(Theme.TextSecondary))
                g.DrawString("Cikmak/iptal icin ESC", small, sub, 20, ClientSize.Height - 36);

            using (var done = new SolidBrush(Theme.CatNeutral))
            {
                for (int i = 0; i < _stage && i < N; i++)
                    g.FillEllipse(done, _targets[i].X - 7, _targets[i].Y - 7, 14, 14);
            }

            // The target marker is drawn only while points remain to be measured.
            if (_ok || _stage >= N) return;
            var t = _targets[_stage];
            int r = 28;
            using (var ring = new Pen(Theme.WarnAmber, 5))
                g.DrawEllipse(ring, t.X - r, t.Y - r, r * 2, r * 2);
            using (var halo = new SolidBrush(Theme.Lighten(Theme.PayCash, 0.35f)))
                g.FillEllipse(halo, t.X - 11, t.Y - 11, 22, 22);
            using (var cross = new Pen(Theme.TextPrimary, 2))
            {
                g.DrawLine(cross, t.X - r - 12, t.Y, t.X + r + 12, t.Y);
                g.DrawLine(cross, t.X, t.Y - r - 12, t.X, t.Y + r + 12);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try { _timer?.Stop(); } catch { }
            TouchDriver.Calibrating = false;
            // Reloading restores the stored calibration after an aborted or failed run, and picks
            // up the new one after a successful save.
            TouchDriver.LoadCalib();
            base.OnFormClosing(e);
        }
    }
}
