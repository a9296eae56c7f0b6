using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Models;
using EsnafKasa.Online;
using EsnafKasa.Scale;
using EsnafKasa.Services.Printing;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// Satış ekranı (programın ana penceresi): barkod/PLU/stok no kutusu, sepet, hızlı ürün
    /// düğmeleri, ödeme (nakit, kart, parçalı, veresiye) ve diğer ekranlara açılan menü.
    /// </summary>
    public class MainForm : Form
    {
        private readonly ProductRepository _products = new ProductRepository();
        private readonly SaleRepository _sales = new SaleRepository();
        private readonly CustomerRepository _customers = new CustomerRepository();
        private readonly List<SaleItem> _cart = new List<SaleItem>();
        /// <summary>
        /// Maps each cart line, by reference, to the product it was added from, for repricing when
        /// the customer changes. Lines loaded for editing have no entry until SetCustomer fetches
        /// the product.
        /// </summary>
        private readonly Dictionary<SaleItem, Product> _lineProduct = new Dictionary<SaleItem, Product>();
        private readonly IScaleDriver _scale = new SimulatorScaleDriver();
        private Customer _customer;
        private CustomerForm _display;

        private Label _lblBrand, _lblUser, _lblDay, _lblCustomer, _lblTotal;
        private TextBox _txtCode;
        private DataGridView _grid;
        private FlowLayoutPanel _tiles;
        private Button _btnDiscount;
        private ContextMenuStrip _menu;
        private ToolStripMenuItem _miUrun, _miAyarlar, _miVardiya;

        public int CartCount => _cart.Count;

        public MainForm()
        {
            Text = "Brarizo POS — Satış";
            var wa = Screen.PrimaryScreen.WorkingArea;
            StartPosition = FormStartPosition.Manual;
            Bounds = wa;
            // The minimum size is clamped to the working area so it never exceeds a small screen.
            MinimumSize = new Size(Math.Min(800, wa.Width), Math.Min(560, wa.Height));
            WindowState = FormWindowState.Maximized;
            BackColor = Theme.DarkBg;
            ForeColor = Theme.TextPrimary;
            Font = new Font("Segoe UI", 11F);
            KeyPreview = true;
            BuildUi();

            // A scale that cannot connect is ignored here; the weight dialog receives the driver
            // regardless.
            try { _scale.Connect(); } catch { }
            Load += (s, e) => StartDevices();
            Shown += (s, e) => _txtCode.Focus();
            FormClosed += (s, e) =>
            {
                try { _scale.Dispose(); } catch { }
                try { _display?.Close(); } catch { }
            };
            // Needs the labels and menu items created by BuildUi.
            PostLoginRefresh();
        }

        // ---------------- Ekran ----------------
        private void BuildUi()
        {
            var top = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Theme.DarkBg, Padding = new Padding(10, 6, 10, 6) };
            _lblBrand = new Label { Dock = DockStyle.Left, Width = 260, Font = new Font("Segoe UI", 17F, FontStyle.Bold), ForeColor = Theme.Accent, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            _lblUser = new Label { Dock = DockStyle.Fill, ForeColor = Theme.TextPrimary, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), AutoEllipsis = true };
            _lblDay = new Label { Dock = DockStyle.Right, Width = 300, ForeColor = Theme.TextSecondary, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 12, 0) };
            var btnMenu = MakeButton("MENÜ", Theme.DarkPanel, Theme.TextPrimary, IconKind.Menu);
            btnMenu.Dock = DockStyle.Right; btnMenu.Width = 130;
            btnMenu.Click += (s, e) => _menu.Show(btnMenu, new Point(btnMenu.Width - _menu.Width, btnMenu.Height));
            // Docked from the last added back: brand on the left, the menu button at the right
            // edge with the day summary beside it, and the user label filling the middle.
            top.Controls.Add(_lblUser);
            top.Controls.Add(_lblDay);
            top.Controls.Add(btnMenu);
            top.Controls.Add(_lblBrand);
            BuildMenu();

            // Sağ: hızlı ürünler + ödeme
            var right = new Panel { Dock = DockStyle.Right, Width = Math.Min(470, Math.Max(320, Screen.PrimaryScreen.WorkingArea.Width * 38 / 100)), BackColor = Theme.DarkPanel, Padding = new Padding(8) };
            _tiles = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.DarkPanel };
            var pay = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 200, ColumnCount = 2, RowCount = 2, Padding = new Padding(0, 8, 0, 0) };
            for (int i = 0; i < 2; i++) { pay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); pay.RowStyles.Add(new RowStyle(SizeType.Percent, 50F)); }
            AddPay(pay, "NAKİT", Theme.PayCash, IconKind.Nakit, PaymentType.Cash, 0, 0);
            AddPay(pay, "KART", Theme.PayCard, IconKind.Kart, PaymentType.Card, 1, 0);
            AddPay(pay, "PARÇALI", Theme.FamOp, IconKind.Parcali, PaymentType.Split, 0, 1);
            AddPay(pay, "VERESİYE", Theme.Accent, IconKind.Kisi, PaymentType.Account, 1, 1);
            // The pay buttons dock to the bottom and the caption to the top before the tile panel
            // fills what is left.
            right.Controls.Add(_tiles);
            right.Controls.Add(new Label { Dock = DockStyle.Top, Height = 28, Text = "HIZLI ÜRÜNLER", ForeColor = Theme.TextSecondary, Font = new Font("Segoe UI", 10F, FontStyle.Bold) });
            right.Controls.Add(pay);

            // Orta: kod kutusu, sepet, toplam, satır işlemleri
            var center = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 8) };
            var codeRow = new Panel { Dock = DockStyle.Top, Height = 56 };
            _txtCode = new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 22F), BackColor = Color.White, ForeColor = Theme.LightText };
            _txtCode.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Return) return;
                // Stops Enter from reaching the text box, which would otherwise beep.
                e.SuppressKeyPress = true;
                OnCodeEntered();
            };
            TouchKeyboard.Attach(_txtCode, TouchKeyMode.Numeric);
            var btnSearch = MakeButton("ÜRÜN ARA", Theme.Accent, Color.White, IconKind.Buyutec);
            btnSearch.Dock = DockStyle.Right; btnSearch.Width = 170;
            btnSearch.Click += (s, e) => SearchProduct();
            var btnKb = MakeButton("", Theme.DarkPanel, Theme.TextPrimary, IconKind.Klavye);
            btnKb.Dock = DockStyle.Right; btnKb.Width = 60;
            btnKb.Click += (s, e) => TouchKeyboard.Toggle(_txtCode, TouchKeyMode.Full);
            codeRow.Controls.Add(_txtCode);
            codeRow.Controls.Add(btnKb);
            codeRow.Controls.Add(btnSearch);

            _lblCustomer = new Label { Dock = DockStyle.Top, Height = 30, ForeColor = Theme.TextSecondary, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, MultiSelect = false, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = new Font("Segoe UI", 13F)
            };
            Theme.StyleGrid(_grid);
            _grid.DefaultCellStyle.Font = _grid.Font;
            _grid.RowTemplate.Height = 44;
            string[] heads = { "Ürün", "Miktar", "Fiyat", "İndirim", "Tutar" };
            int[] weights = { 40, 16, 15, 13, 16 };
            for (int i = 0; i < heads.Length; i++)
            {
                var col = new DataGridViewTextBoxColumn { HeaderText = heads[i], FillWeight = weights[i] };
                if (i > 0) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                _grid.Columns.Add(col);
            }

            _lblTotal = new Label
            {
                Dock = DockStyle.Bottom, Height = 78, Text = Helpers.Money(0), TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 34F, FontStyle.Bold), ForeColor = Theme.Lighten(Theme.PayCash, 0.35f), Padding = new Padding(0, 0, 12, 0)
            };
            var actions = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 64, ColumnCount = 5, RowCount = 1, Padding = new Padding(0, 6, 0, 0) };
            for (int i = 0; i < 5; i++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            AddAction(actions, "MİKTAR", Theme.NeutralBtn, IconKind.Kalem, ChangeQuantity);
            AddAction(actions, "SATIR SİL", Theme.FamDanger, IconKind.Cop, RemoveLine);
            _btnDiscount = AddAction(actions, "İSKONTO", Theme.FamOp, IconKind.Yuzde, DiscountLine);
            AddAction(actions, "MÜŞTERİ", Theme.EditBlue, IconKind.Kisi, ChooseCustomer);
            AddAction(actions, "BOŞALT", Theme.FamDangerDark, IconKind.Iptal, EmptyCart);

            // Docking runs from the last added control back to the first. The action row takes the
            // very bottom with the total above it, and the code row takes the very top with the
            // customer line below it. The grid fills the rest.
            center.Controls.Add(_grid);
            center.Controls.Add(_lblCustomer);
            center.Controls.Add(codeRow);
            center.Controls.Add(_lblTotal);
            center.Controls.Add(actions);

            Controls.Add(center);
            Controls.Add(right);
            Controls.Add(top);
        }

        private static Button MakeButton(string text, Color back, Color fore, IconKind icon)
        {
            var b = new Button { Text = text, Font = Theme.FontButton, Margin = new Padding(4) };
            Theme.StyleFlatButton(b, back, fore, back, 0);
            Theme.MakeRounded(b, 8);
            Icons.ApplyLeft(b, icon, 22);
            return b;
        }

        private void AddPay(TableLayoutPanel t, string text, Color c, IconKind icon, PaymentType type, int col, int row)
        {
            var b = MakeButton(text, c, Color.White, icon);
            b.Dock = DockStyle.Fill;
            b.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
            b.Click += (s, e) => { Pay(type); _txtCode.Focus(); };
            t.Controls.Add(b, col, row);
        }

        private Button AddAction(TableLayoutPanel t, string text, Color c, IconKind icon, Action onClick)
        {
            var b = MakeButton(text, c, Color.White, icon);
            b.Dock = DockStyle.Fill;
            b.Font = Theme.FontButtonSmall;
            b.Click += (s, e) => { onClick(); _txtCode.Focus(); };
            t.Controls.Add(b);
            return b;
        }

        private void BuildMenu()
        {
            _menu = new ContextMenuStrip { Font = new Font("Segoe UI", 14F), BackColor = Theme.DarkPanel, ForeColor = Theme.TextPrimary, ShowImageMargin = false };
            ToolStripMenuItem Item(string text, Action a)
            {
                var mi = new ToolStripMenuItem(text) { Padding = new Padding(8, 10, 40, 10), ForeColor = Theme.TextPrimary };
                mi.Click += (s, e) => { a(); _txtCode.Focus(); };
                _menu.Items.Add(mi);
                return mi;
            }
            // History can load a sale into the cart through LoadSaleForEdit, so the cart and day
            // total are redrawn when it closes.
            Item("Satış Geçmişi", () => { using (var f = new SatisGecmisiForm()) f.ShowDialog(this); RefreshCart(null); RefreshDay(); });
            Item("Cari Hesaplar", () => { using (var f = new CariForm()) f.ShowDialog(this); });
            Item("Stok", () => { using (var f = new StokForm()) f.ShowDialog(this); LoadTiles(); });
            _miUrun = Item("Ürün Yönetimi", () => { using (var f = new ProductForm(false)) f.ShowDialog(this); LoadTiles(); });
            Item("Raporlar", () => { using (var f = new RaporForm()) f.ShowDialog(this); });
            _miVardiya = Item("Vardiya Kapat", CloseShift);
            Item("Vardiya Geçmişi", () => { using (var f = new VardiyaGecmisForm()) f.ShowDialog(this); });
            // Settings can change the business name and user rights, so everything that depends on
            // them is redrawn.
            _miAyarlar = Item("AYARLAR", () => { using (var f = new AyarlarForm()) f.ShowDialog(this); PostLoginRefresh(); });
            Item("Çıkış", Close);
        }

        private void StartDevices()
        {
            // The touch driver starts only when a touch port is set; start errors are ignored.
            if (AppSettings.Get("touch_port", "").Trim().Length > 0)
                try { Services.Touch.TouchDriver.Start(); } catch { }
            // İkinci ekran varsa müşteri ekranı orada açılır.
            foreach (var s in Screen.AllScreens)
            {
                if (s.Primary) continue;
                _display = new CustomerForm { StartPosition = FormStartPosition.Manual, Bounds = s.Bounds, FormBorderStyle = FormBorderStyle.None };
                _display.Show(this);
                UpdateDisplay();
                break;
            }
        }

        // ---------------- Oturum ----------------
        /// <summary>Giriş/vardiya değişince: kullanıcı, vardiya, yetkiler, hızlı ürünler ve günlük toplam.</summary>
        public void PostLoginRefresh()
        {
            string brand = AppSettings.Get("business_name", "").Trim();
            _lblBrand.Text = brand.Length > 0 ? brand : "Brarizo POS";
            var u = Session.CurrentUser;
            var sh = Session.CurrentShift;
            _lblUser.Text = (u == null ? "Giriş yapılmadı" : u.Ad + (u.IsAdmin ? " (Yönetici)" : " (Kasiyer)")) +
                            "   |   " + (sh == null ? "Vardiya açık değil" : "Vardiya #" + sh.Id + " — " + sh.OpenedAt.ToString("dd.MM HH:mm"));
            // With nobody logged in, these are all disabled.
            _miUrun.Enabled = u?.EffectiveUrun ?? false;
            _miAyarlar.Enabled = u?.EffectiveAyarlar ?? false;
            _miVardiya.Enabled = sh != null;
            _btnDiscount.Enabled = u?.EffectiveIskonto ?? false;
            LoadTiles();
            RefreshDay();
        }

        private void RefreshDay()
        {
            try
            {
                var d = _sales.DailySummary(DateTime.Today);
                _lblDay.Text = "Bugün: " + d.Count + " fiş  ·  " + Helpers.Money(d.Total);
            }
            catch { _lblDay.Text = ""; }
        }

        private void CloseShift()
        {
            if (Session.CurrentShift == null) return;
            // A shift cannot close with items in the cart.
            if (_cart.Count > 0)
            {
                ThemedBox.Show(this, "Sepette ürün var. Önce satışı tamamlayın veya sepeti boşaltın.", "Vardiya Kapat", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (var z = new VardiyaZForm(Session.CurrentShift))
                if (z.ShowDialog(this) != DialogResult.OK || !z.ShiftClosed) return;
            Audit.Log("vardiya-kapat", "Vardiya #" + Session.CurrentShift.Id + " kapatıldı", null);
            // The session is cleared and the screen redrawn before the login dialog, so the window
            // shows nobody logged in meanwhile. If login is abandoned, the main window closes.
            Session.CurrentShift = null;
            Session.CurrentUser = null;
            SetCustomer(null);
            PostLoginRefresh();
            if (!Program.LoginAndChooseShift(this)) { Close(); return; }
            PostLoginRefresh();
        }

        // ---------------- Sepete ekleme ----------------
        private void OnCodeEntered()
        {
            string code = _txtCode.Text.Trim();
            // The box is cleared before the lookup, so the next scan starts empty even when
            // nothing is found.
            _txtCode.Clear();
            if (code.Length == 0) return;
            if (!AddByCode(code))
            {
                Sound.Error();
                ThemedBox.Show(this, "Ürün bulunamadı: " + code, "Ürün", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            _txtCode.Focus();
        }

        /// <summary>Barkod / PLU, yoksa stok no ile ürünü bulup sepete ekler; bulunamazsa false.</summary>
        internal bool AddByCode(string code)
        {
            // A barcode or PLU match wins over a matching stock number.
            Product p = _products.FindByCode(code) ?? _products.FindByStokNo(code);
            if (p == null) return false;
            AddProduct(p);
            return true;
        }

        private void SearchProduct()
        {
            using (var f = new UrunAraForm(_products))
                if (f.ShowDialog(this) == DialogResult.OK && f.Selected != null) AddProduct(f.Selected);
        }

        private void LoadTiles()
        {
            // Disposing a control removes it from its parent, so this loop ends. Tile bitmaps come
            // from TileImage and are disposed together with their buttons.
            while (_tiles.Controls.Count > 0) { Control c = _tiles.Controls[0]; (c as Button)?.Image?.Dispose(); c.Dispose(); }
            _tiles.Controls.Clear();
            List<Product> pinned;
            // If the pinned products cannot be read, the tile panel stays empty.
            try { pinned = _products.GetPinned(); } catch { return; }
            bool images = AppSettings.Get("show_product_images", "1") == "1";
            foreach (var prod in pinned)
            {
                var b = new Button
                {
                    Width = 136, Height = 112, Margin = new Padding(4), Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                    Text = prod.Name + "\n" + Helpers.Money(prod.Price), TextAlign = ContentAlignment.BottomCenter
                };
                Theme.StyleFlatButton(b, Theme.DarkLine, Theme.TextPrimary, Theme.DarkLine, 0);
                Theme.MakeRounded(b, 8);
                if (images) b.Image = TileImage(prod.Id);
                if (b.Image != null) { b.TextImageRelation = TextImageRelation.ImageAboveText; b.ImageAlign = ContentAlignment.TopCenter; }
                b.Click += (s, e) => { AddProduct(prod); _txtCode.Focus(); };
                _tiles.Controls.Add(b);
            }
        }

        private Image TileImage(long productId)
        {
            try
            {
                byte[] bytes = _products.GetImage(productId);
                if (bytes == null || bytes.Length == 0) return null;
                using (var ms = new MemoryStream(bytes))
                using (var src = Image.FromStream(ms))
                {
                    // Scales to fit a 120x58 box keeping the aspect ratio, enlarging small images
                    // too: 600x400 gives k = 0.145 and an 87x58 image. Max(1, …) keeps very thin
                    // images at least one pixel wide.
                    double k = Math.Min(120.0 / src.Width, 58.0 / src.Height);
                    // A resized copy is returned because an image from FromStream needs its
                    // stream, which is disposed here.
                    return new Bitmap(src, Math.Max(1, (int)(src.Width * k)), Math.Max(1, (int)(src.Height * k)));
                }
            }
            catch { return null; }
        }

        internal void AddProduct(Product p)
        {
            decimal qty = 1m;
            // Weighed products always get a new line with the weight from the dialog; cancelling
            // it adds nothing.
            if (p.UnitType == UnitType.Weight)
            {
                using (var w = new WeightInputForm(_scale, p))
                {
                    if (w.ShowDialog(this) != DialogResult.OK) return;
                    qty = w.ResultKg;
                }
            }
            else
            {
                // Only piece lines without a discount take another unit. Once a line has a
                // discount, the same product starts a new line.
                var same = _cart.Find(x => x.ProductId == p.Id && x.UnitType == UnitType.Piece && x.LineDiscount == 0);
                if (same != null)
                {
                    same.Quantity += 1;
                    RefreshCart(same);
                    Sound.Ok();
                    return;
                }
            }
            var item = new SaleItem
            {
                ProductId = p.Id, Name = p.Name, UnitType = p.UnitType, Quantity = qty,
                UnitPrice = PriceFor(p), UnitCost = p.CostPrice, TaxRate = p.TaxRate
            };
            _cart.Add(item);
            _lineProduct[item] = p;
            RefreshCart(item);
            Sound.Ok();
        }

        /// <summary>Bağlı müşterinin fiyat seviyesindeki fiyat; o seviyede fiyat yoksa perakende.</summary>
        private decimal PriceFor(Product p)
        {
            // Without a customer, level 1 is asked for. A zero or negative price at that level
            // falls back to the retail price.
            decimal v = p.GetPrice(_customer?.FiyatSeviyesi ?? 1);
            return v > 0 ? v : p.Price;
        }

        /// <summary>Müşteri bağlar (null = kaldırır) ve sepeti müşterinin fiyat seviyesine göre yeniden fiyatlar.</summary>
        internal void SetCustomer(Customer c)
        {
            _customer = c;
            foreach (var item in _cart)
            {
                // Lines without a product id keep their price.
                if (!item.ProductId.HasValue) continue;
                Product p;
                if (!_lineProduct.TryGetValue(item, out p))
                {
                    // If the product no longer exists, the line keeps its current price.
                    p = _products.Get(item.ProductId.Value);
                    if (p == null) continue;
                    _lineProduct[item] = p;
                }
                item.UnitPrice = PriceFor(p);
                // A repriced line can be worth less than its old discount, so the discount is
                // capped at the new gross, e.g. a 15.00 discount on a line now worth 12.00 becomes
                // 12.00.
                item.LineDiscount = Math.Min(item.LineDiscount, Math.Round(item.Quantity * item.UnitPrice, 2));
            }
            _lblCustomer.Text = c == null ? "" : "Müşteri: " + c.Ad + "   |   Fiyat: " + PriceLevelSettings.GetName(c.FiyatSeviyesi) +
                                                 "   |   Bakiye: " + Helpers.Money(c.Bakiye);
            RefreshCart(null);
        }

        /// <summary>Satış geçmişindeki "DÜZELT": iptal edilen satışın kalemleri boşaltılmış sepete geri gelir.</summary>
        public void LoadSaleForEdit(Sale sale)
        {
            _cart.Clear();
            _lineProduct.Clear();
            Customer c = null;
            // If the customer cannot be read, the sale is edited without one.
            if (sale.CustomerId.HasValue) { try { c = _customers.Get(sale.CustomerId.Value); } catch { } }
            // The customer is assigned directly rather than through SetCustomer, so the lines keep
            // the prices and discounts of the original sale.
            _customer = c;
            foreach (var it in sale.Items)
                _cart.Add(new SaleItem
                {
                    ProductId = it.ProductId, Name = it.Name, UnitType = it.UnitType, Quantity = it.Quantity,
                    UnitPrice = it.UnitPrice, UnitCost = it.UnitCost, TaxRate = it.TaxRate, LineDiscount = it.LineDiscount
                });
            _lblCustomer.Text = c == null ? "Düzeltme: Fiş #" + sale.SaleNo : "Düzeltme: Fiş #" + sale.SaleNo + "   |   Müşteri: " + c.Ad;
            RefreshCart(null);
        }

        // ---------------- Satır işlemleri ----------------
        private SaleItem SelectedItem()
        {
            int i = _grid.CurrentRow?.Index ?? -1;
            // RefreshCart adds grid rows in cart order, so the row index is the cart index.
            return i >= 0 && i < _cart.Count ? _cart[i] : null;
        }

        private void ChangeQuantity()
        {
            var it = SelectedItem();
            if (it == null) return;
            decimal v;
            if (AskValue("Miktar", it.Name + " — yeni miktar (" + it.UnitLabel + "):", it.Quantity, out v, "TAMAM") < 0) return;
            // Piece lines take whole numbers, rounded half away from zero: 2.5 becomes 3, while
            // 0.4 becomes 0 and is rejected below.
            if (it.UnitType == UnitType.Piece) v = Math.Round(v, 0, MidpointRounding.AwayFromZero);
            if (v <= 0) return;
            it.Quantity = v;
            it.LineDiscount = Math.Min(it.LineDiscount, Math.Round(it.Quantity * it.UnitPrice, 2));
            RefreshCart(it);
        }

        private void RemoveLine()
        {
            var it = SelectedItem();
            if (it == null) return;
            _cart.Remove(it);
            _lineProduct.Remove(it);
            RefreshCart(null);
        }

        private void DiscountLine()
        {
            var it = SelectedItem();
            // The right is checked here as well as through the button's enabled state.
            if (it == null || !(Session.CurrentUser?.EffectiveIskonto ?? false)) return;
            decimal v;
            int mode = AskValue("İskonto", it.Name + " — indirim tutarı ya da yüzdesi:", 0m, out v, "TUTAR (₺)", "YÜZDE (%)");
            // A cancelled dialog or a negative value leaves the discount unchanged; zero clears
            // it.
            if (mode < 0 || v < 0) return;
            decimal gross = Math.Round(it.Quantity * it.UnitPrice, 2);
            // Mode 1 is the second button, percent: 15% of a 200.00 gross gives 30.00. Otherwise
            // the value is an amount. Either way the discount is capped at the gross.
            decimal disc = mode == 1 ? Math.Round(gross * v / 100m, 2) : Math.Round(v, 2);
            it.LineDiscount = Math.Min(disc, gross);
            RefreshCart(it);
        }

        private void ChooseCustomer()
        {
            if (_customer != null)
            {
                if (ConfirmForm.Confirm(this, "Müşteri", _customer.Ad + " satıştan kaldırılsın mı?")) SetCustomer(null);
                return;
            }
            using (var f = new CariSecForm(_customers))
                if (f.ShowDialog(this) == DialogResult.OK && f.Selected != null) SetCustomer(f.Selected);
        }

        private void EmptyCart()
        {
            if (_cart.Count == 0) return;
            if (!ConfirmForm.Confirm(this, "Sepeti Boşalt", "Sepetteki " + _cart.Count + " satır silinsin mi?")) return;
            ClearCart();
        }

        private void ClearCart()
        {
            _cart.Clear();
            _lineProduct.Clear();
            SetCustomer(null);
        }

        private void RefreshCart(SaleItem select)
        {
            // The grid is rebuilt from the cart each time. Without a line to select, the last row
            // becomes current.
            _grid.Rows.Clear();
            decimal total = 0m;
            foreach (var it in _cart)
            {
                total += it.LineTotal;
                int r = _grid.Rows.Add(it.Name, Helpers.Qty(it.Quantity) + " " + it.UnitLabel, Helpers.Money(it.UnitPrice),
                    it.LineDiscount > 0 ? "-" + Helpers.Money(it.LineDiscount) : "", Helpers.Money(it.LineTotal));
                if (ReferenceEquals(it, select)) _grid.CurrentCell = _grid.Rows[r].Cells[0];
            }
            if (select == null && _grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[_grid.Rows.Count - 1].Cells[0];
            _lblTotal.Text = Helpers.Money(total);
            UpdateDisplay();
        }

        private void UpdateDisplay()
        {
            if (_display == null || _display.IsDisposed) return;
            decimal total = 0m;
            foreach (var it in _cart) total += it.LineTotal;
            // The display gets its own list rather than the cart list itself.
            _display.UpdateCart(new List<SaleItem>(_cart), total);
        }

        // ---------------- Ödeme ----------------
        /// <summary>Sepetten satış fişi: KDV hariç ara toplam, KDV, satır indirimleri toplamı ve genel toplam.</summary>
        internal Sale BuildSale(PaymentType type)
        {
            var sale = new Sale
            {
                SaleNo = DateTime.Now.ToString("yyMMddHHmmssfff", CultureInfo.InvariantCulture),
                PaymentType = type, CustomerId = _customer?.Id, CreatedAt = DateTime.Now
            };
            foreach (var it in _cart)
            {
                decimal line = it.LineTotal;
                // Prices include tax, so the tax part is taken out of the line total: a 118.00
                // line at 18% gives 118 - 118/1.18 = 18.00 tax and a 100.00 subtotal.
                decimal tax = it.TaxRate > 0 ? Math.Round(line - line / (1m + it.TaxRate / 100m), 2) : 0m;
                sale.Items.Add(it);
                sale.Total += line;
                sale.TaxTotal += tax;
                sale.Subtotal += line - tax;
                sale.Discount += it.LineDiscount;
            }
            return sale;
        }

        private void Pay(PaymentType type)
        {
            if (_cart.Count == 0) { Sound.Error(); return; }
            // Veresiye needs a customer. Choosing one here reprices the cart before the sale is
            // built.
            if (type == PaymentType.Account && _customer == null)
            {
                using (var f = new CariSecForm(_customers))
                {
                    if (f.ShowDialog(this) != DialogResult.OK || f.Selected == null) return;
                    SetCustomer(f.Selected);
                }
            }
            var sale = BuildSale(type);
            decimal change = 0m;
            string title;
            switch (type)
            {
                case PaymentType.Cash:
                    using (var f = new CashPaymentForm(sale.Total))
                    {
                        if (f.ShowDialog(this) != DialogResult.OK) return;
                        sale.CashReceived = f.Received;
                        sale.CashChange = change = f.Change;
                    }
                    title = "Nakit";
                    break;
                case PaymentType.Card:
                    if (!ConfirmForm.Confirm(this, "Kart ile Ödeme", Helpers.Money(sale.Total) + " kart ile tahsil edildi mi?")) return;
                    title = "Kart";
                    break;
                case PaymentType.Split:
                    decimal cash;
                    if (AskValue("Parçalı Ödeme", "Toplam " + Helpers.Money(sale.Total) + "\nNakit alınan kısım (kalanı kart):", 0m, out cash, "TAMAM") < 0) return;
                    // The cash part must be strictly between zero and the total, e.g. 100.00 of
                    // 250.00 leaves 150.00 on card.
                    if (cash <= 0 || cash >= sale.Total)
                    {
                        ThemedBox.Show(this, "Nakit kısım sıfırdan büyük ve toplamdan küçük olmalı.", "Parçalı Ödeme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    sale.CashReceived = cash;
                    // Invariant culture keeps a dot as the decimal separator, and the doubled
                    // braces are literal braces, giving {"nakit":100.00,"kart":150.00}.
                    sale.PaymentBreakdown = string.Format(CultureInfo.InvariantCulture, "{{\"nakit\":{0:0.00},\"kart\":{1:0.00}}}", cash, sale.Total - cash);
                    title = "Parçalı (Nakit " + Helpers.Money(cash) + " + Kart " + Helpers.Money(sale.Total - cash) + ")";
                    break;
                default:
                    // Only Account reaches here, and the customer was set above. A risk limit of
                    // zero means no limit. Otherwise balance plus this sale must not exceed it:
                    // 900.00 + 150.00 against a 1000.00 limit is refused.
                    decimal balance = _customers.GetBalance(_customer.Id);
                    if (_customer.RiskLimiti > 0 && balance + sale.Total > _customer.RiskLimiti)
                    {
                        ThemedBox.Show(this, _customer.Ad + " için risk limiti aşılıyor.\n\nBakiye: " + Helpers.Money(balance) +
                            "\nBu satış: " + Helpers.Money(sale.Total) + "\nRisk limiti: " + Helpers.Money(_customer.RiskLimiti),
                            "Veresiye", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    title = "Veresiye — " + _customer.Ad;
                    break;
            }
            // If saving fails the cart stays as it is, so payment can be tried again.
            if (FinishSale(sale) <= 0) return;
            ClearCart();
            RefreshDay();
            _display?.ShowThankYou(sale.Total);
            SaleDoneForm.ShowDone(this, title, sale.SaleNo, sale.Total, change);
        }

        /// <summary>Satışı kaydeder; veresiyede cari borç yazar, açıksa fişi yazdırır. Kayıt olmazsa 0.</summary>
        internal long FinishSale(Sale sale)
        {
            long id;
            try { id = _sales.Save(sale); }
            catch (Exception ex)
            {
                ThemedBox.Show(this, "Satış kaydedilemedi:\n" + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 0;
            }
            // The debt is written after the sale is saved so it can carry the sale id. If it
            // fails, the sale stays saved and its id is still returned.
            if (sale.PaymentType == PaymentType.Account && sale.CustomerId.HasValue)
            {
                try { _customers.AddTransaction(sale.CustomerId.Value, CustomerTxnType.Borc, sale.Total, id, "Veresiye satış #" + sale.SaleNo); }
                catch (Exception ex)
                {
                    ThemedBox.Show(this, "DİKKAT: Satış kaydedildi ancak cari borç yazılamadı.\nLütfen cari ekranından elle girin.\n\n" + ex.Message,
                        "Veresiye", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            // A print failure is only reported; the sale stays saved.
            if (ReceiptPrinter.AutoPrintEnabled)
            {
                string err = ReceiptPrinter.TryPrint(sale, Session.CurrentUser?.Ad);
                if (err != null) ThemedBox.Show(this, "Fiş yazdırılamadı (satış kaydedildi):\n" + err, "Fiş", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return id;
        }

        /// <summary>Sayı sorar; basılan düğmenin sırasını (0..) ya da vazgeçildiyse -1 döndürür.</summary>
        private int AskValue(string title, string prompt, decimal initial, out decimal value, params string[] buttons)
        {
            value = 0m;
            using (var f = new Form { Text = title, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(500, 250), BackColor = Theme.LightBg, ForeColor = Theme.LightText, Font = new Font("Segoe UI", 12F) })
            {
                Theme.MakeBorderlessDialog(f);
                // Turkish casing turns i into İ in the title.
                Theme.AddTitleStrip(f, title.ToUpper(new CultureInfo("tr-TR")));
                var lbl = new Label { Text = prompt, Location = new Point(20, 64), Size = new Size(460, 50), TextAlign = ContentAlignment.MiddleLeft };
                // The initial value is shown only when positive; otherwise the box starts empty.
                var txt = new TextBox { Location = new Point(20, 118), Width = 460, Font = new Font("Segoe UI", 20F), TextAlign = HorizontalAlignment.Right, Text = initial > 0 ? Helpers.Qty(initial) : "" };
                TouchKeyboard.Attach(txt, TouchKeyMode.Numeric);
                // Buttons flow right to left: the first button is rightmost, each later one goes
                // to its left, and Vazgeç, added last, ends up leftmost.
                var bar = new FlowLayoutPanel { Location = new Point(20, 182), Size = new Size(460, 56), FlowDirection = FlowDirection.RightToLeft };
                int chosen = -1;
                for (int i = 0; i < buttons.Length; i++)
                {
                    // The for variable is shared by all iterations, so each click handler needs
                    // its own copy of the index.
                    int idx = i;
                    var b = new Button { Text = buttons[i], Width = 150, Height = 48, Font = Theme.FontButtonSmall, Margin = new Padding(6, 0, 0, 0) };
                    Theme.StyleFlatButton(b, i == 0 ? Theme.PayCash : Theme.Accent, Color.White, Theme.DarkLine, 0);
                    b.Click += (s, e) => { chosen = idx; f.DialogResult = DialogResult.OK; };
                    bar.Controls.Add(b);
                    // Enter picks the first button, which returns 0.
                    if (i == 0) f.AcceptButton = b;
                }
                var cancel = new Button { Text = "Vazgeç", Width = 110, Height = 48, Font = Theme.FontButtonSmall, DialogResult = DialogResult.Cancel };
                Theme.StyleFlatButton(cancel, Theme.DarkPanel, Theme.TextPrimary, Theme.DarkLine, 1);
                bar.Controls.Add(cancel);
                f.CancelButton = cancel;
                f.Controls.AddRange(new Control[] { lbl, txt, bar });
                f.Shown += (s, e) => { txt.Focus(); txt.SelectAll(); };
                // Closing without a choice button returns -1 and leaves value at 0.
                if (f.ShowDialog(this) != DialogResult.OK) return -1;
                // The text is parsed whichever button was pressed; callers check the range.
                value = Helpers.ParseDecimal(txt.Text);
                return chosen;
            }
        }
    }
}
