/*
 * Runs a full-screen, timer-driven run that finds which serial port carries touch data and records
 * the raw bytes in a text report. Shown calls Begin, which computes five target points, opens
 * every COM port at 19200 and starts a 250 ms timer; Tick then acts according to _phase. In phase
 * 0 it counts bytes per port for six seconds, and DonePortScan picks the busiest port. In phase 1
 * that port is reopened at each entry of _bauds for three seconds each. In phase 2 one port stays
 * open while the user touches each point for three seconds. Every step appends to _rep, which
 * Finish or OnFormClosing copies into Report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// Otomatik kalibrasyon. Port, baud ve format bilinmiyor; bu pencere hepsini kendi bulur:
    ///   1) ORTAYA dokun -> hangi COM portda veri varsa o dokunmatik port
    ///   2) O portta farkli baud lari denedikce bir dokunus arar
    ///   3) Kalibrasyon noktalarinda ne geldigini KAYDEDER (ham, hepsi)
    /// Sonuc Report ozelliginde toplanir.
    /// </summary>
    public class TouchCaptureForm : Form
    {
        /// <summary>
        /// Tried in this order during phase 1 and indexed by _baudIdx. Reordering it changes the
        /// report order but not the calibration baud, which Advance sets on its own.
        /// </summary>
        private readonly int[] _bauds = { 19200, 9600, 4800, 38400 };
        /// <summary>
        /// Ports opened for phase 0 only. DonePortScan closes and clears them, and OnFormClosing
        /// closes any that remain if the window shuts early.
        /// </summary>
        private readonly List<SerialPort> _scan = new List<SerialPort>();
        private SerialPort _sp;
        private string _port;
        private int _baud = 19200;
        /// <summary>
        /// Byte count per port name. A key is added only after Open succeeds, so a port that failed
        /// to open never appears in the report or in the choice.
        /// </summary>
        private readonly Dictionary<string, int> _portBytes = new Dictionary<string, int>();
        /// <summary>
        /// Bytes from the current baud trial or calibration point. Tick caps it at 4000, and
        /// OpenOne and Advance clear it between steps.
        /// </summary>
        private readonly List<byte> _buf = new List<byte>();
        private readonly StringBuilder _rep = new StringBuilder();
        private Timer _timer;
        private int _phase;            // 0 port tara, 1 baud tara, 2 nokta, 3 bitti
        private int _baudIdx;
        private int _pointIdx;
        /// <summary>
        /// Seconds since the current step began. It advances 0.25 per tick to match the 250 ms
        /// interval; phase 0 ends at 6 and every later step at 3.
        /// </summary>
        private double _elapsed;
        private Point[] _points;
        /// <summary>
        /// Matches _points by index: the first four are corners and the last is the centre, which
        /// is why DonePortScan uses _points[4].
        /// </summary>
        private readonly string[] _labels = { "SOL ÜST", "SAĞ ÜST", "SAĞ ALT", "SOL ALT", "ORTA" };
        private Point _curDot;
        private string _msg = "";
        /// <summary>
        /// Stays empty until Finish or OnFormClosing fills it with the accumulated report text.
        /// </summary>
        public string Report { get; private set; } = "";

        public TouchCaptureForm(string portIgnored = null)
        {
            Text = "Dokunmatik Yakalama";
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.DarkBg;
            DoubleBuffered = true;
            KeyPreview = true;
            TopMost = true;
            // Escape closes the form in any phase; OnFormClosing then releases the ports and still
            // fills Report with whatever was collected.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            _rep.AppendLine("DOKUNMATIK HAM VERI (oto-port, noktali)");
            _rep.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Begin runs on Shown rather than in the constructor, so ClientSize already reflects
            // the maximized borderless size when the points are computed.
            Shown += (s, e) => Begin();
        }

        private void Begin()
        {
            // m is an 80-pixel inset. On a 1024x768 client the corners become (80,80), (944,80),
            // (944,688) and (80,688), and the centre is (512,384).
            int W = ClientSize.Width, H = ClientSize.Height, m = 80;
            _rep.AppendLine("EKRAN = " + W + "x" + H);
            _points = new[]
            {
                new Point(m, m), new Point(W - m, m), new Point(W - m, H - m),
                new Point(m, H - m), new Point(W / 2, H / 2)
            };
            _curDot = new Point(W / 2, H / 2);

            // TUM COM portlari ac, veri toplamaya hazir ol
            string[] names;
            // If enumeration throws, the run continues with no ports, and DonePortScan later
            // writes the no-data warning.
            try { names = SerialPort.GetPortNames(); } catch { names = new string[0]; }
            foreach (var n in names)
            {
                try
                {
                    // Each port is opened at 19200 8N1. A busy or missing port throws, is skipped
                    // silently and gets no _portBytes entry.
                    var sp = new SerialPort(n, 19200, Parity.None, 8, StopBits.One) { ReadTimeout = 80 };
                    sp.Open();
                    _scan.Add(sp);
                    _portBytes[n] = 0;
                }
                catch { }
            }
            _rep.AppendLine("ACILAN PORTLAR: " + string.Join(",", _portBytes.Keys));
            _msg = "ORTADAKİ noktaya arka arkaya DOKUNUN (port aranıyor)";
            _timer = new Timer { Interval = 250 };
            _timer.Tick += Tick;
            _timer.Start();
            Invalidate();
        }

        /// <summary>
        /// Polls without blocking: BytesToRead is read first and exactly that many bytes are
        /// requested, so each tick takes only what is already buffered.
        /// </summary>
        private void Tick(object sender, EventArgs e)
        {
            _elapsed += 0.25;
            if (_phase == 0)
            {
                // port tarama: hangi portta veri geliyor
                foreach (var sp in _scan)
                {
                    try
                    {
                        int n = sp.BytesToRead;
                        if (n > 0)
                        {
                            var tmp = new byte[n];
                            int got = sp.Read(tmp, 0, n);
                            // Phase 0 keeps only the count; the bytes themselves are discarded.
                            _portBytes[sp.PortName] += got;
                        }
                    }
                    catch { }
                }
                // Countdown example: at _elapsed 4.75 this shows Ceiling(1.25) = 2. On the 24th
                // tick _elapsed reaches 6 and DonePortScan runs.
                _msg = "ORTAYA DOKUN — port aranıyor (" + (int)Math.Ceiling(6 - _elapsed) + ")";
                if (_elapsed >= 6) DonePortScan();
            }
            else
            {
                // secili baud ta veri topla
                try
                {
                    // If the port failed to open at the current baud, _sp is null and the step
                    // collects nothing until its three seconds pass.
                    int n = _sp != null && _sp.IsOpen ? _sp.BytesToRead : 0;
                    if (n > 0)
                    {
                        var tmp = new byte[n];
                        int got = _sp.Read(tmp, 0, n);
                        // Adding stops at 4000 bytes, but the rest of the read is still taken off
                        // the port.
                        for (int i = 0; i < got && _buf.Count < 4000; i++) _buf.Add(tmp[i]);
                    }
                }
                catch { }

                // rem counts down from 3 within each baud trial or point, because OpenOne and
                // Advance reset _elapsed to zero.
                int rem = (int)Math.Ceiling(3 - _elapsed);
                if (_phase == 1)
                    _msg = "ORTAYA DOKUN — " + _port + " baud " + _bauds[_baudIdx] + " (" + rem + ") [" + _buf.Count + "]";
                else if (_phase == 2)
                    _msg = _labels[_pointIdx] + " noktaya DOKUN ve BEKLE (" + rem + ") [" + _buf.Count + "]";

                // After 12 ticks _elapsed reaches 3, and Advance records this step and moves on.
                if (_elapsed >= 3) Advance();
            }
            Invalidate();
        }

        private void DonePortScan()
        {
            // The scan ports are closed before the chosen one is reopened in OpenOne, because a
            // COM port can be held open by only one handle at a time.
            foreach (var sp in _scan)
            {
                try { if (sp.IsOpen) sp.Close(); sp.Dispose(); } catch { }
            }
            _scan.Clear();

            // Keeps the port with the most bytes. Only a strictly larger count replaces the
            // leader, so in a tie the port enumerated first wins.
            string best = null; int bestN = 0;
            foreach (var kv in _portBytes)
            {
                _rep.AppendLine("PORT " + kv.Key + " : " + kv.Value + " byte");
                if (kv.Value > bestN) { bestN = kv.Value; best = kv.Key; }
            }
            // Fewer than 15 bytes over six seconds counts as no touch data. For example, 12 bytes
            // on the busiest port ends the run with the warning instead of starting the baud scan.
            if (best == null || bestN < 15)
            {
                _rep.AppendLine("UYARI: hicbir portta veri yok.");
                Finish();
                return;
            }
            _port = best;
            _rep.AppendLine(">>> DOKUNMATIK PORT = " + _port + " (" + bestN + " byte)");

            // simdi baud tara
            _phase = 1;
            _baudIdx = 0;
            _elapsed = 0;
            _buf.Clear();
            // The centre marker stays up through all the baud trials.
            _curDot = _points[4];
            OpenOne(_bauds[_baudIdx]);
        }

        /// <summary>
        /// Closes any previous trial port, then reopens _port at baud b with an empty buffer and a
        /// zeroed clock, so each trial starts from nothing. If Open fails, the error goes into the
        /// report, _sp stays null and Tick treats the trial as empty.
        /// </summary>
        private void OpenOne(int b)
        {
            try { if (_sp != null) { if (_sp.IsOpen) _sp.Close(); _sp.Dispose(); } } catch { }
            _sp = null; _buf.Clear(); _elapsed = 0;
            try
            {
                _sp = new SerialPort(_port, b, Parity.None, 8, StopBits.One) { ReadTimeout = 80 };
                _sp.Open();
            }
            catch (Exception ex)
            {
                _rep.AppendLine("BAUD " + b + " ACILAMADI: " + ex.Message);
            }
        }

        /// <summary>
        /// Tick calls this when a step's three seconds are up. It records the step, then moves to
        /// the next baud, switches to the point phase, steps to the next point, or finishes.
        /// </summary>
        private void Advance()
        {
            if (_phase == 1)
            {
                int n = _buf.Count;
                var hex = new StringBuilder();
                // Writes up to 160 bytes as two-digit hex separated by spaces. The line still
                // gives the full count, for example "BAUD 9600 : 312 byte : " followed by the
                // first 160 bytes.
                for (int k = 0; k < Math.Min(n, 160); k++) hex.Append(_buf[k].ToString("X2") + " ");
                _rep.AppendLine("BAUD " + _bauds[_baudIdx] + " : " + n + " byte : " + hex.ToString().Trim());
                _baudIdx++;
                // With four bauds, trials run for indexes 0 to 3, and the phase changes only after
                // the last one.
                if (_baudIdx < _bauds.Length) { OpenOne(_bauds[_baudIdx]); return; }

                // kalibrasyon noktalari 9600 baud ile kaydedilir
                _baud = 9600;
                _rep.AppendLine(">>> KALIBRASYON BAUD = " + _baud);

                _phase = 2; _pointIdx = 0; _curDot = _points[0];
                // Reopening also clears the buffer and the clock, so the first point starts clean.
                OpenOne(_baud);
            }
            else if (_phase == 2)
            {
                Point p = _points[_pointIdx];
                var hex = new StringBuilder();
                // Point lines dump up to 240 bytes and include the screen coordinates, so each raw
                // reading can be matched to a position.
                for (int k = 0; k < Math.Min(_buf.Count, 240); k++) hex.Append(_buf[k].ToString("X2") + " ");
                _rep.AppendLine("NOKTA " + _labels[_pointIdx] + " ekran(" + p.X + "," + p.Y + ") : "
                    + _buf.Count + " byte : " + hex.ToString().Trim());

                _pointIdx++;
                if (_pointIdx < _points.Length)
                {
                    _curDot = _points[_pointIdx];
                    _buf.Clear(); _elapsed = 0;
                    // AYNI portu acik tut, sadece tamponu temizle
                    return;
                }
                // The run ends after the fifth point, the centre.
                Finish();
            }
        }

        // Rapordaki baud denemelerinden en cok veri veren baud'u sec
        private int PickBaud()
        {
            int chosen = 19200, best = -1;
            var lines = _rep.ToString().Split('\n');
            foreach (var line in lines)
            {
                var t = line.Trim();
                if (!t.StartsWith("BAUD ") || !t.Contains(" : ") || !t.EndsWith("byte")) continue;
                try
                {
                    var parts = t.Replace("BAUD ", "").Split(new[] { " : " }, StringSplitOptions.None);
                    int b = int.Parse(parts[0].Trim());
                    int n = int.Parse(parts[1].Replace("byte", "").Trim());
                    if (n > best) { best = n; chosen = b; }
                }
                catch { }
            }
            return chosen;
        }

        /// <summary>
        /// Stops polling, closes the active port, publishes Report and shows the closing message; a
        /// one-shot 1.8 s timer then closes the form. It may be reached from DonePortScan while _sp
        /// is still null. Phase 3 makes OnPaint drop the marker.
        /// </summary>
        private void Finish()
        {
            try { _timer?.Stop(); } catch { }
            try { if (_sp != null && _sp.IsOpen) _sp.Close(); } catch { }
            Report = _rep.ToString();
            _phase = 3;
            _msg = "BİTTİ — pencere kapanıyor, sonuç gönderilecek.";
            Invalidate();
            var auto = new Timer { Interval = 1800 };
            // The timer stops itself before calling Close, so Close runs only once.
            auto.Tick += (s2, e2) => { auto.Stop(); Close(); };
            auto.Start();
        }

        /// <summary>
        /// Draws the status text centred near the top and an exit hint at bottom left. Until phase
        /// 3 it also draws a ring, a dot and a crosshair at _curDot.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            using (var f = new Font("Segoe UI", 16, FontStyle.Bold))
            using (var b = new SolidBrush(Theme.TextPrimary))
            {
                var sz = g.MeasureString(_msg, f);
                g.DrawString(_msg, f, b, (ClientSize.Width - sz.Width) / 2, 40);
            }
            using (var f = new Font("Segoe UI", 10))
            using (var b = new SolidBrush(Theme.TextSecondary))
                g.DrawString("Cikmak icin ESC", f, b, 20, ClientSize.Height - 36);

            if (_phase == 3) return;
            // rr is the ring radius. Each crosshair line reaches 10 pixels past the ring on both
            // sides, so it spans 2*26+20 = 72 pixels.
            int rr = 26;
            using (var pen = new Pen(Theme.WarnAmber, 4))
                g.DrawEllipse(pen, _curDot.X - rr, _curDot.Y - rr, rr * 2, rr * 2);
            using (var sb = new SolidBrush(Theme.Lighten(Theme.PayCash, 0.35f)))
                g.FillEllipse(sb, _curDot.X - 10, _curDot.Y - 10, 20, 20);
            using (var pen = new Pen(Theme.TextPrimary, 2))
            {
                g.DrawLine(pen, _curDot.X - rr - 10, _curDot.Y, _curDot.X + rr + 10, _curDot.Y);
                g.DrawLine(pen, _curDot.X, _curDot.Y - rr - 10, _curDot.X, _curDot.Y + rr + 10);
            }
        }

        /// <summary>
        /// Runs after Escape or after Finish's timer, and releases both the phase 0 ports and the
        /// active port. Report keeps Finish's text if it was set; otherwise it captures the partial
        /// report.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try { _timer?.Stop(); } catch { }
            foreach (var sp in _scan) { try { if (sp.IsOpen) sp.Close(); sp.Dispose(); } catch { } }
            try { if (_sp != null) { if (_sp.IsOpen) _sp.Close(); _sp.Dispose(); } } catch { }
            if (string.IsNullOrEmpty(Report)) Report = _rep.ToString();
            base.OnFormClosing(e);
        }
    }
}
