using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.Models;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// İade kalemi seçimi: satışın kalemleri, her kalemde iade edilebilir miktar (satılan − önceden iade edilen)
    /// ve düzenlenebilir "İade Miktarı". OK yalnız en az bir kalem seçiliyse döner.
    /// Sonuç: <see cref="SelectedLines"/> + <see cref="RefundTotal"/> (SaleRepository.SaveReturn ile aynı hesap).
    /// </summary>
    public class IadeForm : Form
    {
        private sealed class Line
        {
            public SaleItem Item;
            public decimal Done;         // önceden iade edilmiş
            public decimal Returnable;   // satılan − iade edilmiş
            public decimal PaidUnit;     // birim başına gerçekten ödenen (indirim dağıtılmış)
            public decimal Qty;          // iade edilecek
        }

        private readonly Sale _sale;
        private readonly List<Line> _lines = new List<Line>();
        private DataGridView _grid = null!;
        private Label _lblTotal = null!;
        private Button _btnOk = null!;
        private readonly HashSet<Control> _kbAttached = new HashSet<Control>();
        private const int ColQty = 5;

        public IadeForm(Sale sale, Dictionary<long, decimal> returnedByItemId)
        {
            _sale = sale ?? throw new ArgumentNullException(nameof(sale));
            foreach (var it in sale.Items)
            {
                decimal done = 0m;
                if (returnedByItemId != null) returnedByItemId.TryGetValue(it.Id, out done);
                decimal left = Math.Max(0m, it.Quantity - done);
                if (it.UnitType != UnitType.Weight) left = Math.Floor(left);
                _lines.Add(new Line { Item = it, Done = done, Returnable = left, PaidUnit = PaidUnitPrice(it) });
            }

            Text = "İade";
            var wa = Screen.PrimaryScreen!.WorkingArea;
            Width = Math.Min(900, wa.Width - 8);
            Height = Math.Min(620, wa.Height - 8);
            Theme.MakeBorderlessDialog(this);
            MaximizeBox = false; MinimizeBox = false; ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.LightBg; ForeColor = Theme.LightText;
            Font = new Font("Segoe UI", 11F);
            KeyPreview = true;
            Theme.AddTitleStrip(this, "İADE — Fiş #" + sale.SaleNo);
            BuildUi();
            RefreshAll();
        }

        /// <summary>Birim başına ödenen: indirimsizse birim fiyat, değilse satır tutarı / miktar (4 hane).</summary>
        internal static decimal PaidUnitPrice(SaleItem it)
        {
            if (it.Quantity <= 0) return 0m;
            if (it.LineDiscount == 0m) return it.UnitPrice;
            return Math.Max(0m, Math.Round(it.LineTotal / it.Quantity, 4, MidpointRounding.AwayFromZero));
        }

        public IList<ReturnLine> SelectedLines
        {
            get
            {
                var list = new List<ReturnLine>();
                foreach (var l in _lines)
                {
                    if (l.Qty <= 0) continue;
                    list.Add(new ReturnLine
                    {
                        ProductId = l.Item.ProductId, Name = l.Item.Name, UnitType = l.Item.UnitType,
                        ReturnQty = l.Qty, UnitPrice = l.PaidUnit, UnitCost = l.Item.UnitCost, TaxRate = l.Item.TaxRate
                    });
                }
                return list;
            }
        }

        /// <summary>SaveReturn'deki gibi: Σ round(iade miktarı × birim ödenen, 2).</summary>
        public decimal RefundTotal
        {
            get
            {
                decimal t = 0m;
                foreach (var l in _lines) if (l.Qty > 0) t += Math.Round(l.Qty * l.PaidUnit, 2);
                return t;
            }
        }

        /// <summary>Kalemin iade miktarını ayarlar (0..iade edilebilir; adet tam sayı). Uygulanan değeri döndürür.</summary>
        internal decimal SetReturnQty(int index, decimal qty)
        {
            if (index < 0 || index >= _lines.Count) return 0m;
            var l = _lines[index];
            qty = l.Item.UnitType == UnitType.Weight ? Math.Round(qty, 3) : Math.Floor(qty);
            l.Qty = Math.Max(0m, Math.Min(qty, l.Returnable));
            if (_grid != null && index < _grid.Rows.Count) RefreshRow(index);
            RefreshTotal();
            return l.Qty;
        }

        private void BuildUi()
        {
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, RowHeadersVisible = false, MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect, AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EditMode = DataGridViewEditMode.EditOnEnter
            };
            Theme.StyleGrid(_grid);
            _grid.RowTemplate.Height = 46;
            string[] heads = { "Ürün", "Satılan", "İade Edilen", "İade Edilebilir", "Birim (ödenen)", "İade Miktarı", "Tutar" };
            int[] weights = { 30, 11, 11, 13, 13, 13, 12 };
            for (int i = 0; i < heads.Length; i++)
            {
                var c = new DataGridViewTextBoxColumn { HeaderText = heads[i], FillWeight = weights[i], ReadOnly = i != ColQty, SortMode = DataGridViewColumnSortMode.NotSortable };
                if (i > 0) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                _grid.Columns.Add(c);
            }
            _grid.Columns[ColQty].DefaultCellStyle.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            foreach (var l in _lines) _grid.Rows.Add(l.Item.Name, "", "", "", "", "", "");

            _grid.EditingControlShowing += (s, e) =>
            {
                if (e.Control is TextBox tb && _kbAttached.Add(tb)) TouchKeyboard.Attach(tb, TouchKeyMode.Numeric);
            };
            // Yazılan değer düzenleme bitince okunur, sınırlanır ve hücreye geri yazılır (Mono'da CellParsing gelmez).
            _grid.CellEndEdit += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                if (e.ColumnIndex == ColQty) SetReturnQty(e.RowIndex, Helpers.ParseDecimal(Convert.ToString(_grid.Rows[e.RowIndex].Cells[ColQty].Value)));
                else RefreshRow(e.RowIndex);
            };
            _grid.CellClick += (s, e) =>
            {
                if (e.RowIndex >= 0 && e.ColumnIndex != ColQty && _lines[e.RowIndex].Returnable > 0)
                    _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[ColQty];
            };

            // Kalem düğmeleri: seçili kalem −/+ ; tüm kalemler Tümü / Sıfırla
            var tools = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(10, 8, 10, 4), BackColor = Theme.LightBg };
            tools.Controls.Add(ToolBtn("−", 64, Theme.NeutralBtn, () => Step(-1)));
            tools.Controls.Add(ToolBtn("+", 64, Theme.NeutralBtn, () => Step(+1)));
            tools.Controls.Add(ToolBtn("Kalemin Tümü", 160, Theme.FamOp, () => { int i = CurrentIndex(); if (i >= 0) SetReturnQty(i, _lines[i].Returnable); }));
            tools.Controls.Add(ToolBtn("Tümü", 120, Theme.EditBlue, () => { for (int i = 0; i < _lines.Count; i++) SetReturnQty(i, _lines[i].Returnable); }));
            tools.Controls.Add(ToolBtn("Sıfırla", 120, Theme.CloseGray, () => { for (int i = 0; i < _lines.Count; i++) SetReturnQty(i, 0m); }));

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 68, Padding = new Padding(14, 10, 14, 10), BackColor = Theme.LightBg };
            _lblTotal = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 15F, FontStyle.Bold), ForeColor = Theme.FamDangerDark };
            _btnOk = new Button { Text = "İADE ET", Dock = DockStyle.Right, Width = 170, Font = Theme.FontButton };
            Theme.StyleFlatButton(_btnOk, Theme.FamDanger, Color.White, Theme.FamDanger, 0);
            Theme.MakeRounded(_btnOk, 10);
            Icons.ApplyLeft(_btnOk, IconKind.Iade, 16);
            _btnOk.Click += (s, e) => Accept();
            var btnCancel = new Button { Text = "Vazgeç (Esc)", Dock = DockStyle.Right, Width = 150, Font = Theme.FontButtonSmall };
            Theme.StyleFlatButton(btnCancel, Theme.DarkPanel, Theme.TextPrimary, Theme.DarkLine, 1);
            Theme.MakeRounded(btnCancel, 10);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            footer.Controls.Add(_lblTotal);
            footer.Controls.Add(btnCancel);
            footer.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 10 });
            footer.Controls.Add(_btnOk);

            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 64, 10, 0) };
            body.Controls.Add(_grid);
            body.Controls.Add(tools);
            Controls.Add(body);
            Controls.Add(footer);
            body.BringToFront();
        }

        private Button ToolBtn(string text, int width, Color back, Action click)
        {
            var b = new Button { Text = text, Width = width, Height = 46, Font = text.Length == 1 ? new Font("Segoe UI", 18F, FontStyle.Bold) : Theme.FontButton, Margin = new Padding(0, 0, 8, 0) };
            Theme.StyleFlatButton(b, back, Color.White, back, 0);
            Theme.MakeRounded(b, 8);
            b.Click += (s, e) => { _grid.EndEdit(); click(); };
            return b;
        }

        private int CurrentIndex() => _grid.CurrentCell?.RowIndex ?? (_lines.Count == 1 ? 0 : -1);

        private void Step(int dir)
        {
            int i = CurrentIndex();
            if (i < 0) return;
            decimal step = _lines[i].Item.UnitType == UnitType.Weight ? 0.1m : 1m;
            SetReturnQty(i, _lines[i].Qty + dir * step);
        }

        private void RefreshAll()
        {
            for (int i = 0; i < _lines.Count; i++) RefreshRow(i);
            RefreshTotal();
        }

        private void RefreshRow(int i)
        {
            var l = _lines[i];
            var r = _grid.Rows[i];
            string u = " " + l.Item.UnitLabel;
            r.Cells[1].Value = Helpers.Qty(l.Item.Quantity) + u;
            r.Cells[2].Value = Helpers.Qty(l.Done) + u;
            r.Cells[3].Value = Helpers.Qty(l.Returnable) + u;
            r.Cells[4].Value = Helpers.Money(l.PaidUnit);
            if (!(_grid.IsCurrentCellInEditMode && _grid.CurrentCell.RowIndex == i)) r.Cells[ColQty].Value = Helpers.Qty(l.Qty);
            r.Cells[6].Value = l.Qty > 0 ? Helpers.Money(Math.Round(l.Qty * l.PaidUnit, 2)) : "";
            r.Cells[ColQty].ReadOnly = l.Returnable <= 0;
            if (l.Returnable > 0) r.Cells[ColQty].Style.BackColor = Theme.Lighten(Theme.WarnAmber, 0.8f);
            if (l.Returnable <= 0) r.DefaultCellStyle.ForeColor = Theme.TextSecondary;
        }

        private void RefreshTotal()
        {
            if (_lblTotal == null) return;
            decimal t = RefundTotal;
            _lblTotal.Text = "İade Tutarı: " + Helpers.Money(t);
            _btnOk.Enabled = t > 0;
        }

        private void Accept()
        {
            _grid.EndEdit();
            if (SelectedLines.Count == 0 || RefundTotal <= 0)
            {
                ThemedBox.Show(this, "İade edilecek miktar girilmedi.", "İade", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
