using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Models;
using EsnafKasa.Online;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// Ürün kartı. <c>new ProductForm(true)</c>: yalnız boş kart (yeni ürün), kaydedince OK.
    /// <c>new ProductForm(false)</c>: "Ürün Yönetimi" — solda aranabilir liste (pasifler dahil), sağda kart;
    /// Yeni / Kaydet / Sil. Stok burada değişmez (Stok Takibi); yeni üründe açılış stoğu girilebilir.
    /// </summary>
    public class ProductForm : Form
    {
        private static readonly CultureInfo Tr = new CultureInfo("tr-TR");
        internal const int ImageMaxSide = 240;

        private readonly bool _newOnly;
        private readonly ProductRepository _repo = new ProductRepository();
        private readonly CategoryRepository _cats = new CategoryRepository();
        private Product? _current;          // null = yeni ürün kartı
        private byte[]? _image;
        private List<Product> _all = new List<Product>();
        private readonly List<Product> _shown = new List<Product>();
        private bool _filling = true, _shownOnce;      // liste doldurulurken / form gösterilene dek seçim kartı değiştirmez

        private TextBox _txtSearch = null!, _txtBarcode = null!, _txtPlu = null!, _txtStokNo = null!, _txtName = null!,
            _txtDesc = null!, _txtCost = null!, _txtMin = null!, _txtStock = null!;
        /// <summary>
        /// Price levels are indexed 1..10, and index 0 is unused.
        /// </summary>
        private readonly TextBox[] _txtPrice = new TextBox[11];
        private ComboBox _cboCat = null!, _cboUnit = null!, _cboTax = null!;
        private CheckBox _chkActive = null!, _chkPinned = null!;
        private PictureBox _pic = null!;
        private Label _lblStock = null!, _lblStatus = null!;
        private DataGridView _grid = null!;
        private Button? _btnDelete;

        /// <summary>Son kaydedilen ürünün id'si (0 = kaydedilmedi).</summary>
        public long SavedId { get; private set; }

        public ProductForm(bool newProduct)
        {
            _newOnly = newProduct;
            Text = newProduct ? "Yeni Ürün" : "Ürün Yönetimi";
            var wa = Screen.PrimaryScreen!.WorkingArea;
            // Both sizes are clamped to the working area, less 8 px, so the dialog fits small
            // screens.
            Width = Math.Min(newProduct ? 860 : 1220, wa.Width - 8);
            Height = Math.Min(newProduct ? 680 : 720, wa.Height - 8);
            Theme.MakeBorderlessDialog(this);
            MaximizeBox = false; MinimizeBox = false; ShowIcon = false;
            StartPosition = newProduct ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
            BackColor = Theme.LightBg; ForeColor = Theme.LightText;
            Font = new Font("Segoe UI", 11F);
            KeyPreview = true;
            Theme.AddTitleStrip(this, newProduct ? "YENİ ÜRÜN" : "ÜRÜN YÖNETİMİ");
            BuildUi();
            if (!newProduct) ReloadList(null);
            LoadCard(null);
            // Clear the grid selection before _filling drops to false, so that the row selected
            // when the grid first appears never loads into the card.
            Shown += (s, e) => { _shownOnce = true; _grid?.ClearSelection(); _filling = false; };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (Session.CurrentUser?.EffectiveUrun == true) return;
            ThemedBox.Show(this, "Ürün yönetimi için yetkiniz yok. Yöneticiye başvurun.", "Yetki", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Close is posted, not called, so it runs after OnLoad has finished.
            BeginInvoke(new Action(Close));
        }

        // ---------------- Arayüz ----------------
        private void BuildUi()
        {
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 64, 12, 0) };
            body.Controls.Add(BuildCard());

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 68, Padding = new Padding(14, 10, 14, 10) };
            _lblStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.TextSecondary, AutoEllipsis = true };
            footer.Controls.Add(_lblStatus);
            // Sağa yaslı; ilk eklenen en içte: [durum] [YENİ] [SİL] [Kapat] [KAYDET]
            if (!_newOnly)
            {
                AddFooterBtn(footer, "YENİ", 120, Theme.Accent, () => LoadCard(null), false);
                _btnDelete = AddFooterBtn(footer, "SİL", 120, Theme.Danger, DeleteClicked, false);
                Icons.ApplyLeft(_btnDelete, IconKind.Cop, 16);
            }
            AddFooterBtn(footer, _newOnly ? "Vazgeç (Esc)" : "Kapat (Esc)", 150, Theme.DarkPanel, () => { DialogResult = DialogResult.Cancel; Close(); }, true);
            AddFooterBtn(footer, "KAYDET", 160, Theme.PayCash, SaveClicked, false);
            if (!_newOnly)
            {

                // The list width is kept between 260 and 380. At Width 1220, 500 is capped to 380.
                // At Width 900, 180 is raised to 260.
                var left = new Panel { Dock = DockStyle.Left, Width = Math.Max(260, Math.Min(380, Width - 720)), Padding = new Padding(0, 0, 12, 0) };
                _grid = new DataGridView
                {
                    Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                    AllowUserToResizeRows = false, RowHeadersVisible = false, MultiSelect = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };
                Theme.StyleGrid(_grid);
                _grid.RowTemplate.Height = 40;
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Ürün", FillWeight = 50 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Barkod", FillWeight = 28 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Fiyat", FillWeight = 22, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
                _grid.SelectionChanged += (s, e) =>
                {
                    // ClearSelection leaves CurrentRow set, so a current row that is not selected
                    // is ignored.
                    if (_filling || _grid.CurrentRow == null || !_grid.CurrentRow.Selected) return;
                    // Re-selecting the product already on the card does not reload it, which keeps
                    // unsaved edits. This happens when ApplyFilter re-highlights it.
                    if (_grid.CurrentRow.Tag is Product sel && sel.Id != (_current?.Id ?? 0)) LoadCard(sel);
                };
                _txtSearch = new TextBox { Dock = DockStyle.Top, Font = new Font("Segoe UI", 14F), BorderStyle = BorderStyle.FixedSingle };
                TouchKeyboard.Attach(_txtSearch, TouchKeyMode.Full);
                // Each keystroke re-filters with no explicit id, so the product on the card stays
                // highlighted if it still matches.
                _txtSearch.TextChanged += (s, e) => ApplyFilter(null);
                left.Controls.Add(_grid);
                left.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });
                left.Controls.Add(_txtSearch);
                left.Controls.Add(new Label { Dock = DockStyle.Top, Height = 24, Text = "Ara (ad, barkod, PLU, stok no, kategori):", ForeColor = Theme.TextSecondary, Font = new Font("Segoe UI", 9.5F) });
                body.Controls.Add(left);
            }
            Controls.Add(body);
            Controls.Add(footer);
            // The fill panel goes to the front so it is docked last and takes only the space the
            // footer leaves.
            body.BringToFront();
        }

        private Button AddFooterBtn(Panel footer, string text, int width, Color back, Action click, bool neutral)
        {
            var b = new Button { Text = text, Dock = DockStyle.Right, Width = width, Font = Theme.FontButton };
            if (neutral) Theme.StyleFlatButton(b, back, Theme.TextPrimary, Theme.DarkLine, 1);
            else Theme.StyleFlatButton(b, back, Color.White, back, 0);
            Theme.MakeRounded(b, 10);
            b.Click += (s, e) => click();
            footer.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 10 });
            footer.Controls.Add(b);
            return b;
        }

        private Control BuildCard()
        {
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, AutoScroll = true };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            // Rows 0-12 have fixed heights. Row 7 is the 30 px price header, and row 13 absorbs
            // the remaining height.
            for (int r = 0; r < 13; r++) t.RowStyles.Add(new RowStyle(SizeType.Absolute, r == 7 ? 30 : 42));
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // boşluk (son satır uzamasın)
            t.RowCount = 14;

            _txtBarcode = Tb(TouchKeyMode.Numeric); _txtPlu = Tb(TouchKeyMode.Numeric);
            _txtStokNo = Tb(TouchKeyMode.Full); _txtName = Tb(TouchKeyMode.Full); _txtDesc = Tb(TouchKeyMode.Full);
            _txtCost = Tb(TouchKeyMode.Numeric); _txtMin = Tb(TouchKeyMode.Numeric); _txtStock = Tb(TouchKeyMode.Numeric);
            _cboUnit = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboUnit.Items.AddRange(new object[] { "Adet", "Kg" });
            _cboCat = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown, MaxDropDownItems = 12 };
            RefillCategories();
            _cboTax = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
            _cboTax.Items.AddRange(new object[] { "0", "1", "10", "20" });
            _chkActive = new CheckBox { Text = "Aktif", Dock = DockStyle.Fill };
            _chkPinned = new CheckBox { Text = "Hızlı tuşlarda", Dock = DockStyle.Fill };
            _lblStock = Lbl("Stok");

            Row(t, 0, "Barkod", _txtBarcode, "PLU", _txtPlu);
            Row(t, 1, "Stok No", _txtStokNo, "Birim", _cboUnit);
            t.Controls.Add(Lbl("Ürün Adı *"), 0, 2); t.Controls.Add(_txtName, 1, 2); t.SetColumnSpan(_txtName, 3);
            t.Controls.Add(Lbl("Açıklama"), 0, 3); t.Controls.Add(_txtDesc, 1, 3); t.SetColumnSpan(_txtDesc, 3);
            Row(t, 4, "Kategori", _cboCat, "KDV %", _cboTax);
            Row(t, 5, "Maliyet", _txtCost, "Min. Stok", _txtMin);
            t.Controls.Add(_lblStock, 0, 6); t.Controls.Add(_txtStock, 1, 6);
            t.Controls.Add(_chkActive, 2, 6); t.Controls.Add(_chkPinned, 3, 6);
            var head = new Label { Text = "Fiyatlar (KDV dahil)", Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft, Font = new Font("Segoe UI", 10.5F, FontStyle.Bold), ForeColor = Theme.Accent };
            t.Controls.Add(head, 0, 7); t.SetColumnSpan(head, 5);
            for (int i = 1; i <= 10; i++)
            {
                _txtPrice[i] = Tb(TouchKeyMode.Numeric);
                // Levels 1-5 fill columns 0/1 and levels 6-10 fill columns 2/3, on rows 8-12. For
                // example, level 7 goes to row 9, column 2.
                int row = 8 + (i - 1) % 5, col = i <= 5 ? 0 : 2;
                t.Controls.Add(Lbl(i + ". " + PriceLevelSettings.GetName(i)), col, row);
                t.Controls.Add(_txtPrice[i], col + 1, row);
            }

            _pic = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(10, 3, 0, 3) };
            t.Controls.Add(_pic, 4, 0); t.SetRowSpan(_pic, 4);
            t.Controls.Add(SmallBtn("Görsel Seç...", Theme.EditBlue, PickImage), 4, 4);
            t.Controls.Add(SmallBtn("Görseli Kaldır", Theme.CloseGray, () => SetImage(null)), 4, 5);
            return t;
        }

        private static TextBox Tb(TouchKeyMode mode)
        {
            var tb = new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12F), Margin = new Padding(3, 6, 6, 3) };
            TouchKeyboard.Attach(tb, mode);
            return tb;
        }

        private static Label Lbl(string text) =>
            new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Font = new Font("Segoe UI", 10.5F, FontStyle.Bold) };

        private static void Row(TableLayoutPanel t, int r, string l1, Control c1, string l2, Control c2)
        {
            t.Controls.Add(Lbl(l1), 0, r); t.Controls.Add(c1, 1, r);
            t.Controls.Add(Lbl(l2), 2, r); t.Controls.Add(c2, 3, r);
        }

        private static Button SmallBtn(string text, Color back, Action click)
        {
            var b = new Button { Text = text, Dock = DockStyle.Fill, Font = Theme.FontButtonSmall, Margin = new Padding(10, 3, 0, 3) };
            Theme.StyleFlatButton(b, back, Color.White, back, 0);
            Theme.MakeRounded(b, 8);
            b.Click += (s, e) => click();
            return b;
        }

        private void RefillCategories()
        {
            // The typed category is kept across the refill. If loading fails, the list stays empty
            // but the text survives.
            string keep = _cboCat.Text;
            _cboCat.Items.Clear();
            try { foreach (var c in _cats.All()) _cboCat.Items.Add(c.Name); } catch { /* liste boş kalır */ }
            _cboCat.Text = keep;
        }

        // ---------------- Liste ----------------
        private void ReloadList(long? selectId)
        {
            // On failure the list is shown empty after a message, instead of aborting the form.
            try { _all = _repo.All(onlyActive: false); } catch (Exception ex) { _all = new List<Product>(); ThemedBox.Show("Ürünler alınamadı:\n" + ex.Message, "Ürün"); }
            ApplyFilter(selectId);
        }

        private void ApplyFilter(long? selectId)
        {
            // In new-only mode the grid and search box are never created.
            if (_newOnly) return;
            string q = Helpers.NormalizeTr(_txtSearch.Text.Trim());
            _filling = true;
            _shown.Clear();
            _grid.Rows.Clear();
            foreach (var p in _all)
            {
                if (q.Length > 0 && !Helpers.ContainsTr(p.Name, q) && !Helpers.ContainsTr(p.Barcode, q) && !Helpers.ContainsTr(p.Plu, q)
                    && !Helpers.ContainsTr(p.StokNo, q) && !Helpers.ContainsTr(p.Category, q)) continue;
                _shown.Add(p);
                // The barcode column falls back to the PLU, then to empty.
                int r = _grid.Rows.Add(p.Name + (p.IsActive ? "" : " (pasif)"), p.Barcode ?? p.Plu ?? "", Helpers.Money(p.Price));
                _grid.Rows[r].Tag = p;
                if (!p.IsActive) _grid.Rows[r].DefaultCellStyle.ForeColor = Color.Gray;
            }
            _grid.ClearSelection();
            // The explicit id wins, otherwise the product on the card is re-highlighted. If it is
            // filtered out, no row stays selected.
            int idx = _shown.FindIndex(p => p.Id == (selectId ?? _current?.Id ?? 0));
            if (idx >= 0) { _grid.CurrentCell = _grid.Rows[idx].Cells[0]; _grid.Rows[idx].Selected = true; }
            // Until the form has been shown, _filling stays true, so selection changes made while
            // building and loading never replace the card.
            _filling = !_shownOnce;
        }

        // ---------------- Kart ----------------
        /// <summary>Kartı doldurur: null/Id=0 → yeni ürün (p verilirse onun alanlarıyla), Id&gt;0 → o ürün düzenlenir.</summary>
        internal void LoadCard(Product? p)
        {
            // Only Id > 0 edits a stored product, refreshed from the repository and falling back
            // to p if it is not found. A p with Id 0 fills a new card with its values but is not
            // bound to it.
            _current = p != null && p.Id > 0 ? (_repo.Get(p.Id) ?? p) : null;
            var src = _current ?? p ?? new Product { TaxRate = 20, IsActive = true };
            _txtBarcode.Text = src.Barcode ?? ""; _txtPlu.Text = src.Plu ?? ""; _txtStokNo.Text = src.StokNo ?? "";
            _txtName.Text = src.Name ?? ""; _txtDesc.Text = src.Aciklama ?? "";
            _cboCat.Text = src.Category ?? "";
            _cboUnit.SelectedIndex = src.UnitType == UnitType.Weight ? 1 : 0;
            _cboTax.Text = Helpers.Qty(src.TaxRate);
            // A minimum stock of 0 is shown as an empty field.
            _txtCost.Text = Num(src.CostPrice); _txtMin.Text = src.MinStock == 0 ? "" : Helpers.Qty(src.MinStock);
            for (int i = 1; i <= 10; i++) _txtPrice[i].Text = Num(src.GetPrice(i));
            _chkActive.Checked = src.IsActive; _chkPinned.Checked = src.IsPinned;
            _txtStock.Text = Helpers.Qty(src.Stock);
            // Stock of an existing product is read-only here. Only a new product's opening stock
            // can be typed.
            _txtStock.ReadOnly = _current != null;
            _txtStock.BackColor = _current != null ? Theme.GridLine : Color.White;
            _lblStock.Text = _current != null ? "Stok (" + src.UnitLabel + ")" : "Açılış Stoğu";
            // If the record carries no image, an existing product's image is fetched separately.
            SetImage(src.Image ?? (_current != null ? _repo.GetImage(_current.Id) : null));
            // Delete is enabled only for a stored, still-active product.
            if (_btnDelete != null) _btnDelete.Enabled = _current != null && _current.IsActive;
            _lblStatus.Text = _current != null ? "Düzenleniyor: " + _current.Name + (_current.IsActive ? "" : " (pasif)") : "Yeni ürün";
        }

        /// <summary>
        /// A zero value is shown as an empty field. Otherwise the value uses two to four decimals
        /// with the Turkish comma: 12.5 gives "12,50" and 1.23456 gives "1,2346".
        /// </summary>
        private static string Num(decimal v) => v == 0 ? "" : v.ToString("0.00##", Tr);

        /// <summary>
        /// An empty own value never conflicts. Both sides are compared after Turkish normalisation,
        /// and the other product's value is also trimmed.
        /// </summary>
        private static bool Same(string a, string? b) =>
            a.Length > 0 && !string.IsNullOrWhiteSpace(b) && Helpers.NormalizeTr(a) == Helpers.NormalizeTr(b!.Trim());

        /// <summary>Kartı kaydeder. Başarılıysa null, değilse kullanıcıya gösterilecek hata metni.</summary>
        internal string? TrySave()
        {
            string name = _txtName.Text.Trim(), barcode = _txtBarcode.Text.Trim(), plu = _txtPlu.Text.Trim(), stokNo = _txtStokNo.Text.Trim();
            if (name.Length == 0) { _txtName.Focus(); return "Ürün adı zorunludur."; }
            var prices = new decimal[11];
            for (int i = 1; i <= 10; i++) prices[i] = Helpers.ParseDecimal(_txtPrice[i].Text);
            decimal tax = Helpers.ParseDecimal(_cboTax.Text), cost = Helpers.ParseDecimal(_txtCost.Text), min = Helpers.ParseDecimal(_txtMin.Text);
            // Index 0 of prices is never filled and stays 0, so it passes this check.
            if (Array.Exists(prices, v => v < 0) || cost < 0 || min < 0) return "Fiyat, maliyet ve minimum stok negatif olamaz.";
            if (tax < 0 || tax > 100) return "KDV oranı 0 ile 100 arasında olmalı.";
            try
            {
                long self = _current?.Id ?? 0;
                // Uniqueness is checked against all products, inactive ones included, so a passive
                // product still blocks its barcode, stock number or PLU. Only the first clash is
                // reported, checked in the order barcode, stock number, PLU.
                foreach (var o in _repo.All(onlyActive: false))
                {
                    if (o.Id == self) continue;
                    string? what = Same(barcode, o.Barcode) ? "barkod" : Same(stokNo, o.StokNo) ? "stok numarası" : Same(plu, o.Plu) ? "PLU" : null;
                    if (what != null) return "Bu " + what + " başka bir üründe kayıtlı: " + o.Name + (o.IsActive ? "" : " (pasif)") + ".";
                }

                string cat = _cboCat.Text.Trim();
                if (cat.Length > 0)
                {
                    string? known = null;
                    // A category that matches after normalisation is saved with its existing
                    // spelling. An unknown one is added, and the combo is refilled only if Add
                    // reports success.
                    foreach (var c in _cats.All()) if (Helpers.NormalizeTr(c.Name) == Helpers.NormalizeTr(cat)) { known = c.Name; break; }
                    if (known != null) cat = known;
                    else if (_cats.Add(cat)) RefillCategories();
                }

                bool isNew = _current == null;
                // Reload the stored record rather than reusing _current, so that stock and online
                // fields changed elsewhere since the card was opened are kept and not overwritten
                // with stale values.
                var p = isNew ? new Product() : (_repo.Get(_current!.Id) ?? _current!);   // taze kayıt: stok/online alanları korunur
                p.Barcode = barcode; p.Plu = plu; p.StokNo = stokNo; p.Name = name;
                p.Aciklama = _txtDesc.Text.Trim().Length == 0 ? null : _txtDesc.Text.Trim();
                p.Category = cat.Length == 0 ? null : cat;
                p.UnitType = _cboUnit.SelectedIndex == 1 ? UnitType.Weight : UnitType.Piece;
                for (int i = 1; i <= 10; i++) p.SetPrice(i, prices[i]);
                p.TaxRate = tax; p.CostPrice = cost; p.MinStock = min;
                p.IsActive = _chkActive.Checked;
                // An inactive product is never saved as pinned.
                p.IsPinned = _chkPinned.Checked && p.IsActive;
                p.Image = _image;
                if (isNew)
                {
                    decimal opening = Math.Max(0m, Helpers.ParseDecimal(_txtStock.Text));
                    // A new product is inserted with zero stock. The opening amount is then booked
                    // as an Adjustment movement after Insert, once p.Id is known. Negative input
                    // is clamped to 0, and 0 books no movement.
                    p.Stock = 0m;
                    _repo.Insert(p);
                    if (opening > 0) new StockRepository().AddDelta(p.Id, StockMovementType.Adjustment, opening, "Açılış stoğu");
                }
                else
                {
                    _repo.Update(p);
                    _repo.SetPinned(p.Id, p.IsPinned);
                    _repo.SetImage(p.Id, _image);
                }
                Audit.Log(isNew ? "urun-ekle" : "urun-duzenle", "Ürün #" + p.Id + " " + p.Name, null);
                SavedId = p.Id;
                // The list and card are reloaded so they show the stored record. The status is set
                // last because LoadCard overwrites it.
                if (!_newOnly) { _current = p; ReloadList(p.Id); LoadCard(p); _lblStatus.Text = "Kaydedildi: " + p.Name; }
                return null;
            }
            catch (Exception ex)
            {
                // Failures come back as text for the caller to show and are never thrown.
                return "Ürün kaydedilemedi:\n" + ex.Message;
            }
        }

        private void SaveClicked()
        {
            var err = TrySave();
            if (err != null) { ThemedBox.Show(this, err, "Ürün", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Only a successful save closes the new-product dialog, and it closes with OK.
            if (_newOnly) { DialogResult = DialogResult.OK; Close(); }
        }

        private void DeleteClicked()
        {
            if (_current == null) return;
            if (!ConfirmForm.Confirm(this, "Ürün Sil", "\"" + _current.Name + "\" silinsin mi?\n(Ürün pasife alınır; geçmiş satışlar korunur.)")) return;
            try { _repo.SoftDelete(_current.Id); }
            catch (Exception ex) { ThemedBox.Show(this, "Silinemedi:\n" + ex.Message, "Ürün", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            Audit.Log("urun-sil", "Ürün #" + _current.Id + " " + _current.Name, null);
            // Clear the card first so that _current is null and ReloadList re-selects no row.
            LoadCard(null);
            ReloadList(null);
        }

        // ---------------- Görsel ----------------
        private void PickImage()
        {
            using (var ofd = new OpenFileDialog { Title = "Ürün görseli seçin", Filter = "Görseller (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tüm dosyalar (*.*)|*.*" })
            {
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    using (var fs = File.OpenRead(ofd.FileName))
                    using (var img = Image.FromStream(fs))
                        SetImage(ShrinkImage(img));
                }
                catch (Exception ex)
                {
                    ThemedBox.Show(this, "Görsel okunamadı:\n" + ex.Message, "Görsel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>Uzun kenarı en çok <see cref="ImageMaxSide"/> px olacak şekilde küçültür; saydamsa PNG, değilse JPEG.</summary>
        internal static byte[] ShrinkImage(Image src)
        {
            // k is capped at 1, so small images are never enlarged. For example, 960x480 gives k =
            // 0.25 and a 240x120 result, while 100x50 stays 100x50.
            double k = Math.Min(1.0, (double)ImageMaxSide / Math.Max(src.Width, src.Height));
            // The floor of 1 px keeps very thin images valid. For example, 2400x5 scales the
            // height to 0.5, which rounds to 0, so it becomes 1.
            int w = Math.Max(1, (int)Math.Round(src.Width * k)), h = Math.Max(1, (int)Math.Round(src.Height * k));
            bool alpha = Image.IsAlphaPixelFormat(src.PixelFormat);
            using (var bmp = new Bitmap(w, h, alpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    // Without alpha the output is JPEG, so the background is painted white. PNG
                    // keeps the transparency.
                    g.Clear(alpha ? Color.Transparent : Color.White);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, w, h);
                }
                bmp.Save(ms, alpha ? ImageFormat.Png : ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        private void SetImage(byte[]? bytes)
        {
            // An empty array is treated the same as no image.
            _image = bytes != null && bytes.Length > 0 ? bytes : null;
            // Detach the old image before disposing it, so the PictureBox never paints a disposed
            // image.
            var old = _pic.Image;
            _pic.Image = null;
            old?.Dispose();
            if (_image == null) return;
            try
            {
                using (var ms = new MemoryStream(_image))
                using (var img = Image.FromStream(ms))
                    _pic.Image = new Bitmap(img);
            }
            catch { /* bozuk görsel: önizleme yok */ }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // ProcessCmdKey sees Escape even while a text box has focus. The form closes as Cancel
            // and unsaved edits are dropped.
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
