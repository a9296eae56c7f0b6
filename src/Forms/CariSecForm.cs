/*
 * Lets the user pick a customer from the repository list, narrowed as they type, and hands it back
 * through Selected when the dialog closes with OK. The constructor builds the controls first and
 * then loads the list, because loading ends in ApplyFilter, which reads the search box and rebinds
 * the grid. _all holds every loaded customer, and _filtered holds the rows currently bound to the
 * grid, in grid order. Choose and QuickEdit turn the grid's current row index into a customer
 * through _filtered. QuickEdit and QuickAdd open CariEditForm and reload the list after a
 * successful save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Models;

namespace EsnafKasa.Forms
{
    /// <summary>Veresiye ödemesi için cari müşteri seçme penceresi.</summary>
    public class CariSecForm : Form
    {
        /// <summary>
        /// Used both to load the list and to pass on to CariEditForm, so edits and the reload go
        /// through the same repository.
        /// </summary>
        private readonly ICustomerRepository _repo;

        private TextBox _txtSearch;
        private DataGridView _grid;

        /// <summary>
        /// Stays null unless Choose or a successful QuickAdd sets it just before the dialog closes
        /// with OK.
        /// </summary>
        public Customer Selected { get; private set; }

        /// <summary>
        /// Starts empty so ApplyFilter has a list to read even before the first load, or after a
        /// load fails.
        /// </summary>
        private List<Customer> _all = new List<Customer>();

        public CariSecForm(ICustomerRepository repo)
        {
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
            Text = "Veresiye — Müşteri Seç";
            Width = 680;
            Height = 560;
            StartPosition = FormStartPosition.CenterParent;
            UI.Theme.MakeBorderlessDialog(this);
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 11F);
            BackColor = UI.Theme.LightBg;
            ForeColor = UI.Theme.LightText;
            BuildUi();
            // Must run after BuildUi, since ApplyFilter dereferences _txtSearch and _grid.
            ReloadList();
        }

        private void BuildUi()
        {
            Panel top = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(10, 10, 10, 4) };
            _txtSearch = new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 13F) };
            // Re-filters on every keystroke over the in-memory list, without going back to the
            // repository.
            _txtSearch.TextChanged += (s, e) => ApplyFilter();
            TouchKeyboard.Attach(_txtSearch, TouchKeyMode.Full);
            top.Controls.Add(_txtSearch);
            // The label is added after the text box, so it is docked first and takes the left
            // edge; the text box then fills what remains.
            top.Controls.Add(new Label { Text = "Ara (ad/tel):", Dock = DockStyle.Left, Width = 110,
                TextAlign = ContentAlignment.MiddleLeft });
            Controls.Add(top);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = new Font("Segoe UI", 12F)
            };
            UI.Theme.StyleGrid(_grid);
            _grid.RowTemplate.Height = 44;
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Ad", DataPropertyName = "Ad", FillWeight = 40 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Telefon", DataPropertyName = "Telefon", FillWeight = 28 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Bakiye", DataPropertyName = "BakiyeStr", FillWeight = 32 });
            // A double-click on the column header reports RowIndex -1 and is ignored.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Choose(); };
            Controls.Add(_grid);

            // Right-to-left flow puts the first button added (SEÇ) at the right edge, with the
            // later ones placed to its left.
            FlowLayoutPanel bot = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 64,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(10)
            };
            Button btnOk = MakeButton("SEÇ", UI.Theme.PayCash, 150);
            btnOk.Click += (s, e) => Choose();
            Button btnCancel = MakeButton("Vazgeç", Color.DimGray, 110);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Button btnAdd = MakeButton("+ Yeni Müşteri", Brand, 180);
            btnAdd.Click += (s, e) => QuickAdd();
            Button btnEdit = MakeButton("Düzenle", UI.Theme.EditBlue, 150);
            btnEdit.Click += (s, e) => QuickEdit();
            bot.Controls.Add(btnOk);
            bot.Controls.Add(btnCancel);
            bot.Controls.Add(btnAdd);
            bot.Controls.Add(btnEdit);
            Controls.Add(bot);
            // Docking runs from the back of the z-order to the front, so bringing the grid forward
            // makes it dock last and fill only the space between the top and bottom panels.
            _grid.BringToFront();
        }

        private static Button MakeButton(string text, Color color, int width)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 44,
                Margin = new Padding(6, 0, 0, 0),
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold)
            };
        }

        private static readonly Color Brand = UI.Theme.Accent;

        /// <summary>
        /// If the repository throws, the error is shown and the grid falls back to an empty list
        /// rather than keeping stale rows.
        /// </summary>
        private void ReloadList()
        {
            try { _all = _repo.All(); }
            catch (Exception ex)
            {
                UI.ThemedBox.Show(this, "Müşteri listesi alınamadı:\n" + ex.Message, "Cari");
                _all = new List<Customer>();
            }
            ApplyFilter();
        }

        /// <summary>
        /// Builds the rows with a case-insensitive substring match on Ad or Telefon, and an empty
        /// query keeps every customer; for example, the query "55" keeps any customer whose phone
        /// contains "55".
        /// </summary>
        private void ApplyFilter()
        {
            string q = (_txtSearch.Text ?? "").Trim().ToLowerInvariant();
            var rows = new List<Row>();
            foreach (Customer c in _all)
            {
                string ad = (c.Ad ?? "").ToLowerInvariant();
                string tel = (c.Telefon ?? "").ToLowerInvariant();
                if (q.Length == 0 || ad.Contains(q) || tel.Contains(q))
                {
                    rows.Add(new Row
                    {
                        Ad = c.Ad,
                        Telefon = c.Telefon ?? "",
                        BakiyeStr = Helpers.Money(c.Bakiye),
                        Ref = c
                    });
                }
            }
            // Clearing DataSource first forces the grid to rebind even though a new list object is
            // assigned.
            _grid.DataSource = null;
            _grid.DataSource = rows;
            // Kept in the same order as the grid rows so that a row index maps straight to its
            // customer.
            _filtered = rows;
        }

        private List<Row> _filtered = new List<Row>();

        private void Choose()
        {
            if (_grid.CurrentRow == null)
            {
                UI.ThemedBox.Show(this, "Lütfen bir müşteri seçin.", "Cari");
                return;
            }
            int idx = _grid.CurrentRow.Index;
            // Guards against a current row that no longer lines up with _filtered.
            if (idx < 0 || idx >= _filtered.Count) return;
            Selected = _filtered[idx].Ref;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void QuickEdit()
        {
            if (_grid.CurrentRow == null)
            {
                UI.ThemedBox.Show(this, "Lütfen düzenlenecek müşteriyi seçin.", "Cari");
                return;
            }
            int idx = _grid.CurrentRow.Index;
            if (idx < 0 || idx >= _filtered.Count) return;
            Customer c = _filtered[idx].Ref;
            using (CariEditForm f = new CariEditForm(_repo, c))
            {
                // The reload runs only after a confirmed save, and it keeps the current search
                // text applied.
                if (f.ShowDialog(this) == DialogResult.OK)
                    ReloadList();
            }
        }

        /// <summary>
        /// A newly saved customer is selected at once and closes this dialog; if the editor reports
        /// no saved customer, the picker stays open with the refreshed list.
        /// </summary>
        private void QuickAdd()
        {
            using (CariEditForm f = new CariEditForm(_repo, null))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    ReloadList();
                    if (f.Saved != null)
                    {
                        Selected = f.Saved;
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                }
            }
        }

        /// <summary>
        /// A flat projection for grid binding, matching the DataPropertyName of each column, while
        /// Ref carries the original Customer back to the caller.
        /// </summary>
        private sealed class Row
        {
            public string Ad { get; set; }
            public string Telefon { get; set; }
            public string BakiyeStr { get; set; }
            public Customer Ref { get; set; }
        }
    }
}
