/*
 * Shows the customer (cari) accounts held by an `ICustomerRepository`, filtered in memory by a
 * search box, with the selected customer's statement beside them. Adds and edits customers through
 * `CariEditForm`, and records collections through a small dialog built on the spot. `Reload` fills
 * `_all`; `ApplyFilter` copies the matching customers into `_filtered` and binds one grid row per
 * entry, in order. Because of this, a grid row index is used directly as an index into
 * `_filtered`. After every successful change the form reloads everything and re-selects the same
 * customer by Id. `CariEditForm` builds a fresh `Customer` from its fields, inserts or updates it,
 * and exposes the result through `Saved`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Models;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>Müşteri/veresiye (cari) hesap listesi ve ekstresi.</summary>
    public class CariForm : Form
    {
        /// <summary>
        /// Header colour, also used for the new-customer button.
        /// </summary>
        private static readonly Color Brand = Theme.Accent;

        private TextBox _txtSearch;
        private DataGridView _gridCust, _gridStmt;
        private Label _lblTotal, _lblSelected;
        private Button _btnTahsilat, _btnEdit;

        /// <summary>
        /// Customer behind the current grid row, or null when no valid row is current; `Reload`
        /// reads its Id to restore the selection after rebinding.
        /// </summary>
        private Customer _selected;
        private readonly ICustomerRepository _repo = new CustomerRepository();
        /// <summary>
        /// `_all` holds every customer from the last successful `Reload`; `_filtered` is the subset
        /// on screen, in grid row order.
        /// </summary>
        private List<Customer> _all = new List<Customer>();
        private List<Customer> _filtered = new List<Customer>();

        public CariForm()
        {
            Text = "Cari Hesap — Veresiye / Açık Hesap";
            // Each size is clamped to the working area minus 8 pixels; on a 1024×768 working area
            // (assuming a taskbar of about 40 px, so about 1024×728) the form opens at 1016×720
            // instead of 1100×720.
            var work = Screen.PrimaryScreen.WorkingArea;
            Width = Math.Min(1100, work.Width - 8);
            Height = Math.Min(720, work.Height - 8);
            MinimumSize = new Size(Math.Min(900, work.Width - 8), Math.Min(560, work.Height - 8));
            AutoScroll = true;   // küçük/düşük DPI ekranda kesilmeyi önle
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 11f);
            BackColor = Theme.LightBg; ForeColor = Theme.LightText;
            // `BuildUi` must run first, because `Reload` writes `_lblTotal` and `ApplyFilter`
            // reads `_txtSearch` and `_gridCust`.
            BuildUi();
            Reload();
        }

        // ---------- İskelet ----------

        private void BuildUi()
        {
            _lblTotal = new Label
            {
                Dock = DockStyle.Top, Height = 56, BackColor = Brand, ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0),
                Font = new Font("Segoe UI", 15f, FontStyle.Bold), Text = "Toplam Alacak: -"
            };
            // The header is added before the split, and the split is later brought to front, so it
            // docks last and fills only the space below the header.
            Controls.Add(_lblTotal);

            // `FixedPanel.Panel1` keeps the customer list width unchanged when the window is
            // resized; only the statement side grows or shrinks.
            var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };

            // Sol panel: arama + liste + alt butonlar
            var findPanel = new Panel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8, 8, 8, 4) };
            _txtSearch = new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12f) };
            // Every keystroke re-runs the filter over `_all` without going back to the repository.
            _txtSearch.TextChanged += (s, e) => ApplyFilter();
            TouchKeyboard.Attach(_txtSearch, TouchKeyMode.Full);
            findPanel.Controls.Add(_txtSearch);
            findPanel.Controls.Add(new Label { Text = "Ara:", Dock = DockStyle.Left, Width = 44, TextAlign = ContentAlignment.MiddleLeft });

            _gridCust = MakeGrid();
            // `DataPropertyName` values must match the anonymous property names built in
            // `ApplyFilter` (`Ad`, `Telefon`, `BakiyeStr`), or the cells stay empty.
            _gridCust.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Ad", DataPropertyName = "Ad", FillWeight = 44 });
            _gridCust.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Telefon", DataPropertyName = "Telefon", FillWeight = 28 });
            _gridCust.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Bakiye", DataPropertyName = "BakiyeStr", FillWeight = 28 });
            // `SelectionChanged` also fires when the data source is replaced, so
            // `OnCustomerSelected` has to cope with no current row.
            _gridCust.SelectionChanged += (s, e) => OnCustomerSelected();
            _gridCust.CellFormatting += CustGridFormatting;

            var custBottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(8),
                FlowDirection = FlowDirection.LeftToRight
            };
            var btnNew = MakeButton("+ YENİ MÜŞTERİ", Brand, 170);
            btnNew.Click += (s, e) => NewCustomer();
            _btnEdit = MakeButton("DÜZENLE", Theme.EditBlue, 130);
            _btnEdit.Click += (s, e) => EditCustomer();
            custBottom.Controls.Add(btnNew);
            custBottom.Controls.Add(_btnEdit);

            var leftHost = new Panel { Dock = DockStyle.Fill };
            leftHost.Controls.Add(_gridCust);
            leftHost.Controls.Add(custBottom);
            leftHost.Controls.Add(findPanel);
            // Bringing the Fill grid to front makes it dock after the top search panel and the
            // bottom button bar, taking only the space between them.
            _gridCust.BringToFront();
            split.Panel1.Controls.Add(leftHost);

            // Sağ panel: seçili müşteri + ekstre + tahsilat
            _lblSelected = new Label
            {
                Dock = DockStyle.Top, Height = 48, Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0),
                Text = "Müşteri seçin"
            };

            // These columns bind to the property names of the anonymous rows produced in
            // `LoadStatement`.
            _gridStmt = MakeGrid();
            _gridStmt.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tarih", DataPropertyName = "TarihStr", FillWeight = 26 });
            _gridStmt.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "İşlem", DataPropertyName = "TipStr", FillWeight = 16 });
            _gridStmt.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Borç", DataPropertyName = "BorcStr", FillWeight = 18 });
            _gridStmt.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tahsilat", DataPropertyName = "TahsilatStr", FillWeight = 28 });
            _gridStmt.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Kalan", DataPropertyName = "KalanStr", FillWeight = 20 });
            _gridStmt.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Açıklama", DataPropertyName = "Aciklama", FillWeight = 40 });

            var stmtBottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(8),
                FlowDirection = FlowDirection.LeftToRight
            };
            _btnTahsilat = MakeButton("TAHSILAT AL", Theme.PayCash, 190);
            _btnTahsilat.Click += (s, e) => Tahsilat();
            stmtBottom.Controls.Add(_btnTahsilat);

            var rightHost = new Panel { Dock = DockStyle.Fill };
            rightHost.Controls.Add(_gridStmt);
            rightHost.Controls.Add(stmtBottom);
            rightHost.Controls.Add(_lblSelected);
            _gridStmt.BringToFront();
            split.Panel2.Controls.Add(rightHost);

            Controls.Add(split);
            split.BringToFront();
            // SplitterDistance Shown'da ayarlanır — panel henüz boyutlanmadan ayarlanırsa
            // MinSize aşımı nedeniyle ArgumentOutOfRangeException fırlatılabilir.
            Shown += (s, e) => { try { if (split.Width > 560) split.SplitterDistance = 520; } catch { } };

            // Edit and collection buttons stay disabled until a customer row becomes current.
            SetSelectionEnabled(false);
        }

        private static DataGridView MakeGrid()
        {
            // `AutoGenerateColumns` is false, so only the explicitly added columns appear even
            // though the bound rows are anonymous objects.
            var g = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false,
                AutoGenerateColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            Theme.StyleGrid(g);
            return g;
        }

        private static Button MakeButton(string text, Color color, int width) => new Button
        {
            Text = text, Width = width, Height = 42, Margin = new Padding(0, 0, 8, 0),
            BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold)
        };

        // ---------- Veri ----------

        private void Reload()
        {
            // The Id is captured before `_all` is replaced, because rebinding the grid may change
            // or clear `_selected`.
            var beforeId = _selected?.Id;

            try
            {
                // A failure in either call lands in the catch and empties the list, even when
                // `All` itself succeeded.
                _all = _repo.All();
                _lblTotal.Text = "Toplam Alacak: " + Helpers.Money(_repo.GetTotalReceivables());
            }
            catch (Exception ex)
            {
                ThemedBox.Show(this, "Cari veriler alınamadı:\n" + ex.Message, "Cari");
                _all = new List<Customer>();
            }

            // Rebinding can move the current row to the first customer or clear it; `SelectById`
            // then puts it back on the previous customer if that customer is still in the filtered
            // list.
            ApplyFilter();
            if (beforeId.HasValue) SelectById(beforeId.Value);
        }

        private void ApplyFilter()
        {
            // An empty or whitespace query matches everyone; otherwise the match is a
            // case-insensitive substring test on name or phone, e.g. "  AHM " becomes "ahm" and
            // matches "Ahmet".
            var q = (_txtSearch.Text ?? string.Empty).Trim().ToLowerInvariant();
            _filtered = new List<Customer>();
            foreach (var c in _all)
            {
                var matches = q.Length == 0
                    || (c.Ad ?? string.Empty).ToLowerInvariant().Contains(q)
                    || (c.Telefon ?? string.Empty).ToLowerInvariant().Contains(q);
                if (matches) _filtered.Add(c);
            }
            // Rows are projected to display strings in `_filtered` order, which keeps grid index
            // and list index aligned.
            var view = new List<object>();
            foreach (var c in _filtered)
                view.Add(new { c.Ad, Telefon = c.Telefon ?? string.Empty, BakiyeStr = Helpers.Money(c.Bakiye) });
            // Clearing the source first forces the grid to rebind even though a new list object is
            // assigned right after.
            _gridCust.DataSource = null;
            _gridCust.DataSource = view;
        }

        /// <summary>
        /// Searches `_filtered` linearly; the matching index is also the grid row index. Setting
        /// `CurrentCell` raises `SelectionChanged`, which loads the statement. If the Id is absent,
        /// nothing changes.
        /// </summary>
        private void SelectById(long id)
        {
            for (int i = 0; i < _filtered.Count; i++)
                if (_filtered[i].Id == id)
                {
                    if (i < _gridCust.Rows.Count) _gridCust.CurrentCell = _gridCust.Rows[i].Cells[0];
                    return;
                }
        }

        private void OnCustomerSelected()
        {
            // With no current row the index becomes -1 and falls into the "nothing selected"
            // branch below.
            int idx = _gridCust.CurrentRow != null ? _gridCust.CurrentRow.Index : -1;
            if (idx < 0 || idx >= _filtered.Count)
            {
                _selected = null;
                SetSelectionEnabled(false);
                _lblSelected.Text = "Müşteri seçin";
                _gridStmt.DataSource = null;
                return;
            }
            _selected = _filtered[idx];
            SetSelectionEnabled(true);
            // The risk limit is appended only when it is positive; 0 means "no limit" according to
            // the edit form's note, so it is not shown.
            _lblSelected.Text = $"{_selected.Ad}   |   Bakiye: {Helpers.Money(_selected.Bakiye)}"
                              + (_selected.RiskLimiti > 0 ? $"   |   Risk Limiti: {Helpers.Money(_selected.RiskLimiti)}" : "");
            // The statement is fetched by Id from the repository each time a row becomes current.
            LoadStatement(_selected.Id);
        }

        private void LoadStatement(long customerId)
        {
            List<CustomerTransaction> list;
            // On failure the method returns without rebinding `_gridStmt`.
            try { list = _repo.GetStatement(customerId); }
            catch (Exception ex)
            {
                ThemedBox.Show(this, "Ekstre alınamadı:\n" + ex.Message, "Cari");
                return;
            }
            var view = new List<object>();
            // Each transaction fills either the debt or the collection column and leaves the other
            // blank; `Kalan` is displayed exactly as the repository supplies it.
            foreach (var t in list)
                view.Add(new
                {
                    TarihStr = t.Tarih.ToString("dd.MM.yyyy HH:mm"),
                    TipStr = t.IsBorc ? "Borç" : "Tahsilat",
                    BorcStr = t.IsBorc ? Helpers.Money(t.Tutar) : "",
                    TahsilatStr = t.IsBorc ? "" : Helpers.Money(t.Tutar),
                    KalanStr = Helpers.Money(t.Kalan),
                    Aciklama = t.Aciklama ?? string.Empty
                });

            _gridStmt.DataSource = null;
            _gridStmt.DataSource = view;
        }

        private void SetSelectionEnabled(bool on)
        {
            // The null checks let this run before the buttons have been created.
            if (_btnTahsilat != null) _btnTahsilat.Enabled = on;
            if (_btnEdit != null) _btnEdit.Enabled = on;
        }

        private void CustGridFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells (-1) and rows past `_filtered` are skipped.
            if (e.RowIndex < 0 || e.RowIndex >= _filtered.Count) return;
            var c = _filtered[e.RowIndex];
            // A positive balance means the customer owes money and is coloured as danger; a
            // negative balance is an advance; zero keeps the default colour.
            if (c.Bakiye > 0) e.CellStyle.ForeColor = Theme.Danger;       // Müşterinin borcu var
            else if (c.Bakiye < 0) e.CellStyle.ForeColor = Theme.PayCard; // Bakiyesi artı (avans)
        }

        // ---------- Eylemler ----------

        private void NewCustomer()
        {
            // Passing null as the customer puts the dialog in insert mode.
            using (var dlg = new CariEditForm(_repo, null))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // `Saved` carries the Id returned by `Insert`, so `Reload` selects the newly
                    // created customer.
                    _selected = dlg.Saved;
                    Reload();
                }
            }
        }

        private void EditCustomer()
        {
            if (_selected == null) return;
            // The dialog builds its own `Customer` copy, so `_selected` is not modified; `Reload`
            // brings in the saved values.
            using (var dlg = new CariEditForm(_repo, _selected))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    Reload();
            }
        }

        private void Tahsilat()
        {
            if (_selected == null) return;
            // Bellekteki _selected.Bakiye eski olabilir; pencere açılırken taze bakiyeyi çek.
            decimal guncelBakiye;
            // Any failure falls back to the in-memory balance, so the dialog still opens.
            try { guncelBakiye = _repo.GetBalance(_selected.Id); }
            catch { guncelBakiye = _selected.Bakiye; }

            // The collection dialog is built inline and disposed by the `using` when this method
            // returns.
            using (var win = new Form())
            {
                win.Text = "Tahsilat Al — " + _selected.Ad;
                win.Width = 420; win.Height = 300;
                win.FormBorderStyle = FormBorderStyle.FixedDialog; win.StartPosition = FormStartPosition.CenterParent;
                win.MaximizeBox = false; win.MinimizeBox = false;
                win.Font = new Font("Segoe UI", 11f);

                var lblBal = new Label
                {
                    Text = $"Güncel borç: {Helpers.Money(guncelBakiye)}", Dock = DockStyle.Top, Height = 32,
                    Padding = new Padding(12, 8, 0, 0), Font = new Font("Segoe UI", 11f, FontStyle.Bold)
                };
                var lblAmt = new Label { Text = "Tahsilat tutarı:", Dock = DockStyle.Top, Height = 26, Padding = new Padding(12, 6, 0, 0) };
                var txtAmt = new TextBox { Dock = DockStyle.Top, Margin = new Padding(12), Font = new Font("Segoe UI", 15f) };
                TouchKeyboard.Attach(txtAmt, TouchKeyMode.Numeric);
                var lblPayMethod = new Label { Text = "Ödeme şekli:", Dock = DockStyle.Top, Height = 26, Padding = new Padding(12, 4, 0, 0) };
                var cmbPayMethod = new ComboBox
                {
                    Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList,
                    Font = new Font("Segoe UI", 11f)
                };
                cmbPayMethod.Items.AddRange(new object[] { "Nakit", "Kart", "Havale/EFT", "Diğer" });
                cmbPayMethod.SelectedIndex = 0;
                // `DialogResult.OK` on the button closes the dialog with OK; as the `AcceptButton`
                // it also responds to Enter.
                var btnOk = new Button
                {
                    Text = "TAHSİLAT KAYDET", Dock = DockStyle.Bottom, Height = 46,
                    DialogResult = DialogResult.OK, BackColor = Theme.PayCash, ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11f, FontStyle.Bold)
                };

                win.AcceptButton = btnOk;
                // Top-docked controls stack with the last added on top, so adding them in reverse
                // gives the order: balance, amount label, amount box, method label, method list.
                win.Controls.Add(cmbPayMethod);
                win.Controls.Add(lblPayMethod);
                win.Controls.Add(txtAmt);
                win.Controls.Add(lblAmt);
                win.Controls.Add(lblBal);
                win.Controls.Add(btnOk);

                // Closing or cancelling records nothing.
                if (win.ShowDialog(this) != DialogResult.OK) return;
                decimal amount = Helpers.ParseDecimal(txtAmt.Text);
                // Zero, negative or unparsable input (if `ParseDecimal` yields 0 for it) is
                // rejected after the dialog has closed; the user has to reopen it.
                if (amount <= 0) { ThemedBox.Show(this, "Geçerli bir tahsilat tutarı girin.", "Tahsilat"); return; }

                // With `DropDownList` and index 0 preselected, an item is normally present;
                // "Nakit" is the fallback.
                string payMethod = cmbPayMethod.SelectedItem != null ? cmbPayMethod.SelectedItem.ToString() : "Nakit";
                // Seçilen ödeme şekli kısa etiket olarak açıklamaya yazılır.
                try { _repo.AddTransaction(_selected.Id, CustomerTxnType.Tahsilat, amount, null, "Tahsilat (" + payMethod + ")"); }
                catch (Exception ex)
                {
                    // On failure the lists are not reloaded, so the screen keeps its previous
                    // values.
                    ThemedBox.Show(this, "Tahsilat kaydedilemedi:\n" + ex.Message, "Tahsilat");
                    return;
                }
                // Reloading refreshes the total, the balances and, through re-selection, the
                // statement of this customer.
                Reload();
            }
        }
    }

    /// <summary>Yeni/Düzenle müşteri basit penceresi.</summary>
    public class CariEditForm : Form
    {
        private static readonly Color Brand = Theme.Accent;

        private readonly ICustomerRepository _repo;
        /// <summary>
        /// Null in insert mode; otherwise the customer whose Id, creation date and balance are
        /// carried into the saved copy.
        /// </summary>
        private readonly Customer _editing;
        private TextBox _txtAd, _txtTel, _txtRisk, _txtNot;
        private ComboBox _cmbLevel;

        /// <summary>
        /// Set only after a successful insert or update; it stays null when the dialog is cancelled
        /// or saving fails.
        /// </summary>
        public Customer Saved { get; private set; }

        public CariEditForm(ICustomerRepository repo, Customer editing)
        {
            // The repository is mandatory, while `editing` may be null.
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
            _editing = editing;
            Text = editing == null ? "Yeni Müşteri" : "Müşteri Düzenle";
            Width = 480; Height = 430;
            StartPosition = FormStartPosition.CenterParent;
            Theme.MakeBorderlessDialog(this);
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Segoe UI", 11f);
            BackColor = Theme.LightBg; ForeColor = Theme.LightText;
            BuildUi();
            // `Fill` runs after `BuildUi` because it writes into the controls created there.
            if (editing != null) Fill(editing);
        }

        private void BuildUi()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2,
                Padding = new Padding(14, 14, 14, 8), AutoSize = false
            };
            // The label column is a fixed 130 pixels; the input column takes the rest.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            _txtAd = new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 13f) };
            _txtTel = new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 13f) };
            _txtRisk = new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 13f), Text = "0" };
            _txtNot = new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11f), Multiline = true, Height = 60 };
            TouchKeyboard.Attach(_txtAd, TouchKeyMode.Full);
            TouchKeyboard.Attach(_txtTel, TouchKeyMode.Numeric);
            TouchKeyboard.Attach(_txtRisk, TouchKeyMode.Numeric);

            _cmbLevel = new ComboBox
            {
                Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 12f)
            };
            // Item index i-1 stands for price level i; the names come from
            // `PriceLevelSettings.GetName`.
            for (int i = 1; i <= 10; i++)
                _cmbLevel.Items.Add(i + ". " + Online.PriceLevelSettings.GetName(i));
            _cmbLevel.SelectedIndex = 0;

            AddRow(layout, "Ad *", _txtAd);
            AddRow(layout, "Telefon", _txtTel);
            AddRow(layout, "Fiyat Seviyesi", _cmbLevel);
            AddRow(layout, "Risk Limiti (TL)", _txtRisk);
            AddRow(layout, "Not", _txtNot);

            var info = new Label
            {
                Dock = DockStyle.Top, Height = 36, ForeColor = Color.Gray, AutoEllipsis = true,
                Text = "Risk limiti 0 = limitsiz. Fiyat seviyesi: bu müşteriye satışta uygulanır."
            };
            var formBottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(10)
            };
            var btnOk = new Button
            {
                Text = "KAYDET", Width = 150, Height = 42, BackColor = Theme.PayCash, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11f, FontStyle.Bold)
            };
            btnOk.Click += (s, e) => Save();
            var btnCancel = new Button
            {
                Text = "Vazgeç", Width = 110, Height = 42, BackColor = Color.DimGray, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11f, FontStyle.Bold), Margin = new Padding(6, 0, 0, 0)
            };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Theme.MakeRounded(btnOk, 8); Theme.MakeRounded(btnCancel, 8);
            formBottom.Controls.Add(btnOk);
            formBottom.Controls.Add(btnCancel);

            // The Fill layout is added first so it docks last, filling the space left by the top
            // note and the bottom buttons.
            Controls.Add(layout);
            Controls.Add(info);
            Controls.Add(formBottom);
        }

        private void AddRow(TableLayoutPanel p, string label, Control input)
        {
            // Each call appends a new auto-sized row at the current `RowCount`, so calling order
            // is display order.
            int row = p.RowCount;
            p.RowCount = row + 1;
            p.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            p.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 8, 0, 0) }, 0, row);
            p.Controls.Add(input, 1, row);
        }

        private void Fill(Customer c)
        {
            _txtAd.Text = c.Ad;
            _txtTel.Text = c.Telefon ?? string.Empty;
            // Geçersiz değerse varsayılan aktif (1. Fiyat) seçili kalır.
            int level = c.FiyatSeviyesi < 1 || c.FiyatSeviyesi > _cmbLevel.Items.Count ? 1 : c.FiyatSeviyesi;
            _cmbLevel.SelectedIndex = level - 1;
            _txtRisk.Text = Helpers.Qty(c.RiskLimiti);
            _txtNot.Text = c.Notlar ?? string.Empty;
        }

        private void Save()
        {
            string ad = (_txtAd.Text ?? string.Empty).Trim();
            if (ad.Length == 0) { ThemedBox.Show(this, "Müşteri adı zorunludur.", "Cari"); _txtAd.Focus(); return; }

            // When editing, Id, creation date and balance are copied from the original, so the
            // update does not reset them; all other fields come from the form.
            var c = _editing == null ? new Customer() : new Customer { Id = _editing.Id, OlusturmaTarihi = _editing.OlusturmaTarihi, Bakiye = _editing.Bakiye };
            c.Ad = ad;
            // A blank phone or note is stored as null rather than an empty string.
            c.Telefon = string.IsNullOrWhiteSpace(_txtTel.Text) ? null : _txtTel.Text.Trim();
            // The inverse of `Fill`: index 0 becomes level 1.
            c.FiyatSeviyesi = _cmbLevel.SelectedIndex + 1;
            c.RiskLimiti = Helpers.ParseDecimal(_txtRisk.Text);
            // Negative limits are clamped to 0, which the note describes as unlimited.
            if (c.RiskLimiti < 0) c.RiskLimiti = 0;
            c.Notlar = string.IsNullOrWhiteSpace(_txtNot.Text) ? null : _txtNot.Text.Trim();

            try
            {
                // The new Id is written back to `c`, so `Saved.Id` is usable by the caller.
                if (_editing == null) c.Id = _repo.Insert(c);
                else _repo.Update(c);
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open with the entered values, and `Saved` remains
                // unset.
                ThemedBox.Show(this, "Müşteri kaydedilemedi:\n" + ex.Message, "Cari");
                return;
            }

            Saved = c;
            // Setting `DialogResult` before `Close` makes `ShowDialog` return OK to the caller.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
