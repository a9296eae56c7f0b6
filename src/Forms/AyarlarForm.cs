using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Models;
using EsnafKasa.Online;
using EsnafKasa.Services.Licensing;
using EsnafKasa.Services.Printing;
using EsnafKasa.Services.Security;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// AYARLAR: Genel, Fiş Yazıcısı, Güvenlik, Kullanıcılar, Yönetici, Online, Dokunmatik.
    /// Ayarlar Kaydet ile AppSettings'e yazılır; kullanıcı/yedek/demo işlemleri düğmeye basınca hemen yapılır.
    /// Kullanıcılar ve Yönetici sekmeleri yalnız yöneticiye gösterilir.
    /// </summary>
    public class AyarlarForm : Form
    {
        private const int LevelCount = 10;
        private const string NoPrinter = "(Seçilmedi)";

        private readonly bool _admin;
        private readonly UserRepository _users = new UserRepository();
        private readonly ProductRepository _products = new ProductRepository();
        private List<User> _userList = new List<User>();
        private Dictionary<string, string> _loaded = new Dictionary<string, string>();

        private TabControl _tabs;
        private TabPage _pageYonetici;
        private TextBox _txtBusiness, _txtPin, _txtPinRepeat, _txtApiBase, _txtApiToken, _txtTouchReport;
        private TextBox _txtExtraDir;
        private readonly TextBox[] _txtLevels = new TextBox[LevelCount];
        private CheckBox _chkSound, _chkKeyboard, _chkImages, _chkAutoPrint, _chkPin;
        private ComboBox _cmbPrinter, _cmbTouchPort, _cmbTouchBaud;
        private DataGridView _gridUsers, _gridAudit;
        private Label _lblLicense, _lblBackupDir, _lblSchema, _lblDemo;

        /// <summary>
        /// Tab visibility is decided from the session at the moment the form is created.
        /// </summary>
        public AyarlarForm() : this(Session.IsAdmin) { }

        /// <param name="adminParts">Kullanıcılar ve Yönetici sekmeleri gösterilsin mi.</param>
        internal AyarlarForm(bool adminParts)
        {
            _admin = adminParts;
            Text = "Ayarlar";
            Theme.MakeBorderlessDialog(this);
            MaximizeBox = false; MinimizeBox = false; ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Fits the dialog inside the working area with 8 px to spare. On a 1024x728 working
            // area it becomes 1000x720.
            ClientSize = new Size(Math.Min(1000, wa.Width - 8), Math.Min(720, wa.Height - 8));
            BackColor = Theme.LightBg; ForeColor = Theme.LightText;
            Font = new Font("Segoe UI", 11F);

            BuildUi();
            LoadSettings();
            // The snapshot must be taken after LoadSettings so that Changed compares against what
            // was loaded, not against empty controls.
            _loaded = CollectSettings();
        }

        // ---------------- İskelet ----------------

        private static readonly Font F12 = new Font("Segoe UI", 12F), Bold11 = new Font("Segoe UI", 11F, FontStyle.Bold);

        private void BuildUi()
        {
            _tabs = new TabControl { Dock = DockStyle.Fill, Name = "tabs", Multiline = true, SizeMode = TabSizeMode.Fixed, ItemSize = new Size(128, 44), Font = Bold11 };
            _tabs.TabPages.Add(BuildGenel());
            _tabs.TabPages.Add(BuildYazici());
            _tabs.TabPages.Add(BuildGuvenlik());
            if (_admin)
            {
                _tabs.TabPages.Add(BuildKullanicilar());
                _tabs.TabPages.Add(_pageYonetici = BuildYonetici());
            }
            _tabs.TabPages.Add(BuildOnline());
            _tabs.TabPages.Add(BuildDokunmatik());
            // Lisans / şema / demo bilgisi sekme açılınca okunur (açılışta deneme sayacına dokunulmaz).
            _tabs.SelectedIndexChanged += (s, e) => { if (_pageYonetici != null && _tabs.SelectedTab == _pageYonetici) RefreshAdminInfo(); };

            // The 64 px top padding leaves room for the title strip added in AddTitleStrip.
            var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 64, 12, 4) };
            root.Controls.Add(_tabs);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 68, Padding = new Padding(16, 10, 16, 10) };
            var btnSave = new Button { Text = "KAYDET", Name = "btnKaydet", Dock = DockStyle.Right, Width = 150, Font = Theme.FontButton };
            Theme.StyleFlatButton(btnSave, Theme.Accent, Color.White, Theme.Accent, 0);
            Theme.MakeRounded(btnSave, 8);
            btnSave.Click += (s, e) => { if (TrySave()) { DialogResult = DialogResult.OK; Close(); } };
            var btnClose = new Button { Text = "Kapat", Name = "btnKapat", Dock = DockStyle.Right, Width = 130, Font = Theme.FontButton };
            Theme.StyleFlatButton(btnClose, Theme.DarkPanel, Theme.TextPrimary, Theme.DarkLine, 1);
            Theme.MakeRounded(btnClose, 8);
            btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            // Right-docked controls are laid out from the last added, so Kapat ends up at the far
            // right with KAYDET to the left of the gap.
            bottom.Controls.Add(btnSave);
            bottom.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 12 });
            bottom.Controls.Add(btnClose);

            // root (Fill) is added before bottom so that bottom docks first and root fills only
            // what remains.
            Controls.Add(root);
            Controls.Add(bottom);
            Theme.AddTitleStrip(this, "AYARLAR");
            // Esc closes the dialog with Cancel, and nothing is saved.
            CancelButton = btnClose;
        }

        private TabPage BuildGenel()
        {
            var tbl = Rows();
            Row(tbl, "İşletme adı:", _txtBusiness = Txt("txtBusinessName", TouchKeyMode.Full));
            Row(tbl, "Ses:", _chkSound = Chk("chkSound", "İşlem seslerini çal"));
            Row(tbl, "Ekran klavyesi:", _chkKeyboard = Chk("chkTouchKeyboard", "Metin alanına dokununca klavyeyi aç"));
            Row(tbl, "Ürün resimleri:", _chkImages = Chk("chkProductImages", "Ürün düğmelerinde resim göster"));
            Row(tbl, "Fiyat seviyeleri:", Hint("Müşteri kartlarında ve içe aktarmada görünen adlar (boş = varsayılan)."));

            // 1..5 solda, 6..10 sağda.
            var lv = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 4, RowCount = 5, Height = 5 * 46, Padding = new Padding(4, 0, 4, 0) };
            lv.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44));
            lv.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            lv.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52));
            lv.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            for (int r = 0; r < 5; r++) lv.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            for (int i = 0; i < LevelCount; i++)
            {
                _txtLevels[i] = Txt("txtLevel" + (i + 1), TouchKeyMode.Full);
                // Levels 1..5 go in column 0 and levels 6..10 in column 2, with row i % 5. Level 7
                // (i=6) lands at column 2, row 1.
                int col = i < 5 ? 0 : 2, row = i % 5;
                lv.Controls.Add(new Label { Text = (i + 1) + ".", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight }, col, row);
                lv.Controls.Add(_txtLevels[i], col + 1, row);
            }
            // tbl is passed last so it docks topmost, with the level grid beneath it.
            return Page("Genel", "tabGenel", true, lv, tbl);
        }

        private TabPage BuildYazici()
        {
            var tbl = Rows();
            Row(tbl, "Fiş yazıcısı:", _cmbPrinter = Combo("cmbPrinter", ComboBoxStyle.DropDownList));
            Row(tbl, "Otomatik yazdır:", _chkAutoPrint = Chk("chkAutoPrint", "Satıştan sonra fişi otomatik yazdır"));
            Row(tbl, "", Buttons(Btn("Test Fişi Yazdır", Theme.PayCard, 200, (s, e) => TestPrint())), 58);
            Row(tbl, "", Hint("Fiş yalnızca bilgi fişidir (mali değeri yoktur). Yazıcı seçilmezse fiş basılmaz."));
            return Page("Fiş Yazıcısı", "tabYazici", true, tbl);
        }

        private TabPage BuildGuvenlik()
        {
            var tbl = Rows();
            Row(tbl, "Açılış PIN'i:", _chkPin = Chk("chkLoginPin", "Program açılırken PIN sor"));
            Row(tbl, "Yeni PIN:", _txtPin = Txt("txtPin", TouchKeyMode.Numeric));
            Row(tbl, "Yeni PIN (tekrar):", _txtPinRepeat = Txt("txtPinRepeat", TouchKeyMode.Numeric));
            _txtPin.UseSystemPasswordChar = _txtPinRepeat.UseSystemPasswordChar = true;
            Row(tbl, "", Hint("Boş bırakılırsa mevcut PIN korunur. En az 4 rakam."));
            _gridAudit = Grid("gridAudit", "Tarih", 22, "Kullanıcı", 18, "İşlem", 18, "Ayrıntı", 42);
            // The audit log is read once when the form is built. Entries logged while the form is
            // open do not appear.
            foreach (var r in Audit.Recent(200)) _gridAudit.Rows.Add(r.CreatedAt, r.UserAd, r.Islem, r.Detay);
            // The grid is Fill and passed first, so it takes the space left after the caption and
            // the rows docked at the top.
            return Page("Güvenlik", "tabGuvenlik", false, _gridAudit, Caption("Denetim kaydı (son 200 işlem)"), tbl);
        }

        private TabPage BuildKullanicilar()
        {
            _gridUsers = Grid("gridUsers", "Ad", 30, "Rol", 16, "Durum", 14, "Yetkiler", 40);
            // RowIndex -1 is the header row.
            _gridUsers.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditUser(); };
            var bar = Buttons(
                Btn("+ YENİ KULLANICI", Theme.Accent, 200, (s, e) => AddUser()),
                Btn("DÜZENLE", Theme.EditBlue, 140, (s, e) => EditUser()),
                Btn("SİL", Theme.Danger, 110, (s, e) => DeleteUser()));
            bar.Dock = DockStyle.Bottom; bar.Height = 62; bar.Padding = new Padding(0, 8, 0, 0);
            ReloadUsers();
            return Page("Kullanıcılar", "tabKullanicilar", false, _gridUsers, bar);
        }

        private TabPage BuildYonetici()
        {
            var tbl = Rows();
            Row(tbl, "Lisans:", _lblLicense = Info("lblLicense"));
            Row(tbl, "", Buttons(Btn("Lisans Kodu Gir", Theme.PayCash, 200, (s, e) => OpenLicense())), 58);
            Row(tbl, "Yedek klasörü:", _lblBackupDir = Info("lblBackupDir"));
            Row(tbl, "", Buttons(Btn("Şimdi Yedek Al…", Theme.PayCard, 200, (s, e) => BackupNow())), 58);
            _txtExtraDir = Txt("txtExtraDir", TouchKeyMode.Full);
            Row(tbl, "Ek yedek kopyası:", WithButton(_txtExtraDir, Btn("Seç…", Theme.NeutralBtn, 90, (s, e) =>
            {
                string d = PickFolder("Ek yedek kopyası için klasör seçin", _txtExtraDir.Text.Trim());
                if (d != null) _txtExtraDir.Text = d;
            })));
            Row(tbl, "", Hint("Günlük yedeğin bir kopyası da bu klasöre (ör. USB disk, ağ klasörü) yazılır. Boş = kapalı."));
            Row(tbl, "Veritabanı:", _lblSchema = Info("lblSchema"));
            Row(tbl, "Örnek ürünler:", WithButton(_lblDemo = Info("lblDemo"), Btn("Örnekleri Sil", Theme.Danger, 160, (s, e) => DeleteDemo())));
            Row(tbl, "Kategoriler:", Buttons(Btn("Kategori Yönetimi", Theme.NeutralBtn, 200, (s, e) =>
            {
                using (var f = new CategoryManagerForm()) f.ShowDialog(this);
            })), 58);
            return Page("Yönetici", "tabYonetici", true, tbl);
        }

        private TabPage BuildOnline()
        {
            var tbl = Rows();
            Row(tbl, "API adresi:", _txtApiBase = Txt("txtApiBase", TouchKeyMode.Full));
            _txtApiToken = Txt("txtApiToken", TouchKeyMode.Full);
            _txtApiToken.UseSystemPasswordChar = true;
            var chkShow = new CheckBox { Text = "Göster", Width = 96 };
            chkShow.CheckedChanged += (s, e) => _txtApiToken.UseSystemPasswordChar = !chkShow.Checked;
            Row(tbl, "API anahtarı (token):", WithButton(_txtApiToken, chkShow));
            Row(tbl, "", Buttons(
                Btn("Online Katalog", Theme.Accent, 190, (s, e) => OpenCatalog(false)),
                Btn("Standart Katalog", Theme.PayCard, 190, (s, e) => OpenCatalog(true))), 58);
            Row(tbl, "", Hint("Katalog ekranları kayıtlı adres ve anahtarı kullanır."));
            return Page("Online", "tabOnline", true, tbl);
        }

        private TabPage BuildDokunmatik()
        {
            var tbl = Rows();
            Row(tbl, "Seri port:", _cmbTouchPort = Combo("cmbTouchPort", ComboBoxStyle.DropDown));
            // If listing the ports throws, the list stays empty, and a port can still be typed
            // because the style is DropDown.
            try { _cmbTouchPort.Items.AddRange(SerialPort.GetPortNames()); } catch { }
            Row(tbl, "Baud:", _cmbTouchBaud = Combo("cmbTouchBaud", ComboBoxStyle.DropDown));
            _cmbTouchBaud.Items.AddRange(new object[] { "4800", "9600", "19200", "38400" });
            Row(tbl, "", Buttons(
                Btn("Port Taraması", Theme.NeutralBtn, 160, (s, e) => TouchProbe()),
                Btn("Oto. Yakalama", Theme.PayCard, 160, (s, e) => TouchCapture()),
                Btn("Kalibrasyon", Theme.Accent, 160, (s, e) => TouchCalib())), 58);
            _txtTouchReport = new TextBox
            {
                Name = "txtTouchReport", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false,
                ScrollBars = ScrollBars.Both, BackColor = Color.White, Font = new Font("Consolas", 10F)
            };
            return Page("Dokunmatik", "tabDokunmatik", false, _txtTouchReport, Caption("Sonuç (seçip kopyalanabilir):"), tbl);
        }

        // ---------------- Yardımcılar ----------------

        /// <summary>Sekme; ilk verilen kontrol en önde (Dock=Top olanlar sondan başa dizilir).</summary>
        private static TabPage Page(string title, string name, bool scroll, params Control[] controls)
        {
            var page = new TabPage(title) { Name = name, BackColor = Theme.LightBg, Padding = new Padding(8), Font = new Font("Segoe UI", 11F) };
            // Starts at 16 for the 8 px page padding top and bottom. Only controls docked at the
            // top add to the scroll height.
            int h = 16;
            foreach (var c in controls)
            {
                page.Controls.Add(c);
                if (c.Dock == DockStyle.Top) h += c.Height;
            }
            if (scroll) page.AutoScrollMinSize = new Size(0, h);   // küçük ekranda kaydırılır
            return page;
        }

        private static TableLayoutPanel Rows()
        {
            // The initial height of 8 covers the 4 px padding on both sides; Row then adds each
            // row's height.
            var t = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, Height = 8, Padding = new Padding(4) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return t;
        }

        private static void Row(TableLayoutPanel t, string label, Control c, int height = 46)
        {
            // The post-increment returns the old count, which is the index of the new row.
            int r = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            t.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = Bold11 }, 0, r);
            c.Dock = DockStyle.Fill;
            t.Controls.Add(c, 1, r);
            t.Height += height;
        }

        private static TextBox Txt(string name, TouchKeyMode mode)
        {
            var t = new TextBox { Name = name, Dock = DockStyle.Fill, Font = F12, Margin = new Padding(3, 7, 3, 5) };
            TouchKeyboard.Attach(t, mode);
            return t;
        }

        private static ComboBox Combo(string name, ComboBoxStyle style) =>
            new ComboBox { Name = name, DropDownStyle = style, Font = F12, Margin = new Padding(3, 7, 3, 5) };

        private static CheckBox Chk(string name, string text) => new CheckBox { Name = name, Text = text };

        private static Label Hint(string text) => new Label
        {
            Text = text, ForeColor = Theme.TextSecondary, Font = new Font("Segoe UI", 9.5F),
            TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true
        };

        private static Label Caption(string text) => new Label
        {
            Text = text, Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            ForeColor = Theme.TextSecondary, TextAlign = ContentAlignment.BottomLeft
        };

        private static Label Info(string name) => new Label { Name = name, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };

        private static Button Btn(string text, Color back, int width, EventHandler click)
        {
            var b = new Button { Text = text, Width = width, Height = 46, Font = Theme.FontButtonSmall, Margin = new Padding(0, 2, 10, 2) };
            Theme.StyleFlatButton(b, back, Color.White, back, 0);
            Theme.MakeRounded(b, 8);
            b.Click += click;
            return b;
        }

        private static FlowLayoutPanel Buttons(params Control[] items)
        {
            var f = new FlowLayoutPanel { Margin = new Padding(0), WrapContents = false };
            f.Controls.AddRange(items);
            return f;
        }

        /// <summary>Solda doldurulan kontrol (metin kutusu dikeyde ortalanır), sağda düğme.</summary>
        private static Panel WithButton(Control fill, Control right)
        {
            var p = new Panel { Margin = new Padding(0) };
            // The 8 px top padding vertically centres a text box in a 46 px row; other controls
            // get none.
            var holder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(3, fill is TextBox ? 8 : 0, 0, 0) };
            fill.Dock = DockStyle.Fill;
            holder.Controls.Add(fill);
            right.Dock = DockStyle.Right;
            p.Controls.Add(holder);
            p.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8 });
            p.Controls.Add(right);
            return p;
        }

        private static DataGridView Grid(string name, params object[] cols)
        {
            var g = new DataGridView
            {
                Name = name, Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            Theme.StyleGrid(g);
            g.DefaultCellStyle.Font = new Font("Segoe UI", 11F);
            // Arguments come in pairs of header text and an int weight. A trailing unpaired value
            // is ignored, and a non-int weight throws on the cast.
            for (int i = 0; i + 1 < cols.Length; i += 2)
                g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = (string)cols[i], FillWeight = (int)cols[i + 1], SortMode = DataGridViewColumnSortMode.NotSortable });
            return g;
        }

        private string PickFolder(string description, string initial)
        {
            using (var fbd = new FolderBrowserDialog { Description = description, ShowNewFolderButton = true })
            {
                if (!string.IsNullOrEmpty(initial)) fbd.SelectedPath = initial;
                return fbd.ShowDialog(this) == DialogResult.OK ? fbd.SelectedPath : null;
            }
        }

        private static string Flag(CheckBox c) => c.Checked ? "1" : "0";

        private void Try(string failure, Action action)
        {
            try { action(); } catch (Exception ex) { Warn(failure + "\n" + ex.Message); }
        }

        private void Warn(string text) => ThemedBox.Show(this, text, "Ayarlar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        private void Inform(string text) => ThemedBox.Show(this, text, "Ayarlar", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // ---------------- Ayarlar: okuma / kaydetme ----------------

        private void LoadSettings()
        {
            _txtBusiness.Text = AppSettings.Get("business_name", "");
            _chkSound.Checked = AppSettings.Get("sound_feedback", "1") != "0";
            _chkKeyboard.Checked = AppSettings.Get("touch_keyboard", "1") != "0";
            _chkImages.Checked = AppSettings.Get("show_product_images", "1") != "0";
            for (int i = 0; i < LevelCount; i++) _txtLevels[i].Text = PriceLevelSettings.GetName(i + 1);

            _cmbPrinter.Items.Clear();
            _cmbPrinter.Items.Add(NoPrinter);
            try { foreach (string p in PrinterSettings.InstalledPrinters) _cmbPrinter.Items.Add(p); }
            catch { /* Mono/CUPS yoksa liste boş kalır */ }
            string printer = AppSettings.Get("receipt_printer", "").Trim();
            // A saved printer that is no longer installed is still listed, so saving does not
            // silently clear it.
            if (printer.Length > 0 && !_cmbPrinter.Items.Contains(printer)) _cmbPrinter.Items.Add(printer);
            // Index 0 is the "(Seçilmedi)" entry. The IndexOf lookup always succeeds because a
            // missing name was added above.
            _cmbPrinter.SelectedIndex = printer.Length == 0 ? 0 : _cmbPrinter.Items.IndexOf(printer);
            _chkAutoPrint.Checked = AppSettings.Get("receipt_autoprint", "1") != "0";

            // Unlike the other flags, this one defaults to off: only an explicit "1" turns it on.
            _chkPin.Checked = AppSettings.Get("login_pin_enabled", "") == "1";
            _txtApiBase.Text = AppSettings.Get("api_base", "");
            _txtApiToken.Text = AppSettings.Get("api_token", "");
            _cmbTouchPort.Text = AppSettings.Get("touch_port", "");
            _cmbTouchBaud.Text = AppSettings.Get("touch_baud", "9600");
            if (_admin)
            {
                _txtExtraDir.Text = AppSettings.Get("backup_extra_dir", "");
                try { _lblBackupDir.Text = Database.BackupDir(); } catch (Exception ex) { _lblBackupDir.Text = "? " + ex.Message; }
            }
        }

        /// <summary>Formda görünen ayar değerleri (anahtar → kaydedilecek değer).</summary>
        internal Dictionary<string, string> CollectSettings()
        {
            var d = new Dictionary<string, string>
            {
                ["business_name"] = _txtBusiness.Text.Trim(),
                ["sound_feedback"] = Flag(_chkSound),
                ["touch_keyboard"] = Flag(_chkKeyboard),
                ["show_product_images"] = Flag(_chkImages),
                ["receipt_printer"] = _cmbPrinter.SelectedIndex > 0 ? Convert.ToString(_cmbPrinter.SelectedItem) : "",
                ["receipt_autoprint"] = Flag(_chkAutoPrint),
                ["login_pin_enabled"] = Flag(_chkPin),
                ["api_base"] = _txtApiBase.Text.Trim(),
                ["api_token"] = _txtApiToken.Text.Trim(),
                ["touch_port"] = _cmbTouchPort.Text.Trim(),
                ["touch_baud"] = _cmbTouchBaud.Text.Trim(),
            };
            for (int i = 0; i < LevelCount; i++) d[PriceLevelSettings.KeyPrefix + (i + 1)] = _txtLevels[i].Text.Trim();
            // The key is present only for admins, so a non-admin save never overwrites it.
            // ValidateSettings uses TryGetValue for the same reason.
            if (_admin) d["backup_extra_dir"] = _txtExtraDir.Text.Trim();
            return d;
        }

        /// <summary>PIN kuralı: yalnız rakam, en az 4 hane, iki giriş aynı, 1234 değil. Uygunsa null.</summary>
        internal static string PinError(string pin, string repeat)
        {
            // Checks run in order and the first failure is returned. Both entries are trimmed, so
            // " 5678" and "5678 " are accepted as equal.
            pin = (pin ?? "").Trim();
            if (pin.Length < 4) return "PIN en az 4 haneli olmalı.";
            // Only ASCII 0-9 pass, so other Unicode digits are rejected.
            foreach (char ch in pin) if (ch < '0' || ch > '9') return "PIN yalnızca rakamlardan oluşmalı.";
            if (pin != (repeat ?? "").Trim()) return "Yeni PIN ile tekrarı aynı değil.";
            if (pin == "1234") return "1234 güvenli bir PIN değil. Farklı bir PIN belirleyin.";
            return null;
        }

        private string ValidateSettings(Dictionary<string, string> d)
        {
            string baud = d["touch_baud"];
            int b;
            // An empty baud is accepted; anything else must parse as an int above zero.
            if (baud.Length > 0 && (!int.TryParse(baud, out b) || b <= 0)) return "Baud hızı pozitif bir sayı olmalı (ör. 9600).";
            string api = d["api_base"];
            Uri u;
            if (api.Length > 0 && (!Uri.TryCreate(api, UriKind.Absolute, out u) || (u.Scheme != "http" && u.Scheme != "https")))
                return "API adresi http:// ya da https:// ile başlayan tam bir adres olmalı.";
            string extra;
            if (d.TryGetValue("backup_extra_dir", out extra) && extra.Length > 0 && !Directory.Exists(extra))
                return "Ek yedek klasörü bulunamadı:\n" + extra;
            string pin = _txtPin.Text.Trim();
            // Once either PIN box has text, its result ends validation. A valid new PIN also
            // satisfies the stored-PIN check below.
            if (pin.Length > 0 || _txtPinRepeat.Text.Trim().Length > 0) return PinError(pin, _txtPinRepeat.Text);
            // The PIN prompt can be enabled only if a PIN hash is already stored or is being set
            // now.
            if (_chkPin.Checked && AppSettings.Get("admin_pin", "").Length == 0)
                return "Açılış PIN'ini açmak için önce yeni bir PIN belirleyin.";
            return null;
        }

        /// <summary>Doğrular ve yazar (AppSettings.Set). Başarıda null, aksi halde kullanıcıya gösterilecek mesaj.</summary>
        internal string SaveSettings()
        {
            var d = CollectSettings();
            string err = ValidateSettings(d);
            if (err != null) return err;
            // Every key is written, not only the changed ones.
            foreach (var kv in d) AppSettings.Set(kv.Key, kv.Value);
            string pin = _txtPin.Text.Trim();
            if (pin.Length > 0)
            {
                // Only the hash is stored. The boxes are cleared so that a later save does not
                // hash the same PIN again.
                AppSettings.Set("admin_pin", PinHasher.Hash(pin));
                _txtPin.Text = _txtPinRepeat.Text = "";
                Audit.Log("ayar", "Açılış PIN'i değiştirildi");
            }
            // After a successful save the snapshot matches the form, so Changed reports false.
            _loaded = d;
            return null;
        }

        private bool Changed(params string[] keys)
        {
            foreach (var kv in CollectSettings())
            {
                // An empty key list compares every key. A key missing from the snapshot counts as
                // changed.
                if (keys.Length > 0 && Array.IndexOf(keys, kv.Key) < 0) continue;
                string old;
                if (!_loaded.TryGetValue(kv.Key, out old) || old != kv.Value) return true;
            }
            return false;
        }

        private bool TrySave()
        {
            string err;
            try { err = SaveSettings(); }
            catch (Exception ex) { err = "Ayarlar kaydedilemedi:\n" + ex.Message; }
            if (err != null) Warn(err);
            return err == null;
        }

        /// <summary>İşlem kayıtlı ayarları okuyacaksa ve ilgili alanlar değiştiyse önce kaydetmeyi önerir.</summary>
        private bool EnsureSaved(params string[] keys)
        {
            if (!Changed(keys)) return true;
            if (ThemedBox.Show(this, "Bu işlem kayıtlı ayarları kullanır. Değişiklikler şimdi kaydedilsin mi?", "Ayarlar",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return true;
            return TrySave();
        }

        // ---------------- Fiş yazıcısı ----------------

        private void TestPrint()
        {
            // The test print reads the saved printer setting, not the combo box.
            if (!EnsureSaved("receipt_printer")) return;
            string r;
            try { r = ReceiptPrinter.TryPrintTest(); } catch (Exception ex) { r = ex.Message; }
            if (r == null) Inform("Test fişi yazıcıya gönderildi.");
            else Warn("Test fişi basılamadı:\n" + r);
        }

        // ---------------- Kullanıcılar ----------------

        /// <summary>
        /// Kullanıcı değişikliği kuralı. before = değişiklikten önceki kayıt (yeni kullanıcıda null),
        /// after = düzenlenmiş kayıt (silmede null). Uygunsa null, değilse Türkçe red mesajı.
        /// </summary>
        internal static string UserChangeError(User before, User after, bool deleting, long signedInUserId, int activeAdminCount)
        {
            // A new user is never blocked. lastAdmin holds only when this user is an active admin
            // and at most one active admin exists; with two, one can be demoted.
            if (before == null) return null;
            bool lastAdmin = before.IsAdmin && before.Aktif && activeAdminCount <= 1;
            if (deleting)
            {
                if (before.Id == signedInUserId) return "Oturum açmış kullanıcı kendi hesabını silemez.";
                if (lastAdmin) return "Son aktif yönetici silinemez. Önce başka bir yönetici ekleyin.";
                return null;
            }
            if (after != null && lastAdmin && !(after.IsAdmin && after.Aktif))
                return "Son aktif yönetici kasiyer ya da pasif yapılamaz. Önce başka bir yönetici ekleyin.";
            return null;
        }

        private bool UserRuleOk(User before, User after, bool deleting)
        {
            // With no signed-in user, the self-delete check compares against id 0.
            string err = UserChangeError(before, after, deleting, Session.CurrentUser?.Id ?? 0, _users.ActiveAdminCount());
            if (err != null) ThemedBox.Show(this, err, "Kullanıcılar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return err == null;
        }

        private void ReloadUsers()
        {
            try { _userList = _users.All(); }
            catch (Exception ex) { _userList = new List<User>(); Warn("Kullanıcılar okunamadı:\n" + ex.Message); }
            _gridUsers.Rows.Clear();
            foreach (var u in _userList)
            {
                var perms = u.IsAdmin ? new[] { "Tümü" } : new[] { u.CanIade ? "İade" : null, u.CanIskonto ? "İskonto" : null,
                    u.CanAyarlar ? "Ayarlar" : null, u.CanUrun ? "Ürün" : null, u.CanIptal ? "İptal/Düzelt" : null }.Where(x => x != null).ToArray();
                _gridUsers.Rows.Add(u.Ad, u.IsAdmin ? "Yönetici" : "Kasiyer", u.Aktif ? "Aktif" : "Pasif", perms.Length == 0 ? "-" : string.Join(", ", perms));
            }
        }

        private User SelectedUser()
        {
            var row = _gridUsers.CurrentRow;
            // Grid rows map to _userList by position. The columns are NotSortable, so the order
            // stays aligned.
            if (row != null && row.Index >= 0 && row.Index < _userList.Count) return _userList[row.Index];
            Warn("Önce listeden bir kullanıcı seçin.");
            return null;
        }

        private void AddUser()
        {
            using (var f = new KullaniciEditForm(new User(), true))
            {
                if (f.ShowDialog(this) != DialogResult.OK || f.Result == null) return;
                if (!UserRuleOk(null, f.Result, false)) return;
                // A failure is shown as a warning, and the list is reloaded either way.
                Try("Kullanıcı eklenemedi:", () => { _users.Insert(f.Result); Audit.Log("kullanici", "Kullanıcı eklendi: " + f.Result.Ad); });
            }
            ReloadUsers();
        }

        private void EditUser()
        {
            var before = SelectedUser();
            if (before == null) return;
            using (var f = new KullaniciEditForm(before, false))
            {
                if (f.ShowDialog(this) != DialogResult.OK || f.Result == null) return;
                if (!UserRuleOk(before, f.Result, false)) return;
                Try("Kullanıcı kaydedilemedi:", () => { _users.Update(f.Result); Audit.Log("kullanici", "Kullanıcı düzenlendi: " + f.Result.Ad); });
            }
            ReloadUsers();
            // Kendi kaydını düzenleyen kullanıcının oturum bilgisi de güncellenir.
            if (Session.CurrentUser != null && Session.CurrentUser.Id == before.Id)
                foreach (var u in _userList) if (u.Id == before.Id) Session.CurrentUser = u;
        }

        private void DeleteUser()
        {
            var u = SelectedUser();
            // The rules are checked before the confirmation is shown, so a blocked delete is never
            // offered.
            if (u == null || !UserRuleOk(u, null, true)) return;
            if (!ConfirmForm.Confirm(this, "Kullanıcı Sil", "'" + u.Ad + "' silinsin mi?")) return;
            Try("Kullanıcı silinemedi:", () => { _users.Delete(u.Id); Audit.Log("kullanici", "Kullanıcı silindi: " + u.Ad); });
            ReloadUsers();
        }

        // ---------------- Yönetici ----------------

        private void RefreshAdminInfo()
        {
            try
            {
                DateTime exp;
                var st = LicenseManager.Status(out exp);
                string text = st == LicenseStatus.Valid ? "Geçerli — bitiş " + exp.ToString("dd.MM.yyyy")
                    : st == LicenseStatus.Expired ? "Süresi dolmuş"
                    : st == LicenseStatus.Invalid ? "Geçersiz lisans kodu" : "Etkin değil";
                // Trial days are read only when the licence is not valid.
                if (st != LicenseStatus.Valid)
                {
                    int left = TrialManager.DaysLeft();
                    text += left > 0 ? " — deneme sürümü: " + left + " gün kaldı" : " — deneme süresi bitti";
                }
                _lblLicense.Text = text;
            }
            catch (Exception ex) { _lblLicense.Text = "? " + ex.Message; }
            _lblSchema.Text = "Şema v" + Database.SchemaVersion + " (güncel v" + Database.LatestSchemaVersion + ") — " + Database.DbPath;
            try { _lblDemo.Text = _products.CountDemo() + " örnek ürün"; }
            catch (Exception ex) { _lblDemo.Text = "? " + ex.Message; }
        }

        private void OpenLicense()
        {
            using (var f = new LicenseForm()) f.ShowDialog(this);
            RefreshAdminInfo();
        }

        private void BackupNow()
        {
            string dir = PickFolder("Yedeğin kaydedileceği klasörü seçin", null);
            if (dir == null) return;
            // The message shows whatever BackupTo returns.
            Try("Yedek alınamadı:", () => Inform("Yedek alındı:\n\n" + Database.BackupTo(dir)));
        }

        private void DeleteDemo()
        {
            Try("Örnek ürünler silinemedi:", () =>
            {
                int n = _products.CountDemo();
                if (n == 0) { Inform("Silinecek örnek ürün yok."); return; }
                // The count in the confirmation can differ from what is actually deleted; the
                // message after deletion reports del.
                if (!ConfirmForm.Confirm(this, "Örnek Ürünler", n + " örnek ürün silinsin mi?")) return;
                int del = _products.DeleteDemo();
                Audit.Log("urun", del + " örnek ürün silindi");
                Inform(del + " örnek ürün silindi.");
                RefreshAdminInfo();
            });
        }

        // ---------------- Online ----------------

        private void OpenCatalog(bool standard)
        {
            // The catalog screens read the saved address and token.
            if (!EnsureSaved("api_base", "api_token")) return;
            using (var f = new CatalogImportForm(standard)) f.ShowDialog(this);
        }

        // ---------------- Dokunmatik ----------------

        /// <summary>Tarama / yakalama sonucu kopyalanabilir kutuda gösterilir.</summary>
        private void ShowTouchReport(string text)
        {
            // CRLF is first collapsed to LF, then every LF becomes CRLF, so mixed input never gets
            // doubled breaks. A null or empty report keeps the previous text.
            if (!string.IsNullOrEmpty(text)) _txtTouchReport.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        private void TouchProbe()
        {
            using (var f = new TouchProbeForm()) { f.ShowDialog(this); ShowTouchReport(f.Summary); }
        }

        private void TouchCapture()
        {
            using (var f = new TouchCaptureForm()) { f.ShowDialog(this); ShowTouchReport(f.Report); }
        }

        private void TouchCalib()
        {
            // Calibration reads the saved port and baud, not the values in the boxes.
            if (!EnsureSaved("touch_port", "touch_baud")) return;
            using (var f = new TouchCalibForm()) f.ShowDialog(this);
        }
    }
}
