/*
 * Lists up to 100 shifts from `ShiftRepository.ListRecent` in a read-only grid, keeping each row's
 * `Shift` in its Tag. Selecting a row makes `ShowDetay` build a multi-line detail block from that
 * same object, with no further query. `Reload` runs from the constructor and the Yenile button: it
 * replaces `_list` and every row, then selects the first row. Open shifts show dashes for the
 * closer, revenue and difference, and are coloured with the accent colour.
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
    /// <summary>
    /// Vardiya geçmişi — personel bazlı açılış/kapanış + ciro özeti. 100 son vardiya.
    /// </summary>
    public class VardiyaGecmisForm : Form
    {
        /// <summary>
        /// Each form creates its own repository instance.
        /// </summary>
        private readonly ShiftRepository _repo = new();
        private DataGridView _grid = null!;
        private Label _detay = null!;
        /// <summary>
        /// Replaced as a whole on each reload, and empty after a failed load.
        /// </summary>
        private List<Shift> _list = new();

        public VardiyaGecmisForm()
        {
            Text = "Vardiya Geçmişi";
            var wa = System.Windows.Forms.Screen.PrimaryScreen!.WorkingArea;
            Width = Math.Min(1000, wa.Width - 8);
            Height = Math.Min(680, wa.Height - 8);
            // The minimum size is clamped to the working area the same way as the starting size.
            MinimumSize = new Size(Math.Min(820, wa.Width - 8), Math.Min(520, wa.Height - 8));
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 11F);
            BackColor = Theme.LightBg;
            ForeColor = Theme.LightText;
            BuildUi();
            Reload();
        }

        private void BuildUi()
        {
            var lblTitle = new Label
            {
                Dock = DockStyle.Top, Height = 48, BackColor = Theme.Accent, ForeColor = Color.White,
                Text = "  Vardiya Geçmişi — personel bazlı açılış / kapanış / ciro",
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0),
                Font = new Font("Segoe UI", 14F, FontStyle.Bold)
            };

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false, AutoGenerateColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.None
            };
            // Column order must match the value order passed to `Rows.Add` in `Reload`. The names
            // are lookup keys; "Fark" is looked up by name when colouring negatives.
            AddCol("Durum", "Durum", 12);
            AddCol("Acilis", "Açılış", 22);
            AddCol("Acan", "Açan", 16);
            AddCol("Kapanis", "Kapanış", 22);
            AddCol("Kapatan", "Kapatan", 16);
            AddCol("Ciro", "Ciro", 16, money: true);
            AddCol("Fark", "Fark", 14, money: true);
            Theme.StyleGrid(_grid);
            _grid.RowTemplate.Height = 40;
            // `SelectionChanged` can also fire while rows are cleared or added, and `ShowDetay`
            // handles the case where nothing is selected.
            _grid.SelectionChanged += (_, _) => ShowDetay();

            // The monospaced font keeps the padded labels and dashed separators of the detail text
            // lined up.
            _detay = new Label
            {
                Dock = DockStyle.Bottom, Height = 172, BackColor = Color.White, ForeColor = Theme.LightText,
                Padding = new Padding(14, 10, 14, 10),
                Font = new Font("Consolas", 10.5F), TextAlign = ContentAlignment.TopLeft,
                Text = "Detay için bir vardiya seçin."
            };

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(12, 8, 12, 8) };
            var btnClose = new Button { Text = "Kapat", Dock = DockStyle.Right, Width = 140, Height = 40, Font = Theme.FontButton };
            Theme.StyleFlatButton(btnClose, Theme.CloseGray, Color.White, Theme.CloseGray, 1);
            Theme.MakeRounded(btnClose, 8);
            btnClose.Click += (_, _) => Close();
            var btnReload = new Button { Text = "Yenile", Dock = DockStyle.Left, Width = 140, Height = 40, Font = Theme.FontButtonSmall };
            Theme.StyleFlatButton(btnReload, Theme.DarkPanel, Theme.TextPrimary, Theme.DarkLine, 1);
            Theme.MakeRounded(btnReload, 8);
            btnReload.Click += (_, _) => Reload();
            footer.Controls.Add(btnClose); footer.Controls.Add(btnReload);

            // Docking runs from the last-added control: title at the top, footer at the bottom,
            // detail label above the footer, and the grid filling the rest.
            Controls.Add(_grid);
            Controls.Add(_detay);
            Controls.Add(footer);
            Controls.Add(lblTitle);
        }

        /// <summary>
        /// The money flag only right-aligns the column; values arrive already formatted by
        /// `Helpers.Money`.
        /// </summary>
        private void AddCol(string name, string header, int weight, bool money = false)
        {
            var col = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, FillWeight = weight };
            if (money) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns.Add(col);
        }

        private void Reload()
        {
            // A failure shows the error and continues with an empty list, so the grid still ends
            // up cleared.
            try { _list = _repo.ListRecent(100); }
            catch (Exception ex) { _list = new List<Shift>(); ThemedBox.Show("Vardiyalar alınamadı:\n" + ex.Message, "Vardiya Geçmişi"); }
            _grid.Rows.Clear();
            foreach (var s in _list)
            {
                string status = s.IsOpen ? "AÇIK" : "kapalı";
                string opened = s.OpenedAt.ToString("dd.MM.yyyy HH:mm");
                string closed = s.ClosedAt.HasValue ? s.ClosedAt.Value.ToString("dd.MM.yyyy HH:mm") : "—";
                // A blank opener name falls back to the user id, for example "#7".
                string acan = string.IsNullOrWhiteSpace(s.OpenedByName) ? ("#" + s.UserId) : s.OpenedByName;
                // For an open shift, the closer, revenue and difference always show a dash, even
                // if values are stored.
                string kapatan = s.IsOpen ? "—" : (string.IsNullOrWhiteSpace(s.ClosedByName) ? "—" : s.ClosedByName);
                string revenue = s.IsOpen ? "—" : Helpers.Money(s.TotalSales);
                string diff = (!s.IsOpen && s.Diff.HasValue) ? Helpers.Money(s.Diff.Value) : "—";
                int idx = _grid.Rows.Add(status, opened, acan, closed, kapatan, revenue, diff);
                _grid.Rows[idx].Tag = s;
                // An open shift colours the whole row with the accent colour. A closed shift with
                // a negative difference, such as -15,50, colours only its Fark cell red.
                if (s.IsOpen)
                    _grid.Rows[idx].DefaultCellStyle.ForeColor = Theme.Accent;
                else if (s.Diff.HasValue && s.Diff.Value < 0)
                    _grid.Rows[idx].Cells["Fark"].Style.ForeColor = Color.FromArgb(200, 60, 55);
            }
            // Selects the first row in the order returned by `ListRecent`.
            if (_grid.Rows.Count > 0) _grid.Rows[0].Selected = true;
            // Called directly so the detail panel is also reset when the list is empty and no
            // selection event occurs.
            ShowDetay();
        }

        private void ShowDetay()
        {
            // Covers both an empty selection and a row whose Tag is not a `Shift`.
            if (_grid.SelectedRows.Count == 0 || _grid.SelectedRows[0].Tag is not Shift s)
            {
                _detay.Text = "Detay için bir vardiya seçin.";
                return;
            }
            string acilisKasa = Helpers.Money(s.OpenCash);
            // Each nullable cash figure shows a dash when it has no value.
            string beklenen = s.ExpectedCash.HasValue ? Helpers.Money(s.ExpectedCash.Value) : "—";
            string sayilan = s.CountedCash.HasValue ? Helpers.Money(s.CountedCash.Value) : "—";
            string fark = s.Diff.HasValue ? Helpers.Money(s.Diff.Value) : "—";
            // For an open shift the Ciro line shows a dash, while the cash, card, split, credit
            // and discount lines still print their stored values.
            _detay.Text =
                $"VARDİYA #{s.Id}{(s.IsOpen ? "   (AÇIK)" : "   (kapalı)")}\n" +
                $"Açan   : {(string.IsNullOrWhiteSpace(s.OpenedByName) ? "#" + s.UserId : s.OpenedByName)}   Açılış: {s.OpenedAt.ToString("dd.MM.yyyy HH:mm")}   Açılış kasası: {acilisKasa}\n" +
                $"Kapatan: {(s.IsOpen ? "—" : (string.IsNullOrWhiteSpace(s.ClosedByName) ? "—" : s.ClosedByName))}   Kapanış: {(s.ClosedAt.HasValue ? s.ClosedAt.Value.ToString("dd.MM.yyyy HH:mm") : "—")}\n" +
                new string('-', 52) + "\n" +
                $"Ciro (toplam satış) : {(s.IsOpen ? "—" : Helpers.Money(s.TotalSales))}\n" +
                $"  Nakit / Kart      : {Helpers.Money(s.CashSales)}  /  {Helpers.Money(s.CardSales)}\n" +
                $"  Parçalı / Veresiye: {Helpers.Money(s.SplitSales)}  /  {Helpers.Money(s.CreditSales)}\n" +
                $"  İskonto toplam    : {Helpers.Money(s.DiscountTotal)}\n" +
                new string('-', 52) + "\n" +
                $"Beklenen nakit: {beklenen}   Sayılan: {sayilan}   Fark: {fark}";
        }
    }
}
