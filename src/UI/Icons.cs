/*
 * Draws a set of line icons with GDI+ and attaches them to buttons. Each IconKind maps to a few
 * strokes whose coordinates are fractions of a target rectangle, so one drawing works at any size.
 * Render draws into a bitmap and caches it by kind, size and color. ApplyLeft uses such a cached
 * bitmap as the button image, while ApplyTop draws directly in every Paint event. Cached bitmaps
 * are shared between callers and are never evicted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EsnafKasa.UI
{
    /// <summary>
    /// PNG gerektirmeyen GDI+ vektör ikon seti.
    /// </summary>
    public enum IconKind
    {
        Buyutec,
        Kutu,
        Kisi,
        Fis,
        Bekle,
        Menu,
        Yazici,
        Iade,
        Iptal,
        Onay,
        Klavye,
        Nakit,
        Kart,
        Terazi,
        Yuzde,
        Cop,
        Parcali,
        Kalem
    }

    public static class Icons
    {
        /// <summary>
        /// Keyed by kind, size and ARGB color; the same Bitmap object is handed to every button
        /// with that key, so disposing one breaks the others.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> _cache = new Dictionary<string, Bitmap>();

        /// <summary>Verilen rect içine, kalın yuvarlak uçlu çizgilerle ikon çizer.</summary>
        public static void DrawIcon(Graphics g, IconKind kind, Rectangle r, Color c)
        {
            // Rectangles of 2 px or less are skipped, since the strokes would be thinner than the
            // pen.
            if (g == null || r.Width <= 2 || r.Height <= 2) return;
            // The caller's smoothing mode is saved here and restored at the end, so a shared
            // Graphics keeps its setting.
            var oldSm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The stroke grows with width but never falls below 1.6 px, e.g. width 18 gives 2 px
            // and width 9 gives 1.6 px instead of 1.
            float sw = Math.Max(1.6f, r.Width / 9f);
            using (var p = new Pen(c, sw))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                // These helpers turn fractions into pixels, e.g. with r.X 4 and width 20, X(0.5)
                // is 14 and W(0.5) is 10.
                float X(float f) { return r.X + f * r.Width; }
                float Y(float f) { return r.Y + f * r.Height; }
                float W(float f) { return f * r.Width; }
                float H(float f) { return f * r.Height; }
                switch (kind)
                {
                    case IconKind.Buyutec:
                        g.DrawEllipse(p, X(0.12f), Y(0.12f), W(0.56f), H(0.56f));
                        g.DrawLine(p, X(0.64f), Y(0.64f), X(0.90f), Y(0.90f));
                        break;
                    case IconKind.Kutu:
                        g.DrawRectangle(p, X(0.14f), Y(0.32f), W(0.72f), H(0.54f));
                        g.DrawLine(p, X(0.14f), Y(0.32f), X(0.50f), Y(0.12f));
                        g.DrawLine(p, X(0.50f), Y(0.12f), X(0.86f), Y(0.32f));
                        break;
                    case IconKind.Kisi:
                        g.DrawEllipse(p, X(0.34f), Y(0.08f), W(0.32f), H(0.32f));
                        // The arc's box runs from 0.50 to 1.26 of the height, but only its upper
                        // half from 180 to 360 degrees is drawn, so the curve stays within the
                        // rect down to 0.88.
                        g.DrawArc(p, X(0.16f), Y(0.50f), W(0.68f), H(0.76f), 180f, 180f);
                        break;
                    case IconKind.Fis:
                        g.DrawRectangle(p, X(0.26f), Y(0.10f), W(0.48f), H(0.78f));
                        g.DrawLine(p, X(0.36f), Y(0.34f), X(0.64f), Y(0.34f));
                        g.DrawLine(p, X(0.36f), Y(0.52f), X(0.64f), Y(0.52f));
                        break;
                    case IconKind.Bekle:
                        g.DrawEllipse(p, X(0.12f), Y(0.12f), W(0.76f), H(0.76f));
                        g.DrawLine(p, X(0.50f), Y(0.50f), X(0.50f), Y(0.26f));
                        // Two hands from the center, one straight up and one toward the lower
                        // right.
                        g.DrawLine(p, X(0.50f), Y(0.50f), X(0.68f), Y(0.58f));
                        break;
                    case IconKind.Menu:
                        g.DrawLine(p, X(0.14f), Y(0.26f), X(0.86f), Y(0.26f));
                        g.DrawLine(p, X(0.14f), Y(0.50f), X(0.86f), Y(0.50f));
                        g.DrawLine(p, X(0.14f), Y(0.74f), X(0.86f), Y(0.74f));
                        break;
                    case IconKind.Yazici:
                        g.DrawRectangle(p, X(0.30f), Y(0.10f), W(0.40f), H(0.24f));
                        g.DrawRectangle(p, X(0.12f), Y(0.34f), W(0.76f), H(0.30f));
                        g.DrawRectangle(p, X(0.30f), Y(0.64f), W(0.40f), H(0.26f));
                        break;
                    case IconKind.Iade:
                        g.DrawLine(p, X(0.86f), Y(0.50f), X(0.20f), Y(0.50f));
                        g.DrawLine(p, X(0.20f), Y(0.50f), X(0.44f), Y(0.28f));
                        g.DrawLine(p, X(0.20f), Y(0.50f), X(0.44f), Y(0.72f));
                        break;
                    case IconKind.Iptal:
                        g.DrawLine(p, X(0.24f), Y(0.24f), X(0.76f), Y(0.76f));
                        g.DrawLine(p, X(0.76f), Y(0.24f), X(0.24f), Y(0.76f));
                        break;
                    case IconKind.Onay:
                        g.DrawLine(p, X(0.16f), Y(0.56f), X(0.40f), Y(0.78f));
                        g.DrawLine(p, X(0.40f), Y(0.78f), X(0.84f), Y(0.26f));
                        break;
                    case IconKind.Klavye:
                        g.DrawRectangle(p, X(0.08f), Y(0.30f), W(0.84f), H(0.42f));
                        // Segments only 0.02 wide with round caps show as dots, one row of four,
                        // above a longer bar.
                        g.DrawLine(p, X(0.22f), Y(0.44f), X(0.24f), Y(0.44f)); g.DrawLine(p, X(0.40f), Y(0.44f), X(0.42f), Y(0.44f));
                        g.DrawLine(p, X(0.58f), Y(0.44f), X(0.60f), Y(0.44f)); g.DrawLine(p, X(0.76f), Y(0.44f), X(0.78f), Y(0.44f));
                        g.DrawLine(p, X(0.30f), Y(0.60f), X(0.70f), Y(0.60f));
                        break;
                    case IconKind.Nakit:
                        g.DrawRectangle(p, X(0.08f), Y(0.28f), W(0.84f), H(0.44f));
                        g.DrawEllipse(p, X(0.39f), Y(0.39f), W(0.22f), H(0.22f));
                        break;
                    case IconKind.Kart:
                        g.DrawRectangle(p, X(0.08f), Y(0.24f), W(0.84f), H(0.52f));
                        // The only filled shape: a solid band across the rectangle using a brush
                        // in the same color.
                        using (var b = new SolidBrush(c)) g.FillRectangle(b, X(0.08f), Y(0.36f), W(0.84f), H(0.10f));
                        break;
                    case IconKind.Terazi:
                        g.DrawLine(p, X(0.20f), Y(0.16f), X(0.80f), Y(0.16f));
                        g.DrawLine(p, X(0.50f), Y(0.16f), X(0.50f), Y(0.32f));
                        g.DrawRectangle(p, X(0.16f), Y(0.32f), W(0.68f), H(0.52f));
                        g.DrawEllipse(p, X(0.40f), Y(0.46f), W(0.20f), H(0.20f));
                        break;
                    case IconKind.Yuzde:
                        g.DrawLine(p, X(0.26f), Y(0.78f), X(0.74f), Y(0.22f));
                        g.DrawEllipse(p, X(0.18f), Y(0.18f), W(0.20f), H(0.20f));
                        g.DrawEllipse(p, X(0.62f), Y(0.62f), W(0.20f), H(0.20f));
                        break;
                    case IconKind.Cop:
                        g.DrawRectangle(p, X(0.26f), Y(0.34f), W(0.48f), H(0.54f));
                        g.DrawLine(p, X(0.16f), Y(0.34f), X(0.84f), Y(0.34f));
                        // A three-segment open polyline forms a handle that rises from the top
                        // edge.
                        g.DrawLines(p, new PointF[] { new PointF(X(0.40f), Y(0.34f)), new PointF(X(0.40f), Y(0.20f)), new PointF(X(0.60f), Y(0.20f)), new PointF(X(0.60f), Y(0.34f)) });
                        break;
                    case IconKind.Parcali:
                        g.DrawRectangle(p, X(0.08f), Y(0.28f), W(0.84f), H(0.44f));
                        g.DrawLine(p, X(0.50f), Y(0.16f), X(0.50f), Y(0.84f));
                        break;
                    case IconKind.Kalem:
                        g.DrawLine(p, X(0.34f), Y(0.70f), X(0.76f), Y(0.28f));
                        g.DrawLine(p, X(0.44f), Y(0.80f), X(0.86f), Y(0.38f));
                        g.DrawLine(p, X(0.34f), Y(0.70f), X(0.24f), Y(0.86f));
                        break;
                }
            }
            g.SmoothingMode = oldSm;
        }

        /// <summary>Belli renk + boyut için ikonu bitmap olarak üretir (önbellekli).</summary>
        public static Bitmap Render(IconKind kind, int size, Color c)
        {
            // Example key for kind 2, size 24: "2|24|" followed by the color's ARGB integer.
            string key = ((int)kind) + "|" + size + "|" + c.ToArgb();
            Bitmap bmp;
            if (_cache.TryGetValue(key, out bmp)) return bmp;
            // The bitmap is 8 px wider than the icon, and the icon is drawn at the left, leaving a
            // blank strip before the button text.
            bmp = new Bitmap(size + 8, size); // ikon + metin boşluğu için biraz geniş arkaplan
            using (var g = Graphics.FromImage(bmp))
                DrawIcon(g, kind, new Rectangle(0, 0, size, size), c);
            _cache[key] = bmp;
            return bmp;
        }

        /// <summary>Butonun sol tarafına ikon + metin uygular (yatay).</summary>
        public static void ApplyLeft(Button b, IconKind kind, int size)
        {
            if (b == null) return;
            // The color comes from ForeColor at this moment; a later ForeColor change does not
            // update the image.
            b.Image = Render(kind, size, b.ForeColor);
            b.TextImageRelation = TextImageRelation.ImageBeforeText;
            b.ImageAlign = ContentAlignment.MiddleCenter;
            b.TextAlign = ContentAlignment.MiddleCenter;
        }

        /// <summary>Büyük butonların üstüne ikon çizer, metni aşağı kaydırır.</summary>
        public static void ApplyTop(Button b, IconKind kind, int size)
        {
            if (b == null) return;
            // Top padding of size + 4 pushes the text below the icon, which is drawn 4 px from the
            // top.
            b.Padding = new Padding(b.Padding.Left, size + 4, b.Padding.Right, b.Padding.Bottom);
            // Each call attaches one more Paint handler to the button.
            b.Paint += (s, e) =>
            {
                var btn = (Button)s;
                // Disabled buttons draw the icon at alpha 120 so it looks dimmed.
                Color ic = btn.Enabled ? btn.ForeColor : Color.FromArgb(120, btn.ForeColor);
                // Centers horizontally, e.g. a 100 px button with size 32 gives x = 34.
                int x = (btn.Width - size) / 2;
                DrawIcon(e.Graphics, kind, new Rectangle(x, 4, size, size), ic);
            };
        }
    }
}
