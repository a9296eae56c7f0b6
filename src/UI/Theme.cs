using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EsnafKasa.UI
{
    /// <summary>Uygulamanın renk, yazı tipi ve ortak görünüm yardımcıları.</summary>
    public static class Theme
    {
        // Koyu (satış ekranı) yüzeyler
        public static readonly Color DarkBg = Color.FromArgb(30, 35, 42);
        public static readonly Color DarkPanel = Color.FromArgb(43, 49, 58);
        public static readonly Color DarkLine = Color.FromArgb(62, 70, 81);
        public static readonly Color TextPrimary = Color.FromArgb(236, 239, 243);
        public static readonly Color TextSecondary = Color.FromArgb(128, 136, 148);

        // Açık (pencere / diyalog) yüzeyler
        public static readonly Color LightBg = Color.FromArgb(244, 246, 249);
        public static readonly Color LightText = Color.FromArgb(33, 37, 43);
        public static readonly Color GridLine = Color.FromArgb(218, 222, 229);

        // Vurgu ve işlem renkleri
        public static readonly Color Accent = Color.FromArgb(0, 137, 123);
        public static readonly Color PayCash = Color.FromArgb(46, 139, 87);
        public static readonly Color PayCard = Color.FromArgb(30, 110, 200);
        public static readonly Color Danger = Color.FromArgb(211, 47, 47);
        public static readonly Color NeutralBtn = Color.FromArgb(96, 108, 122);
        public static readonly Color CloseGray = Color.FromArgb(117, 117, 117);
        public static readonly Color EditBlue = Color.FromArgb(21, 101, 192);
        public static readonly Color FamOp = Color.FromArgb(69, 90, 100);
        public static readonly Color FamDanger = Color.FromArgb(229, 57, 53);
        public static readonly Color FamDangerDark = Color.FromArgb(183, 28, 28);
        public static readonly Color SuccessBg = Color.FromArgb(232, 245, 233);
        public static readonly Color SuccessText = Color.FromArgb(27, 94, 32);
        public static readonly Color MoneyGreen = Color.FromArgb(46, 125, 50);
        public static readonly Color WarnAmber = Color.FromArgb(255, 179, 0);
        public static readonly Color CatNeutral = Color.FromArgb(120, 144, 156);

        public static readonly Font FontButton = new Font("Segoe UI", 12F, FontStyle.Bold);
        public static readonly Font FontButtonSmall = new Font("Segoe UI", 10.5F, FontStyle.Bold);

        public static Color Lighten(Color c, float amount) => Mix(c, Color.White, amount);
        public static Color Darken(Color c, float amount) => Mix(c, Color.Black, amount);

        /// <summary>
        /// Straight-line blend per channel, with alpha kept. Lighten(Accent, 0.75f) gives R
        /// 0+255*0.75=191, G 137+118*0.75=225.5→225 and B 123+132*0.75=222, so (191, 225, 222). The
        /// int cast truncates, and the clamp on t keeps every channel inside 0..255.
        /// </summary>
        private static Color Mix(Color c, Color to, float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return Color.FromArgb(c.A,
                (int)(c.R + (to.R - c.R) * t), (int)(c.G + (to.G - c.G) * t), (int)(c.B + (to.B - c.B) * t));
        }

        /// <summary>Düz (flat) dokunmatik buton görünümü.</summary>
        public static void StyleFlatButton(Button b, Color back, Color fore, Color border, int borderSize)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = back;
            b.ForeColor = fore;
            b.FlatAppearance.BorderColor = border;
            b.FlatAppearance.BorderSize = borderSize;
            // Hover and pressed colours are derived from back, so they follow whatever background
            // the button is given.
            b.FlatAppearance.MouseOverBackColor = Lighten(back, 0.08f);
            b.FlatAppearance.MouseDownBackColor = Darken(back, 0.10f);
            b.Cursor = Cursors.Hand;
            // While this is true, WinForms paints the visual-style background and BackColor is not
            // shown.
            b.UseVisualStyleBackColor = false;
        }

        /// <summary>Kontrolün köşelerini yuvarlar (boyut değişince yeniden uygulanır).</summary>
        public static void MakeRounded(Control c, int radius)
        {
            // Rebuilds the region from the current size. Every MakeRounded call adds another
            // Resize handler, so calling it twice on one control reshapes it twice per resize.
            void Apply()
            {
                // A control not yet laid out has no area to clip; it is shaped on its first Resize
                // instead.
                if (c.Width <= 0 || c.Height <= 0) return;
                using (var path = new GraphicsPath())
                {
                    // The diameter is capped by the shorter side so opposite arcs never overlap.
                    // Radius 8 on a 150x50 button gives d=16; radius 40 on a 60-high control gives
                    // d=60 and fully round ends.
                    int d = Math.Min(radius * 2, Math.Min(c.Width, c.Height));
                    if (d <= 0) return;
                    // Corners are added clockwise from top-left; CloseFigure joins them with the
                    // straight edges.
                    path.AddArc(0, 0, d, d, 180, 90);
                    path.AddArc(c.Width - d, 0, d, d, 270, 90);
                    path.AddArc(c.Width - d, c.Height - d, d, d, 0, 90);
                    path.AddArc(0, c.Height - d, d, d, 90, 90);
                    path.CloseFigure();
                    // A new Region is built on each resize, so the replaced one is disposed only
                    // after the control holds the new one.
                    var old = c.Region;
                    c.Region = new Region(path);
                    old?.Dispose();
                }
            }
            c.Resize += (s, e) => Apply();
            Apply();
        }

        /// <summary>Başlık çubuksuz diyalog: çıplak pencere, başlık plakası formun içinde çizilir.</summary>
        public static void MakeBorderlessDialog(Form f)
        {
            f.FormBorderStyle = FormBorderStyle.None;
            f.ShowInTaskbar = false;
            // Keeps docked children inside the 1-pixel frame drawn in Paint.
            f.Padding = new Padding(1);
            f.Paint += (s, e) =>
            {
                using (var p = new Pen(DarkLine))
                    e.Graphics.DrawRectangle(p, 0, 0, f.ClientSize.Width - 1, f.ClientSize.Height - 1);
            };
        }

        /// <summary>Formun üstüne koyu başlık şeridi ekler (içerik kendi üst boşluğunu bırakır).</summary>
        public static void AddTitleStrip(Form f, string title)
        {
            // Width is taken from ClientSize at call time, and the Load handler below resizes it
            // in case the form is sized later. Content under it must start below 56 pixels.
            var strip = new Panel
            {
                Location = new Point(0, 0), Width = f.ClientSize.Width, Height = 56,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = DarkBg
            };
            strip.Controls.Add(new Label
            {
                Dock = DockStyle.Fill, Text = title, ForeColor = TextPrimary, BackColor = DarkBg,
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 0, 0)
            });
            // Added after the Fill label, so it is docked first and the label fills what remains
            // to its right.
            strip.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 5, BackColor = Accent });
            f.Controls.Add(strip);
            strip.BringToFront();
            // Brought to front again at Load so controls added after this call cannot cover the
            // strip.
            f.Load += (s, e) => { strip.Width = f.ClientSize.Width; strip.BringToFront(); };
        }

        /// <summary>Liste (grid) görünümü: beyaz zemin, koyu başlık, geniş satırlar.</summary>
        public static void StyleGrid(DataGridView g)
        {
            g.BackgroundColor = Color.White;
            g.BorderStyle = BorderStyle.None;
            g.GridColor = GridLine;
            // Header colours set below are ignored while header visual styles are on.
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = DarkPanel;
            g.ColumnHeadersDefaultCellStyle.ForeColor = TextPrimary;
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            // The fixed height of 38 holds only while header resizing is disabled.
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.ColumnHeadersHeight = 38;
            g.DefaultCellStyle.BackColor = Color.White;
            g.DefaultCellStyle.ForeColor = LightText;
            g.DefaultCellStyle.SelectionBackColor = Lighten(Accent, 0.75f);
            g.DefaultCellStyle.SelectionForeColor = LightText;
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
            g.RowTemplate.Height = 34;
        }

        // ---- Windows 10/11 koyu başlık çubuğu (Mono/Linux'ta hiçbir şey yapmaz) ----
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Handles already sent the attribute, so each window is set once per handle.
        /// </summary>
        private static readonly HashSet<IntPtr> _darkened = new HashSet<IntPtr>();
        /// <summary>
        /// On any platform other than Windows NT the native call is never attempted.
        /// </summary>
        private static bool _dwmMissing = Environment.OSVersion.Platform != PlatformID.Win32NT;

        public static void ApplyDarkTitleBars()
        {
            if (_dwmMissing) return;
            // Any exception from the call, such as dwmapi.dll or its entry point being absent,
            // turns all later calls into no-ops for the rest of the run.
            try
            {
                // Only forms open at this moment are covered; call again after opening new
                // windows.
                foreach (Form f in Application.OpenForms)
                {
                    // Forms without a handle yet are skipped and picked up by a later call.
                    if (!f.IsHandleCreated || !_darkened.Add(f.Handle)) continue;
                    IntPtr h = f.Handle;
                    // The handle value is captured because it is what was stored; removing it lets
                    // a recreated handle be darkened again.
                    f.HandleDestroyed += (s, e) => _darkened.Remove(h);
                    int on = 1;
                    DwmSetWindowAttribute(f.Handle, 20, ref on, sizeof(int));
                }
            }
            catch { _dwmMissing = true; }
        }
    }
}
