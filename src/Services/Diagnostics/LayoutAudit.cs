using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Forms;
using EsnafKasa.Models;

namespace EsnafKasa.Services.Diagnostics
{
    /// <summary>
    /// --layoutdump: veritabanı satırı / diyalog cevabı gerektirmeyen formları kurar, göstermeden
    /// (Load/Shown çalışmaz) kendi boyutunda yerleştirir, kontrol sınırlarını veritabanının yanındaki
    /// layout-audit.txt'ye yazar; üst öğeden ya da ekrandan taşanları Marker ile işaretler. Yalnız raporlar.
    /// </summary>
    public static class LayoutAudit
    {
        internal const string Marker = "!! TAŞMA";

        public static void Run()
        {
            var sb = new StringBuilder();
            var scr = Screen.PrimaryScreen;
            sb.AppendLine("EsnafKasa yerleşim denetimi — " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Ekran " + Rect(scr.Bounds) + ", çalışma alanı " + Rect(scr.WorkingArea));
            sb.AppendLine();
            var forms = new (string Name, Func<Form> Make)[]
            {
                ("MainForm", () => new MainForm()),
                ("CustomerForm", () => new CustomerForm()),
                ("SatisGecmisiForm", () => new SatisGecmisiForm()),
                ("CariForm", () => new CariForm()),
                ("StokForm", () => new StokForm()),
                ("RaporForm", () => new RaporForm()),
                ("VardiyaGecmisForm", () => new VardiyaGecmisForm()),
                ("BulkImportForm", () => new BulkImportForm()),
                ("CategoryManagerForm", () => new CategoryManagerForm()),
                ("LicenseForm", () => new LicenseForm()),
                ("AyarlarForm", () => new AyarlarForm(true)),
                ("LoginForm", () => new LoginForm(new UserRepository(), "KULLANICI GİRİŞİ", "Giriş yapacak kullanıcıyı seçin:")),
                ("PinForm", () => new PinForm("Brarizo POS Giriş", "PIN girin")),
                ("ProductForm(false)", () => new ProductForm(false)),
                ("ProductForm(true)", () => new ProductForm(true)),
                ("UrunAraForm", () => new UrunAraForm(new ProductRepository())),
                ("CashPaymentForm", () => new CashPaymentForm(100m)),
                ("VardiyaAcForm", () => new VardiyaAcForm("Kasiyer")),
                ("CariSecForm", () => new CariSecForm(new CustomerRepository())),
                ("CariEditForm", () => new CariEditForm(new CustomerRepository(), null)),
                ("KullaniciEditForm", () => new KullaniciEditForm(new User(), true)),
            };
            foreach (var (name, make) in forms)
            {
                try { using (var f = make()) sb.Append(AuditForm(f)); }
                catch (Exception ex)
                {
                    sb.AppendLine("=== " + name);
                    sb.AppendLine(Marker + " HATA: form kurulamadı: " + ex.GetType().Name + ": " + ex.Message);
                }
                sb.AppendLine();
            }
            string path = Path.Combine(Path.GetDirectoryName(Database.DbPath), "layout-audit.txt");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            Console.WriteLine(path);
        }

        /// <summary>Tek formu gösterMEden yerleştirir ve kontrol ağacının raporunu döndürür.</summary>
        internal static string AuditForm(Form f)
        {
            var sb = new StringBuilder();
            bool borderless = f.FormBorderStyle == FormBorderStyle.None;
            bool max = f.WindowState == FormWindowState.Maximized;
            Rectangle area = max && borderless ? Screen.PrimaryScreen.Bounds : Screen.PrimaryScreen.WorkingArea;
            if (max)
            {
                f.WindowState = FormWindowState.Normal;   // gösterilmeyen form büyümez: boyut elle verilir
                f.Bounds = area;
            }
            Layout(f);
            CreateHandles(f);   // TabControl sayfaları ancak tutamaç varken boyutlanır
            if (max) f.Bounds = area;
            Layout(f);

            string line = "=== " + f.GetType().FullName + " \"" + Short(f.Text) + "\" " + f.Width + "x" + f.Height +
                (max ? " (tam ekran)" : "") + ", istemci " + f.ClientSize.Width + "x" + f.ClientSize.Height;
            if (f.Width > area.Width || f.Height > area.Height)
                line = Marker + " " + line + "  ← form ekrana sığmıyor (" + area.Width + "x" + area.Height + ")";
            sb.AppendLine(line);
            // İstemci alanının ekranda en iyi ihtimalle kullanılabilecek boyutu (çerçeve düşülür).
            var avail = new Size(area.Width - (f.Width - f.ClientSize.Width), area.Height - (f.Height - f.ClientSize.Height));
            Walk(f, Point.Empty, avail, 1, false, sb);
            return sb.ToString();
        }

        private static void Walk(Control parent, Point origin, Size avail, int depth, bool inScroll, StringBuilder sb)
        {
            Rectangle pc = parent.ClientRectangle;
            bool own = parent is ScrollableControl sc && sc.AutoScroll, scroll = inScroll || own;   // kaydırarak erişilebilir
            foreach (Control c in parent.Controls)
            {
                Rectangle b = c.Bounds;
                var abs = new Rectangle(origin.X + b.X, origin.Y + b.Y, b.Width, b.Height);
                bool visible = OwnVisible(c);
                string why = null;
                if (visible && !pc.Contains(b))
                    why = "üst öğenin alanı dışında (üst " + pc.Width + "x" + pc.Height + (own ? ", kaydırılabilir)" : ")");
                else if (visible && (abs.Right > avail.Width || abs.Bottom > avail.Height))
                    why = "ekran dışında (form içi " + Rect(abs) + (scroll ? ", kaydırılabilir)" : ")");
                sb.Append(why != null ? Marker + " " : new string(' ', Marker.Length + 1));
                sb.Append(' ', depth * 2).Append(Describe(c)).Append(' ').Append(Rect(b));
                if (!visible) sb.Append(" (gizli)");
                if (why != null) sb.Append("  ← ").Append(why);
                sb.AppendLine();
                Walk(c, abs.Location, avail, depth + 1, scroll, sb);
            }
        }

        private static string Describe(Control c)
        {
            string s = c.GetType().Name;
            if (!string.IsNullOrEmpty(c.Name)) s += " #" + c.Name;
            string t = Short(c.Text);
            if (t.Length > 0 && !(c is TextBoxBase) && !(c is ComboBox)) s += " \"" + t + "\"";
            return s;
        }

        private static string Short(string t)
        {
            t = (t ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return t.Length > 40 ? t.Substring(0, 40) + "…" : t;
        }

        private static string Rect(Rectangle r) => "(" + r.X + "," + r.Y + " " + r.Width + "x" + r.Height + ")";

        private static void Layout(Control c)
        {
            c.PerformLayout();
            foreach (Control k in c.Controls) Layout(k);
        }

        private static void CreateHandles(Control c)
        {
            try { var h = c.Handle; } catch { }
            foreach (Control k in c.Controls) CreateHandles(k);
        }

        // Kontrolün kendi Visible bayrağı (Visible özelliği gösterilmemiş formda hep false döner).
        private static readonly FieldInfo MonoVisible = typeof(Control).GetField("is_visible", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo NetGetState = typeof(Control).GetMethod("GetState", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);

        private static bool OwnVisible(Control c)
        {
            try
            {
                if (MonoVisible != null) return (bool)MonoVisible.GetValue(c);
                if (NetGetState != null) return (bool)NetGetState.Invoke(c, new object[] { 2 }); // STATE_VISIBLE
            }
            catch { }
            return true;
        }
    }
}
