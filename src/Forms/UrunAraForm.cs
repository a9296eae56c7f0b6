/*
 * Shows a product picker that loads every product from the repository once, in the constructor,
 * and then filters that in-memory list whenever the search text changes, ARA is clicked or Enter
 * is pressed. Each filter pass rebuilds the grid and the matching `_shown` list together, in the
 * same order, so a row index points to the same product in both. A pick from a double-click, Enter
 * in the grid, the SEÇ button, or Enter in the search box with exactly one match goes through
 * `PickAt`. `PickAt` stores the row's product in `Selected` and closes with OK. Escape or Kapat
 * closes with Cancel and leaves `Selected` null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using EsnafKasa.Data;
using EsnafKasa.Models;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// Ürün arama ekranı — büyük arama kutusu, canlı filtre.
    /// Çift tık veya Enter → seçilen ürün, <see cref="Selected"/> üzerinden döner.
    /// </summary>
    public class UrunAraForm : Form
    {
        private readonly IProductRepository _repo;
        /// <summary>
        /// Filled once in the constructor. `ApplyFilter` reads only this list and never calls the
        /// repository again, so the results are those of the moment the form opened.
        /// </summary>
        private readonly List<Product> _all;
        /// <summary>
        /// Assigned in `BuildUi`, so these controls are non-null only after `BuildUi` has run.
        /// </summary>
        private TextBox _txtSearch = null!;
        private DataGridView _grid = null!;
        private Label _lblCount = null!;
        /// <summary>
        /// Caps the rows added to the grid, not the matches counted, so the footer can still report
        /// the true total.
        /// </summary>
        private const int MaxShown = 300;

        /// <summary>
        /// Null until a row is picked, so callers should read it only after an OK result.
        /// </summary>
        public Product? Selected { get; private set; }

        public UrunAraForm(IProductRepository repo)
        {
            // A null repository argument falls back to a new `ProductRepository`.
            _repo = repo ?? new ProductRepository();
            // A failed load shows the error and continues with an empty list, so the form still
            // opens and the footer reads "Sonuç yok".
            try { _all = _repo.All(true); } catch (Exception ex) { _all = new List<Product>(); ThemedBox.Show("Ürünler alınamadı:\n" + ex.Message, "Ürün Ara"); }

            Text = "Ürün Ara";
            // Size is clamped to the primary screen's working area minus 8 pixels. For example,
            // with a 600-pixel-high area the form gets height 592 instead of 640.
            var wa = System.Windows.Forms.Screen.PrimaryScreen!.WorkingArea;
            Width = Math.Min(860, wa.Width - 8);
            Height = Math.Min(640, wa.Height - 8);
            Theme.MakeBorderlessDialog(this);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.LightBg;
            ForeColor = Theme.LightText;
            Font = new Font("Segoe UI", 11F);
            KeyPreview = true;

            // `ApplyFilter` must run after `BuildUi`, because it writes to `_grid` and
            // `_lblCount`. With the empty starting query it lists every product up to the cap.
            BuildUi();
            ApplyFilter();
        }

        private void BuildUi()
        {
            var title = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Theme.DarkBg };
            title.Controls.Add(new Label
            {
                Dock = DockStyle.Fill, Text = "ÜRÜN ARA", ForeColor = Theme.TextPrimary,
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 0, 0),
                BackColor = Theme.DarkBg
            });
            // The stripe is added after the Fill label, so it is docked first along the left edge
            // and the label fills the remaining width.
            title.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 5, BackColor = Theme.Accent });

            var searchPanel = new Panel { Dock = DockStyle.Top, Height = 62, Padding = new Padding(14, 10, 14, 8), BackColor = Theme.LightBg };
            _txtSearch = new TextBox
            {
                Dock = DockStyle.Fill, Font = new Font("Segoe UI", 15F),
                BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, ForeColor = Theme.LightText
            };
            var btnSearch = new Button { Text = "ARA", Dock = DockStyle.Right, Width = 110, Font = Theme.FontButton };
            Theme.StyleFlatButton(btnSearch, Theme.Accent, Color.White, Theme.Accent, 0);
            Theme.MakeRounded(btnSearch, 8);
            btnSearch.Click += (_, _) => ApplyFilter();
            var gap = new Panel { Dock = DockStyle.Right, Width = 10, BackColor = Theme.LightBg };
            // The Fill text box goes in first, so the button and then the gap are docked on the
            // right before the box takes the leftover space.
            searchPanel.Controls.Add(_txtSearch);
            searchPanel.Controls.Add(gap);
            searchPanel.Controls.Add(btnSearch);
            // Every keystroke rescans all of `_all`.
            _txtSearch.TextChanged += (_, _) => ApplyFilter();
            _txtSearch.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Keeps the Enter key from also reaching the text box itself.
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    // Only an exact single match is picked directly. Otherwise Enter just
                    // reapplies the filter, which gives the same rows `TextChanged` already
                    // produced.
                    if (_shown.Count == 1) { PickAt(0); return; }
                    ApplyFilter();
                }
                else if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0)
                {
                    e.Handled = true;
                    // Moves the focus into the grid and selects the first row, so arrow keys and
                    // Enter then act on the rows.
                    _grid.Focus();
                    _grid.Rows[0].Selected = true;
                    _grid.CurrentCell = _grid.Rows[0].Cells[0];
                }
            };

            // With no new-row placeholder, `Rows.Count` equals the number of listed products and
            // every row carries a `Product` tag.
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                RowHeadersVisible = false, MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoGenerateColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ScrollBars = ScrollBars.Vertical
            };
            Theme.StyleGrid(_grid);
            _grid.RowTemplate.Height = 44;
            var cName = new DataGridViewTextBoxColumn { HeaderText = "Ürün", FillWeight = 34 };
            var cCategory = new DataGridViewTextBoxColumn { HeaderText = "Kategori", FillWeight = 18 };
            var cBarcode = new DataGridViewTextBoxColumn { HeaderText = "Barkod", FillWeight = 20 };
            var cPrice = new DataGridViewTextBoxColumn { HeaderText = "Fiyat", FillWeight = 15, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } };
            var cStock = new DataGridViewTextBoxColumn { HeaderText = "Stok", FillWeight = 13, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } };
            _grid.Columns.AddRange(new DataGridViewColumn[] { cName, cCategory, cBarcode, cPrice, cStock });
            // `RowIndex` is -1 for a header double-click, which is ignored.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) PickAt(e.RowIndex); };
            _grid.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    // Picks the row holding the current cell, not necessarily a highlighted one.
                    if (_grid.CurrentRow != null) PickAt(_grid.CurrentRow.Index);
                }
            };

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 66, Padding = new Padding(14, 10, 14, 12), BackColor = Theme.LightBg };
            _lblCount = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.TextSecondary, Font = new Font("Segoe UI", 10.5F)
            };
            var btnSelect = new Button { Text = "SEÇ (Enter)", Dock = DockStyle.Right, Width = 170, Font = Theme.FontButton };
            Theme.StyleFlatButton(btnSelect, Theme.PayCash, Color.White, Theme.PayCash, 0);
            Theme.MakeRounded(btnSelect, 8);
            btnSelect.Click += (_, _) => { if (_grid.CurrentRow != null) PickAt(_grid.CurrentRow.Index); };
            var gap2 = new Panel { Dock = DockStyle.Right, Width = 10, BackColor = Theme.LightBg };
            var btnClose = new Button { Text = "Kapat (Esc)", Dock = DockStyle.Right, Width = 140, Font = Theme.FontButtonSmall };
            Theme.StyleFlatButton(btnClose, Theme.DarkPanel, Theme.TextPrimary, Theme.DarkLine, 1);
            Theme.MakeRounded(btnClose, 8);
            // Mirrors the Escape handling in `ProcessCmdKey`.
            btnClose.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            footer.Controls.Add(_lblCount);
            footer.Controls.Add(btnClose);
            footer.Controls.Add(gap2);
            footer.Controls.Add(btnSelect);

            // Docking is laid out starting from the last-added control, so the title takes the top
            // first, the search panel goes beneath it, the footer takes the bottom, and the grid
            // fills the rest. Changing the order of these calls changes the layout.
            Controls.Add(_grid);
            Controls.Add(footer);
            Controls.Add(searchPanel);
            Controls.Add(title);

            // Focus is set once the form is shown, because focusing a control before the form is
            // visible does not take effect.
            Shown += (_, _) => _txtSearch.Focus();
        }

        /// <summary>
        /// Mirrors the grid rows one-to-one. It is rebuilt only by `ApplyFilter` and is read by the
        /// Enter handler to detect a single match.
        /// </summary>
        private readonly List<Product> _shown = new();

        private void ApplyFilter()
        {
            // The query is trimmed and normalised with `NormalizeTr` before matching. An empty
            // query matches every product.
            string q = Helpers.NormalizeTr((_txtSearch?.Text ?? "").Trim());
            _shown.Clear();
            int total = 0;
            foreach (var p in _all)
            {
                // A product matches when the query is found by `ContainsTr` in any of the name,
                // barcode, stock number, PLU or category fields.
                if (q.Length == 0
                    || Helpers.ContainsTr(p.Name, q)
                    || Helpers.ContainsTr(p.Barcode, q)
                    || Helpers.ContainsTr(p.StokNo, q)
                    || Helpers.ContainsTr(p.Plu, q)
                    || Helpers.ContainsTr(p.Category, q))
                {
                    total++;
                    // For example, 450 matches give `total` 450 while only the first 300, in
                    // `_all` order, reach `_shown`.
                    if (_shown.Count < MaxShown) _shown.Add(p);
                }
            }
            // Layout is suspended while the rows are cleared and re-added.
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            foreach (var p in _shown)
                _grid.Rows[_grid.Rows.Add(p.Name, p.Category, p.Barcode, Helpers.Money(p.Price), Helpers.Qty(p.Stock))].Tag = p;
            // Clears the selection so no row is highlighted after a refresh until the user moves
            // into the grid.
            _grid.ClearSelection();
            _grid.ResumeLayout();

            // Three cases: no matches, more matches than the cap (for example "450 eşleşme — ilk
            // 300 gösteriliyor…"), or the plain count.
            _lblCount.Text = total == 0
                ? "Sonuç yok"
                : (total > MaxShown
                    ? total + " eşleşme — ilk " + MaxShown + " gösteriliyor, aramayı daraltın"
                    : total + " ürün");
        }

        private void PickAt(int rowIndex)
        {
            // Out-of-range indices are ignored, which also covers an empty grid.
            if (rowIndex < 0 || rowIndex >= _grid.Rows.Count) return;
            Selected = (Product)_grid.Rows[rowIndex].Tag;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape is caught here before the focused control handles it, so it cancels from the
            // search box, the grid or a button. Returning true consumes the key.
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
