/*
 * Opens every COM port it can at 19200 and polls them once a second for fifteen seconds while the
 * user touches the screen, then reports which ports delivered data. Start opens the ports and
 * starts the timer; Tick drains each port and counts its bytes. Finish closes the ports and builds
 * Summary, which is also shown in the label.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// Tum COM portlarini 19200 baud ile acar ve ekrana dokunulurken hangi portlarda
    /// veri geldigini olcer. En cok veri gelen port dokunmatik portu olarak gosterilir.
    /// </summary>
    public class TouchProbeForm : Form
    {
        public string Summary { get; private set; } = "";

        private readonly List<SerialPort> _open = new List<SerialPort>();
        /// <summary>
        /// Holds an entry for each port that opened, so every opened port starts at zero.
        /// </summary>
        private readonly Dictionary<string, int> _bytes = new Dictionary<string, int>();
        /// <summary>
        /// Hex sample from the first chunk read on each port.
        /// </summary>
        private readonly Dictionary<string, string> _sample = new Dictionary<string, string>();
        private Label _lbl;
        private Timer _timer;
        /// <summary>
        /// Seconds remaining. Tick decrements it on each 1 s tick, so Finish runs on the fifteenth
        /// tick.
        /// </summary>
        private int _left = 15;

        public TouchProbeForm()
        {
            Text = "Dokunmatik Testi (COM tarama)";
            Width = 560; Height = 280;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Segoe UI", 12);
            BackColor = Theme.DarkBg; ForeColor = Theme.TextPrimary;

            _lbl = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(18)
            };
            Controls.Add(_lbl);

            Shown += (s, e) => Start();
        }

        private void Start()
        {
            string[] names;
            try { names = SerialPort.GetPortNames(); }
            catch { names = new string[0]; }

            foreach (var n in names)
            {
                try
                {
                    var sp = new SerialPort(n, 19200, Parity.None, 8, StopBits.One) { ReadTimeout = 150 };
                    sp.Open();
                    _open.Add(sp);
                    _bytes[n] = 0;
                }
                catch { }
            }
            // With no open ports the timer never starts, and Summary holds only the failure text.
            if (_open.Count == 0)
            {
                Summary = "Hicbir COM portu acilamadi (hepsi mesgul olabilir veya seri port yok).";
                _lbl.Text = Summary;
                return;
            }

            _lbl.Text = "Hazır! ŞİMDİ ekrana arka arkaya DOKUNUN.\n\n" + _open.Count + " COM portu dinleniyor (19200) ... " + _left + " sn";
            _timer = new Timer { Interval = 1000 };
            _timer.Tick += Tick;
            _timer.Start();
        }

        private void Tick(object sender, EventArgs e)
        {
            foreach (var sp in _open)
            {
                try
                {
                    int c = sp.BytesToRead;
                    if (c > 0)
                    {
                        var tmp = new byte[c];
                        int got = sp.Read(tmp, 0, c);
                        _bytes[sp.PortName] += got;
                        // Only a port's first successful read is sampled, up to 12 bytes as hex.
                        if (!_sample.ContainsKey(sp.PortName))
                        {
                            var sb = new StringBuilder();
                            for (int i = 0; i < Math.Min(got, 12); i++) sb.Append(tmp[i].ToString("X2") + " ");
                            _sample[sp.PortName] = sb.ToString().Trim();
                        }
                    }
                }
                catch { }
            }
            _left--;
            _lbl.Text = "Ekrana arka arkaya DOKUNUN.\n\n" + _open.Count + " COM portu dinleniyor (19200) ... " + _left + " sn";
            if (_left <= 0) Finish();
        }

        private void Finish()
        {
            try { _timer.Stop(); } catch { }
            CloseAll();
            // Only ports with data are listed. The largest count is named as the touch port; in a
            // tie the port enumerated first wins, since only a larger count replaces it.
            string best = null; int bestN = 0;
            var withData = new List<string>();
            foreach (var kv in _bytes)
            {
                if (kv.Value > 0)
                {
                    withData.Add(kv.Key + " = " + kv.Value + " byte" + (_sample.ContainsKey(kv.Key) ? "  [" + _sample[kv.Key] + "]" : ""));
                    if (kv.Value > bestN) { bestN = kv.Value; best = kv.Key; }
                }
            }
            if (withData.Count > 0)
                Summary = "VERİ ALGILANDI — dokunmatik kontrolcü ÇALIŞIYOR.\r\n\r\n" + string.Join("\r\n", withData)
                        + "\r\n\r\nDokunmatik portu: " + best
                        + "\r\nSürücü kurunca PenMount Control Panel'de bu COM'u seçin.";
            else
                Summary = "Hiçbir COM portunda veri gelmedi.\r\n\r\nOlası nedenler: farklı baud (9600 dene), portlar meşgul, ya da kablo/kontrolcü.\r\nDaha önce çalıştıysa kablo gevşemiş veya baud farklı olabilir.";
            _lbl.Text = Summary + "\r\n\r\n(Pencereyi kapatın)";
        }

        private void CloseAll()
        {
            foreach (var sp in _open)
            {
                try { if (sp.IsOpen) sp.Close(); sp.Dispose(); } catch { }
            }
            _open.Clear();
        }

        /// <summary>
        /// Closing before the countdown ends still stops the timer and releases every port. Summary
        /// then stays empty, because only Finish or Start's failure branch sets it.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try { _timer?.Stop(); } catch { }
            CloseAll();
            base.OnFormClosing(e);
        }
    }
}
