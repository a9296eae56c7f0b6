using System;
using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Models;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>Stok takibi: uyarı, mal girişi, fire, sayım, hareket geçmişi.</summary>
    public class StokForm : Form
    {
        /// <summary>
        /// Each form instance owns its own repositories. Every reload and action reads from them,
        /// not from what the grids show.
        /// </summary>
        private readonly ProductRepository _products = new ProductRepository();
        private readonly StockRepository _stock = new StockRepository();

        private DataGridView _gridProducts = null!;
        private DataGridView _gridMoves = null!;
        private Label _lblValue = null!;
        private Label _lblLow = null!;

        public StokForm()
        {
            Text = "Stok Takibi";
            var wa = Screen.PrimaryScreen!.WorkingArea;
            Width = Math.Min(1000, wa.Width - 8);
            Height = Math.Min(680, wa.Height - 8);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 11F);  // uniform font
            BackColor = Theme.LightBg; ForeColor = Theme.LightText;
            BuildUi();
            Reload();
        }

        private void BuildUi()
        {
            var top = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8), BackColor = Theme.LightBg };
            _lblValue = new Label { Dock = DockStyle.Left, Width = 280, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 12, FontStyle.Bold), ForeColor = Theme.LightText };
            _lblLow = new Label { Dock = DockStyle.Left, Width = 240, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Danger };
            var bEntry = Btn("Mal Girişi", Theme.PayCash);
            bEntry.Click += (_, _) => DoMovement(StockMovementType.Purchase);
            var bWaste = Btn("Fire / Zayi", Theme.Danger);
            bWaste.Click += (_, _) => DoMovement(StockMovementType.Waste);
            var bCount = Btn("Sayim", Theme.PayCard);
            bCount.Click += (_, _) => DoCount();
            // Later-added controls dock first. So bEntry sits at the right edge, then Waste, then
            // Count. On the left, _lblValue is outermost and _lblLow sits next to it.
            top.Controls.Add(bCount); top.Controls.Add(bWaste); top.Controls.Add(bEntry);
            top.Controls.Add(_lblLow); top.Controls.Add(_lblValue);

            // Ürün ekleme / CSV içe aktarma
            var prodBar = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8, 6, 8, 6), BackColor = Theme.LightBg };
            var bAdd = new Button { Text = "ÜRÜN EKLE", Dock = DockStyle.Left, Width = 190, Font = new Font("Segoe UI", 11, FontStyle.Bold) };
            Icons.ApplyLeft(bAdd, IconKind.Kutu, 16);
            Theme.StyleFlatButton(bAdd, Theme.Accent, Color.White, Theme.Accent, 0);
            Theme.MakeRounded(bAdd, 10);
            bAdd.Click += (_, _) => OpenAddProduct();
            var spAdd = new Panel { Dock = DockStyle.Left, Width = 10, BackColor = Theme.LightBg };
            var bCsv = new Button { Text = "CSV İÇE AKTAR", Dock = DockStyle.Left, Width = 190, Font = new Font("Segoe UI", 11, FontStyle.Bold) };
            Theme.StyleFlatButton(bCsv, Theme.NeutralBtn, Color.White, Theme.NeutralBtn, 0);
            Theme.MakeRounded(bCsv, 10);
            bCsv.Click += (_, _) => OpenCsvImport();
            var infoLbl = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "Yeni ürün tanımlama ve toplu yükleme buradan yapılır; düzenleme/silme Ürün Yönetimi'nde.", ForeColor = Theme.TextSecondary, Font = new Font("Segoe UI", 9.5f), Padding = new Padding(10, 0, 0, 0), AutoEllipsis = true };
            prodBar.Controls.Add(infoLbl);
            prodBar.Controls.Add(bCsv);
            prodBar.Controls.Add(spAdd);
            prodBar.Controls.Add(bAdd);

            // Docking: her üst şerit ayrı eklenmeli (aksi halde son eklenen yan duvar gibi yayılır).
            Controls.Add(prodBar);
            Controls.Add(top);

            var movePanel = new Panel { Dock = DockStyle.Bottom, Height = 220, BackColor = Theme.LightBg };
            movePanel.Controls.Add(new Label { Text = "Stok Hareketleri (son 500)", Dock = DockStyle.Top, Height = 26, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Theme.LightText });
            _gridMoves = MakeGrid();
            movePanel.Controls.Add(_gridMoves);
            // BringToFront makes the Fill grid dock last, so it takes only the space below the
            // caption label and is not covered by it.
            _gridMoves.BringToFront();
            Controls.Add(movePanel);

            _gridProducts = MakeGrid();
            Controls.Add(_gridProducts);
            // Docked last so the product grid fills whatever the top strips and the bottom
            // movement panel leave.
            _gridProducts.BringToFront();
        }

        private void OpenAddProduct()
        {
            if (Session.CurrentUser?.EffectiveUrun != true)
            {
                ThemedBox.Show(this, "Ürün ekleme için yetkiniz yok. Yöneticiye başvurun.", "Yetki", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using var frm = new ProductForm(true);
            frm.ShowDialog(this);
            Reload();
        }

        private void OpenCsvImport()
        {
            if (Session.CurrentUser?.EffectiveUrun != true)
            {
                ThemedBox.Show(this, "CSV içe aktarma için yetkiniz yok. Yöneticiye başvurun.", "Yetki", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using var frm = new BulkImportForm();
            frm.ShowDialog(this);
            Reload();
        }

        private Button Btn(string text, Color c)
        {
            var b = new Button { Text = text, Dock = DockStyle.Right, Width = 130, Height = 40, Font = new Font("Segoe UI", 11, FontStyle.Bold) };
            Theme.StyleFlatButton(b, c, Color.White, c, 0);
            Theme.MakeRounded(b, 10);
            return b;
        }

        private DataGridView MakeGrid()
        {
            var g = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            Theme.StyleGrid(g);
            return g;
        }

        private void Reload()
        {
            // Inactive products are included, so their stock still shows and counts toward the
            // low-stock total.
            var list = _products.All(onlyActive: false);
            // Clearing first makes the grid regenerate its columns from the new anonymous type.
            _gridProducts.DataSource = null;
            // The property names become column names. "Id" and "Durum" are looked up by name below
            // and in Selected, so renaming them breaks those lookups.
            _gridProducts.DataSource = list.ConvertAll(p => new
            {
                p.Id, Ürün = p.Name, Kategori = p.Category,
                Stok = Helpers.Qty(p.Stock) + " " + p.UnitLabel,
                Minimum = Helpers.Qty(p.MinStock), Maliyet = Helpers.Money(p.CostPrice),
                Durum = p.Stock <= p.MinStock ? "DUSUK" : ""
            });
            // Id stays bound but hidden because Selected reads it from the current row.
            if (_gridProducts.Columns["Id"] != null) _gridProducts.Columns["Id"].Visible = false;
            // Rows only exist after binding, so colouring has to follow the DataSource assignment.
            foreach (DataGridViewRow r in _gridProducts.Rows)
                if (r.Cells["Durum"].Value as string == "DUSUK") r.DefaultCellStyle.ForeColor = Theme.Danger;

            _lblValue.Text = "Envanter değeri: " + Helpers.Money(_stock.StockValue());
            // Uses the same rule as Durum, so the label total matches the rows coloured red.
            int low = list.FindAll(p => p.Stock <= p.MinStock).Count;
            _lblLow.Text = low > 0 ? $"⚠ {low} urunde dusuk stok" : "";

            // Only the last 30 days of movements are loaded.
            var moves = _stock.Movements(DateTime.Now.AddDays(-30), DateTime.Now);
            _gridMoves.DataSource = null;
            _gridMoves.DataSource = moves.ConvertAll(m => new { Tarih = m.Day, Ürün = m.Product, Tür = m.Type, Miktar = Helpers.Qty(m.Qty), Not = m.Note });
        }

        private Product? Selected()
        {
            if (_gridProducts.CurrentRow?.Cells["Id"].Value == null) return null;
            long id = Convert.ToInt64(_gridProducts.CurrentRow.Cells["Id"].Value);
            // Re-reads the product so p.Stock is the stored decimal, not the formatted grid text.
            // Returns null if no match.
            return _products.All().Find(p => p.Id == id);
        }

        private void DoMovement(StockMovementType type)
        {
            var p = Selected();
            if (p == null) { ThemedBox.Show("Once bir urun secin.", "Uyari"); return; }
            string label = type == StockMovementType.Purchase ? "eklenecek (giris)" : "dusulecek (fire)";
            decimal qty = AskQty(p.Name + " — " + label + " miktar (" + p.UnitLabel + "):");
            // Rejects both cancel (AskQty returns -1) and zero.
            if (qty <= 0) return;
            // Waste is stored as a negative delta, e.g. 5 kg of waste becomes -5.
            decimal delta = type == StockMovementType.Purchase ? qty : -qty;
            _stock.AddDelta(p.Id, type, delta, type == StockMovementType.Purchase ? "Mal girisi" : "Fire");
            Reload();
        }

        private void DoCount()
        {
            var p = Selected();
            if (p == null) { ThemedBox.Show("Once bir urun secin.", "Uyari"); return; }
            // The current stock is offered as the default. AskQty leaves the box empty when stock
            // is 0 or less.
            decimal real = AskQty(p.Name + " — sayim sonucu gercek stok (" + p.UnitLabel + "):", p.Stock);
            // Only cancel is rejected, so a count of 0 is allowed.
            if (real < 0) return;
            // A count sets the absolute stock rather than adding a delta.
            _stock.SetStock(p.Id, real);
            Reload();
        }

        private decimal AskQty(string prompt, decimal def = 0)
        {
            using var f = new Form { Text = "Miktar", Width = 380, Height = 170, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false };
            var lbl = new Label { Text = prompt, Dock = DockStyle.Top, Height = 50, Padding = new Padding(12, 12, 12, 0) };
            var txt = new TextBox { Dock = DockStyle.Top, Margin = new Padding(12), Text = def > 0 ? Helpers.Qty(def) : "", Font = new Font("Segoe UI", 14) };
            var ok = new Button { Text = "Tamam", Dock = DockStyle.Bottom, Height = 40, DialogResult = DialogResult.OK };
            // lbl is added after txt, so it docks first and sits above the text box.
            f.AcceptButton = ok; f.Controls.Add(txt); f.Controls.Add(lbl); f.Controls.Add(ok);
            txt.Select();
            // -1 marks a closed or cancelled dialog, which is why callers test with <= 0 or < 0.
            return f.ShowDialog() == DialogResult.OK ? Helpers.ParseDecimal(txt.Text) : -1;
        }
    }
}
