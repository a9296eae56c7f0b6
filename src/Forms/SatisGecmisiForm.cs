/*
 * Shows sales between two dates, filtered by search text, and lets the user reprint, return, void
 * or correct a selected sale. The date bar and search box call LoadList, which fills _current and
 * the left grid. Choosing a row runs OnSaleSelected, which loads the full sale, fills the item
 * grid and summary label, and enables each action button from the list item's void, return and
 * refund state. Each action reads the shared _selected item, reloads the sale, asks for
 * confirmation, writes through the sale repository, posts any on-account part to the customer's
 * ledger and then reloads the list.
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
    // Geçmiş Satışlar & İadeler.
    public class SatisGecmisiForm : Form
    {
        /// <summary>
        /// Each form instance creates its own repositories, and all reads and writes in this form
        /// go through them.
        /// </summary>
        private readonly ISaleRepository _sales = new SaleRepository();
        private readonly CashRepository _cash = new CashRepository();
        private readonly ICustomerRepository _customers = new CustomerRepository();
        private readonly ShiftRepository _shiftRepo = new ShiftRepository();

        private DateTimePicker _dpFrom, _dpTo;
        private TextBox _txtSearch;
        private DataGridView _gridSales, _gridItems;
        private Label _lblDetail;
        private Button _btnReturn;
        private Button _btnVoid;    // İPTAL
        private Button _btnEdit;    // DÜZELT (iptal + sepete düzeltmek için geri yükle)

        /// <summary>
        /// Holds the last result of _sales.List. Grid rows hold only a SaleRow, and each is mapped
        /// back to its item here by Id, so this list and the grid's DataSource must always be
        /// replaced together.
        /// </summary>
        private List<SaleListItem> _current = new List<SaleListItem>();

        public SatisGecmisiForm()
        {
            Text = "Satış Geçmişi — İade / İptal";
            var wa = Screen.PrimaryScreen.WorkingArea;
            Width = Math.Min(1080, wa.Width - 8);
            Height = Math.Min(720, wa.Height - 8);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 11F); BackColor = Theme.LightBg; ForeColor = Theme.LightText;
            BuildUi();
            // QuickRange writes to the date pickers and grids, so it can only run after BuildUi
            // has created them. Mode 0 sets both dates to today and performs the first load.
            QuickRange(0); // Bugün
        }

        /// <summary>
        /// Adds the top bar, then the bottom bar, then the split container. The split is brought to
        /// front so that its Fill docking takes only the space left between the two bars.
        /// </summary>
        private void BuildUi()
        {
            // Üst bar
            var top = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 52,
                ColumnCount = 10,
                RowCount = 1,
                Padding = new Padding(8, 0, 8, 0)
            };
            top.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // Ten auto-sized columns, one for each of the ten controls placed at column indices 0
            // to 9 below.
            for (var i = 0; i < 10; i++) top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            _dpFrom = new DateTimePicker { Anchor = AnchorStyles.Left, Width = 120, Format = DateTimePickerFormat.Short, Font = new Font("Segoe UI", 11F) };
            _dpTo = new DateTimePicker { Anchor = AnchorStyles.Left, Width = 120, Format = DateTimePickerFormat.Short, Font = new Font("Segoe UI", 11F) };
            var btnGetir = new Button { Text = "Getir", Anchor = AnchorStyles.Left, Width = 86, Height = 44 };
            btnGetir.Click += (s, e) => LoadList();
            var btnBugun = QuickBtn("Bugün", 0);
            // Mode numbers used by QuickRange are 0 for today, 1 for this week and 3 for
            // yesterday. Any other value falls through to today.
            var btnDun = QuickBtn("Dün", 3);
            var btnHafta = QuickBtn("Bu Hafta", 1);
            _txtSearch = new TextBox { Anchor = AnchorStyles.Left, Width = 200, Font = new Font("Segoe UI", 11F) };
            // Pressing Enter in the search box reloads the list. SuppressKeyPress keeps the Enter
            // key from also being passed on as a key press.
            _txtSearch.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; LoadList(); } };
            var btnAra = new Button { Text = "Ara", Anchor = AnchorStyles.Left, Width = 76, Height = 44 };
            btnAra.Click += (s, e) => LoadList();

            top.Controls.Add(_dpFrom, 0, 0);
            top.Controls.Add(new Label { Text = "-", Anchor = AnchorStyles.Left, AutoSize = true, Margin = new Padding(4, 0, 4, 0) }, 1, 0);
            top.Controls.Add(_dpTo, 2, 0);
            top.Controls.Add(btnGetir, 3, 0);
            top.Controls.Add(btnBugun, 4, 0);
            top.Controls.Add(btnDun, 5, 0);
            top.Controls.Add(btnHafta, 6, 0);
            top.Controls.Add(new Label { Text = "Ara:", Anchor = AnchorStyles.Left, AutoSize = true, Margin = new Padding(10, 0, 4, 0) }, 7, 0);
            top.Controls.Add(_txtSearch, 8, 0);
            top.Controls.Add(btnAra, 9, 0);
            Controls.Add(top);

            // Alt bar: İADE / DÜZELT / İPTAL / FİŞ YAZDIR
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            _btnReturn = new Button
            {
                Text = "İADE",
                Dock = DockStyle.Right,
                Width = 150,
                Height = 44,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Enabled = false
            };
            Theme.StyleFlatButton(_btnReturn, Theme.FamDanger, Color.White, Theme.Lighten(Theme.FamDanger, 0.18f), 1);
            EsnafKasa.UI.Icons.ApplyLeft(_btnReturn, EsnafKasa.UI.IconKind.Iade, 16);
            _btnReturn.Click += (s, e) => StartReturn();

            _btnEdit = new Button
            {
                Text = "DÜZELT",
                Dock = DockStyle.Right,
                Width = 150,
                Height = 44,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Enabled = false
            };
            Theme.StyleFlatButton(_btnEdit, Theme.FamOp, Color.White, Theme.Lighten(Theme.FamOp, 0.18f), 1);
            EsnafKasa.UI.Icons.ApplyLeft(_btnEdit, EsnafKasa.UI.IconKind.Kalem, 16);
            _btnEdit.Click += (s, e) => StartEdit();

            _btnVoid = new Button
            {
                Text = "İPTAL",
                Dock = DockStyle.Right,
                Width = 140,
                Height = 44,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Enabled = false
            };
            Theme.StyleFlatButton(_btnVoid, Theme.FamDangerDark, Color.White, Theme.Lighten(Theme.FamDangerDark, 0.18f), 1);
            EsnafKasa.UI.Icons.ApplyLeft(_btnVoid, EsnafKasa.UI.IconKind.Iptal, 15);
            _btnVoid.Click += (s, e) => StartVoid(false);

            var btnFis = new Button
            {
                Text = "FİŞ YAZDIR",
                Dock = DockStyle.Right,
                Width = 150,
                Height = 44,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Margin = new Padding(0, 0, 8, 0)
            };
            Theme.StyleFlatButton(btnFis, Theme.FamOp, Color.White, Theme.Lighten(Theme.FamOp, 0.18f), 1);
            EsnafKasa.UI.Icons.ApplyLeft(btnFis, EsnafKasa.UI.IconKind.Yazici, 16);
            btnFis.Click += (s, e) => ReprintReceipt();
            // The 10-pixel right-docked panels added between the buttons act as gaps between them.
            bottom.Controls.Add(btnFis);
            bottom.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 10 });
            bottom.Controls.Add(_btnVoid);
            bottom.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 10 });
            bottom.Controls.Add(_btnEdit);
            bottom.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 10 });
            bottom.Controls.Add(_btnReturn);
            Controls.Add(bottom);

            // Ana split: solda satış listesi, sağda detay
            var split = new SplitContainer { Dock = DockStyle.Fill };
            // Form gösterildikten sonra (genişlik belli olunca) ayırıcıyı orantılı ve güvenli aralıkta konumlandır.
            Shown += (s, e) =>
            {
                // The split's width is only final once the form is shown, so this runs in Shown.
                // Setting SplitterDistance outside its allowed range throws an exception, which is
                // why the value is clamped and any error is swallowed.
                try
                {
                    var w = split.Width;
                    if (w <= 0) return;
                    var min1 = split.Panel1MinSize;
                    var max1 = w - split.Panel2MinSize - split.SplitterWidth;
                    if (max1 <= min1) return;
                    // Example: with w = 1000, desired is 520. It is then clamped between
                    // Panel1MinSize and w minus Panel2MinSize minus SplitterWidth.
                    var desired = (int)(w * 0.52);
                    if (desired < min1) desired = min1;
                    if (desired > max1) desired = max1;
                    split.SplitterDistance = desired;
                }
                catch { }
            };

            _gridSales = MakeGrid();
            _gridSales.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Every selection change reloads the full sale from the repository through
            // OnSaleSelected.
            _gridSales.SelectionChanged += (s, e) => OnSaleSelected();
            split.Panel1.Controls.Add(_gridSales);
            split.Panel1.Controls.Add(new Label { Text = "Satışlar", Dock = DockStyle.Top, Height = 26, Font = new Font("Segoe UI", 10F, FontStyle.Bold) });
            // Bringing the Fill grid to front makes it lay out after the top-docked caption label,
            // so the label is not covered.
            _gridSales.BringToFront();

            _gridItems = MakeGrid();
            _lblDetail = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 92,
                BackColor = Theme.LightBg,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0),
                Font = new Font("Consolas", 11F)
            };
            split.Panel2.Controls.Add(_gridItems);
            split.Panel2.Controls.Add(_lblDetail);
            split.Panel2.Controls.Add(new Label { Text = "Kalemler", Dock = DockStyle.Top, Height = 26, Font = new Font("Segoe UI", 10F, FontStyle.Bold) });
            // Same z-order step as for the sales grid: the item grid fills the space between its
            // caption label and _lblDetail.
            _gridItems.BringToFront();

            Controls.Add(split);
            split.BringToFront();
        }

        // Seçili satışın fişini yeniden yazdırır.
        private void ReprintReceipt()
        {
            // Works from _selected but reloads the full sale with its items, because the list item
            // alone is not what the printer receives.
            if (_selected == null) { ThemedBox.Show(this, "Önce listeden bir satış seçin.", "Fiş", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Models.Sale sale;
            try { sale = _sales.GetById(_selected.Id); } catch { sale = null; }
            if (sale == null) { ThemedBox.Show(this, "Satış detayı yüklenemedi.", "Fiş", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // TryPrint returns null on success and an error text otherwise. The cashier name is
            // null when no user is signed in.
            var err = EsnafKasa.Services.Printing.ReceiptPrinter.TryPrint(sale, Session.CurrentUser?.Ad);
            ThemedBox.Show(this, err == null ? "Fiş yazıcıya gönderildi." : "Yazdırılamadı:\n" + err, "Fiş",
                MessageBoxButtons.OK, err == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Builds a preset-range button that runs QuickRange with the given mode, which in turn
        /// reloads the list.
        /// </summary>
        private Button QuickBtn(string text, int mode)
        {
            var b = new Button { Text = text, Anchor = AnchorStyles.Left, Width = 104, Height = 44 };
            b.Click += (s, e) => QuickRange(mode);
            return b;
        }

        /// <summary>
        /// All grids here are read-only, allow only one selected row and have no add row. Their
        /// columns stretch to fill the width.
        /// </summary>
        private DataGridView MakeGrid()
        {
            var g = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                MultiSelect = false
            };
            Theme.StyleGrid(g);
            return g;
        }

        /// <summary>
        /// Sets both pickers and then always reloads the list. The end date is day-granular;
        /// LoadList takes .Date of both pickers.
        /// </summary>
        private void QuickRange(int mode)
        {
            var now = DateTime.Now;
            DateTime from, to = now.Date;
            if (mode == 1)
            {
                // Makes Monday the first day of the week. Example: Wednesday has DayOfWeek 3, so
                // diff = (3+6)%7 = 2, which goes back to Monday. Sunday has DayOfWeek 0, so diff =
                // 6, which goes back to the previous Monday.
                var diff = ((int)now.DayOfWeek + 6) % 7;            // Pazartesi başlangıç
                from = now.AddDays(-diff).Date;
            }
            else if (mode == 3) { from = now.Date.AddDays(-1); to = now.Date.AddDays(-1); } // Dün
            else from = now.Date;                                   // Bugün
            _dpFrom.Value = from;
            _dpTo.Value = to;
            LoadList();
        }

        /// <summary>
        /// Queries sales for the picker dates and search text, binds them as formatted SaleRow
        /// rows, strikes through voided rows, and ends by clearing the detail pane.
        /// </summary>
        private void LoadList()
        {
            var from = _dpFrom.Value.Date;
            var to = _dpTo.Value.Date;
            try
            {
                // On any failure the user sees the message and the grid is bound to an empty list,
                // so stale rows never stay visible.
                _current = _sales.List(from, to, _txtSearch.Text);
            }
            catch (Exception ex)
            {
                ThemedBox.Show(this, "Satışlar yüklenemedi:\n" + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _current = new List<SaleListItem>();
            }
            // The old binding is cleared before the projected rows are bound. Amounts and dates
            // become display strings, and only Id stays numeric for lookups.
            _gridSales.DataSource = null;
            _gridSales.DataSource = _current.ConvertAll(s => new SaleRow
            {
                Id = s.Id,
                Tarih = s.CreatedAt.ToString("dd.MM.yyyy HH:mm"),
                FisNo = s.SaleNo,
                Tutar = Helpers.Money(s.Total),
                Odeme = s.PaymentLabel,
                Durum = StatusText(s)
            });
            // The Id column is generated from SaleRow and only hidden. OnSaleSelected and the
            // styling loop still read Id from the bound item.
            if (_gridSales.Columns.Contains("Id")) _gridSales.Columns["Id"].Visible = false;

            // The strikeout font is created once, reused on every reload, and disposed in
            // OnFormClosed.
            if (_strikeFont == null) _strikeFont = new Font(_gridSales.Font, FontStyle.Strikeout);
            foreach (DataGridViewRow row in _gridSales.Rows)
            {
                var sr = row.DataBoundItem as SaleRow;
                if (sr == null) continue;
                // Void state is taken from the SaleListItem, because SaleRow holds only display
                // text.
                var sItem = _current.Find(x => x.Id == sr.Id);
                if (sItem != null && sItem.IsVoided)
                {
                    row.DefaultCellStyle.Font = _strikeFont;                 // iptal edilen satırın üstü çizili
                    row.DefaultCellStyle.ForeColor = Color.FromArgb(150, 155, 165);
                    row.DefaultCellStyle.SelectionForeColor = Color.FromArgb(150, 155, 165);
                }
            }
            ClearDetail();
        }

        /// <summary>
        /// Checks are ordered: voided wins over return receipt, and that wins over refund state. A
        /// sale with no refund gets an empty status.
        /// </summary>
        private static string StatusText(SaleListItem s)
        {
            if (s.IsVoided) return "İPTAL EDİLDİ";
            if (s.IsReturn) return "İADE FİŞİ";
            if (s.RefundedTotal <= 0) return "";
            // A 0.01 tolerance absorbs rounding. Example: Total 100.00 and refunded 99.99 gives
            // 100.00 >= 100.00, so the status is full return. Refunded 50 gives partial return.
            return s.RefundedTotal + 0.01M >= s.Total ? "Tamamen İade" : "Kısmi İade";
        }

        /// <summary>
        /// Set only by OnSaleSelected and null when no valid row is chosen. Every action method
        /// starts by checking it.
        /// </summary>
        private SaleListItem _selected;

        private void OnSaleSelected()
        {
            // Reset first so that every early return below leaves no stale selection behind.
            _selected = null;
            if (_gridSales.CurrentRow == null) { ClearDetail(); return; }
            var rowObj = _gridSales.CurrentRow.DataBoundItem as SaleRow;
            if (rowObj == null) { ClearDetail(); return; }
            _selected = _current.Find(x => x.Id == rowObj.Id);
            if (_selected == null) { ClearDetail(); return; }

            Sale detail;
            // A failed load is handled the same as having no selection: the pane is cleared and
            // the buttons are disabled.
            try { detail = _sales.GetById(_selected.Id); } catch { detail = null; }
            if (detail == null) { ClearDetail(); return; }

            _gridItems.DataSource = null;
            // An anonymous type is bound here, so the grid's column headers are these property
            // names.
            _gridItems.DataSource = detail.Items.ConvertAll(it => new
            {
                ACIKLAMA = it.Name,
                MIKİKTAR = Helpers.Qty(it.Quantity) + " " + it.UnitLabel,
                FIYAT = Helpers.Money(it.UnitPrice),
                KDV = Helpers.Qty(it.TaxRate) + "%",
                TOPLAM = Helpers.Money(it.LineTotal)
            });

            // The refunded amount is shown only for ordinary sales with a refund, never on a
            // return receipt.
            var refundedInfo = !_selected.IsReturn && _selected.RefundedTotal > 0
                ? "   |   İade edilen: " + Helpers.Money(_selected.RefundedTotal)
                : "";
            _lblDetail.Text =
                "Fiş: " + detail.SaleNo + "   Ödeme: " + _selected.PaymentLabel +
                (_selected.IsReturn ? "  (İADE FİŞİ)" : "") +
                (detail.IsVoided ? "  (İPTAL EDİLDİ)" : "") +
                "\nAra Toplam: " + Helpers.Money(detail.Subtotal) +
                "   İskonto: " + Helpers.Money(detail.Discount) +
                "   KDV: " + Helpers.Money(detail.TaxTotal) +
                "   TOPLAM: " + Helpers.Money(detail.Total) +
                refundedInfo +
                (detail.IsVoided ? "   |   İPTAL: " + detail.VoidedAt + " (" + (detail.VoidedBy ?? "-") + ")" : "");

            // Return stays enabled for a partly refunded sale. Void and Edit need no refund at
            // all. Example: total 200 with 50 refunded enables Return but disables Void and Edit.
            var fullyReturned = !_selected.IsReturn && _selected.RefundedTotal + 0.01M >= _selected.Total;
            _btnReturn.Enabled = !_selected.IsReturn && !fullyReturned && !_selected.IsVoided;
            var canAdjust = !_selected.IsReturn && !_selected.IsVoided && _selected.RefundedTotal <= 0;
            _btnVoid.Enabled = canAdjust;
            _btnEdit.Enabled = canAdjust;
        }

        /// <summary>
        /// Empties the item grid and label and disables every action that needs a selection.
        /// LoadList calls this after each reload.
        /// </summary>
        private void ClearDetail()
        {
            _gridItems.DataSource = null;
            _lblDetail.Text = "";
            _btnReturn.Enabled = false;
            if (_btnVoid != null) _btnVoid.Enabled = false;
            if (_btnEdit != null) _btnEdit.Enabled = false;
        }

        // ---------------- İADE ----------------
        private void StartReturn()
        {
            // Repeats the tests behind the button state and gives a message for each case that
            // blocks a return.
            if (_selected == null || _selected.IsReturn) return;
            if (_selected.IsVoided) { ThemedBox.Show(this, "İptal edilmiş satış iade edilemez.", "İade", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (_selected.RefundedTotal + 0.01M >= _selected.Total)
            {
                ThemedBox.Show(this, "Bu satış zaten tamamen iade edilmiş.", "İade", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Sale sale;
            Dictionary<long, decimal> returned;
            try
            {
                sale = _sales.GetById(_selected.Id);
                // Quantities already returned, keyed by item id, are passed to IadeForm together
                // with the sale. The user picks the lines and the refund total there.
                returned = _sales.ReturnedQtyByItem(_selected.Id);
            }
            catch (Exception ex)
            {
                ThemedBox.Show(this, "Satış okunamadı:\n" + ex.Message, "İade", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (sale == null) return;

            IList<ReturnLine> lines;
            decimal refundTotal;
            using (var f = new IadeForm(sale, returned))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                lines = f.SelectedLines;
                refundTotal = f.RefundTotal;
            }
            // Nothing is written if the dialog returned no lines or a refund of zero or less.
            if (lines == null || lines.Count == 0 || refundTotal <= 0) return;

            // Parçalı satışın veresiye kısmı: iade önce kalan cari borçtan düşülür, artanı kasadan ödenir.
            var cariIade = _selected.PaymentType == PaymentType.Account ? refundTotal
                : _selected.PaymentType == PaymentType.Split ? Math.Min(refundTotal, Math.Max(0M, ParseBreakdownVeresiye(sale.PaymentBreakdown) - _selected.RefundedTotal)) : 0M;
            // cariIade is the part of the refund taken off the customer's debt. Account sales take
            // the whole refund and cash or card sales take none. Split example: veresiye 300 in
            // the breakdown, 100 already refunded, 250 now: Min(250, Max(0, 300−100)) = 200 goes
            // to the account and 50 comes from the till.
            var isVeresiye = cariIade > 0;
            // Picks one of three texts: all on account, mixed with both amounts shown, or all from
            // the till.
            var bilgi = "İade tutarı: " + Helpers.Money(refundTotal) + "\n\n" +
                        (cariIade >= refundTotal
                          ? "Bu tutar müşterinin cari hesabından DÜŞÜLECEK (alacak/tahsilat)."
                          : isVeresiye
                          ? Helpers.Money(cariIade) + " cari hesaptan DÜŞÜLECEK, " + Helpers.Money(refundTotal - cariIade) + " kasadan ÖDENECEK."
                          : "Bu tutar kasadan ÖDENECEK (nakit/kart iadesi).") +
                        "\n\nDevam edilsin mi?";
            if (ThemedBox.Show(this, bilgi, "İade Onayı", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // Only the till part is passed to SaveReturn. The account part is posted separately
            // below.
            var refundCash = refundTotal - cariIade;
            try
            {
                _sales.SaveReturn(_selected.Id, lines, _selected.PaymentType, refundCash, null);
            }
            catch (Exception ex)
            {
                ThemedBox.Show(this, "İade kaydedilemedi:\n" + ex.Message, "İade", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The ledger entry is a second write made after SaveReturn has succeeded. If it fails,
            // or no customer is found, the return stays saved and the user is told to enter it by
            // hand.
            if (isVeresiye)
            {
                long? cid = null;
                try { cid = _customers.FindCustomerIdBySale(_selected.Id); } catch { cid = null; }
                if (cid != null)
                {
                    // A Tahsilat entry of cariIade is linked to the sale id and lowers the
                    // customer's balance.
                    try { _customers.AddTransaction(cid.Value, CustomerTxnType.Tahsilat, cariIade, _selected.Id, "İade (Satış #" + _selected.SaleNo + ")"); }
                    catch (Exception exAcct)
                    {
                        ThemedBox.Show(this, "DİKKAT: İade kaydedildi ancak cari ALACAK yazılamadı.\nLütfen cari ekranından elle tahsilat girin.\n\n" + exAcct.Message,
                            "İade — Veresiye", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    ThemedBox.Show(this, "DİKKAT: Bu veresiye satışın bağlı olduğu cari bulunamadı.\nİade kaydedildi; cari alacağı elle girmeniz gerekebilir.",
                        "İade — Veresiye", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            ThemedBox.Show(this, "İade tamamlandı.\nİade tutarı: " + Helpers.Money(refundTotal) + "\nStok geri yüklendi.",
                "İade", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reloading refreshes RefundedTotal and so the status text and button states.
            LoadList();
        }

        // ---------------- DÜZELT (ödeme tipi ya da iptal + kalemleri sepete geri yükle) ----------------
        private void StartEdit()
        {
            if (_selected == null) return;
            // Content correction and voiding both need EffectiveIptal. With no signed-in user, the
            // null check treats the user as not allowed.
            if (!(Session.CurrentUser?.EffectiveIptal ?? false))
            {
                ThemedBox.Show(this, "Bu işlem için yetkiniz yok. Yönetici, Ayarlar > Kullanıcılar'dan izin verebilir.", "Yetki", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Any answer other than payment or content, such as cancelling the choice dialog, does
            // nothing.
            switch (DuzeltSecimForm.Ask(this))
            {
                case DuzeltSecim.Odeme: StartPaymentFix(); break;
                case DuzeltSecim.Icerik: StartVoid(true); break;
            }
        }

        // Ödeme tipi düzeltme: yalnız Nakit ↔ Kart; iadeli, iptalli ya da başka ödeme tipli satışta yapılmaz.
        private void StartPaymentFix()
        {
            if (_selected == null) return;
            if (_selected.IsReturn) { ThemedBox.Show(this, "İade fişinde ödeme tipi düzeltilemez.", "Ödeme Düzelt", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (_selected.IsVoided) { ThemedBox.Show(this, "İptal edilmiş satışta ödeme tipi düzeltilemez.", "Ödeme Düzelt", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (_selected.RefundedTotal > 0) { ThemedBox.Show(this, "Bu satışın iadesi var — ödeme tipi düzeltilemez.\nGerekirse \"Satış İçeriğini Düzelt\" kullanın.", "Ödeme Düzelt", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Only Cash and Card can be swapped. Account and Split sales are sent to content
            // correction instead.
            if (_selected.PaymentType != PaymentType.Cash && _selected.PaymentType != PaymentType.Card)
            { ThemedBox.Show(this, "Bu satışın ödeme tipi \"" + _selected.PaymentLabel + "\" — ödeme tipi düzeltme\nyalnız Nakit ↔ Kart arasında yapılabilir.\n\nBu satış için \"Satış İçeriğini Düzelt\" seçeneğini kullanın.", "Ödeme Düzelt", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            Sale sale;
            try { sale = _sales.GetById(_selected.Id); }
            catch (Exception ex) { ThemedBox.Show(this, "Satış okunamadı:\n" + ex.Message, "Ödeme Düzelt", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (sale == null) return;

            // The toggle uses the freshly loaded sale rather than the list item: Cash becomes
            // Card, and anything else here, which can only be Card, becomes Cash.
            var yeni = sale.PaymentType == PaymentType.Cash ? PaymentType.Card : PaymentType.Cash;
            var eskiLbl = sale.PaymentType == PaymentType.Cash ? "Nakit" : "Kart";
            var yeniLbl = yeni == PaymentType.Cash ? "Nakit" : "Kart";
            if (!ConfirmForm.Confirm(this, "Ödeme Tipini Düzelt",
                "Fiş #" + sale.SaleNo + " — " + eskiLbl + " → " + yeniLbl + " olarak düzeltilsin mi?\n(Tutar: " + Helpers.Money(sale.Total) + ")\n\n" +
                "Satış bozulmaz; yalnız ödeme tipi değişir."))
                return;

            // A sale in a shift with status "kapali" needs a second confirmation. If the shift
            // cannot be loaded, no extra warning is shown.
            if (sale.ShiftId.HasValue)
            {
                Shift sh = null;
                try { sh = _shiftRepo.GetById(sale.ShiftId.Value); } catch { sh = null; }
                if (sh != null && sh.Status == "kapali" &&
                    !ConfirmForm.Confirm(this, "DİKKAT — Vardiya Kapalı",
                        "Bu satışın vardiyası KAPANMIŞ.\n" +
                        "Kapanmış vardiyanın Z dengesi (beklenen nakit / fark) değişir;\n" +
                        "kapanışta yazılan Z çıktısıyla fark oluşur.\n\nYine de düzeltilsin mi?"))
                    return;
            }

            try { _sales.ChangePaymentType(sale.Id, yeni); }
            catch (Exception ex) { ThemedBox.Show(this, "Ödeme tipi düzeltilemedi:\n" + ex.Message, "Ödeme Düzelt", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // The audit entry is written only after ChangePaymentType has succeeded.
            EsnafKasa.Data.Audit.Log("satis-odeme-duzelt", "Satış #" + sale.SaleNo + " ödeme tipi " + eskiLbl + " → " + yeniLbl + " (" + Helpers.Money(sale.Total) + ")", null);
            ThemedBox.Show(this,
                "Ödeme tipi düzeltildi.\nFiş #" + sale.SaleNo + ": " + eskiLbl + " → " + yeniLbl + " (" + Helpers.Money(sale.Total) + ")",
                "Ödeme Düzelt", MessageBoxButtons.OK, MessageBoxIcon.Information);
            LoadList();
        }

        /// <summary>
        /// forEdit false voids the sale and reloads the list. forEdit true also moves the items
        /// into the main form's cart and closes this dialog.
        /// </summary>
        private void StartVoid(bool forEdit)
        {
            if (_selected == null) return;
            if (!(Session.CurrentUser?.EffectiveIptal ?? false))
            {
                ThemedBox.Show(this, "Bu işlem için yetkiniz yok. Yönetici, Ayarlar > Kullanıcılar'dan izin verebilir.", "Yetki", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_selected.IsReturn) { ThemedBox.Show(this, "İade fişi iptal edilemez.", "İptal", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (_selected.IsVoided) { ThemedBox.Show(this, "Bu satış zaten iptal edilmiş.", "İptal", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (_selected.RefundedTotal > 0)
            {
                ThemedBox.Show(this, "Bu satışın iadesi var — iptal edilemez.\nKalan kalemler için İADE akışını kullanın.",
                    "İptal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Sale sale;
            try { sale = _sales.GetById(_selected.Id); }
            catch (Exception ex) { ThemedBox.Show(this, "Satış okunamadı:\n" + ex.Message, "İptal", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (sale == null) return;

            // In edit mode the main form is found and its cart checked before any write, so a sale
            // is never voided without a place to load it into.
            MainForm main = null;
            if (forEdit)
            {
                foreach (Form f in Application.OpenForms)
                    if (f is MainForm mf) { main = mf; break; }
                if (main == null)
                {
                    ThemedBox.Show(this, "Ana satış ekranı bulunamadı — düzeltme yapılamıyor.", "Düzelt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (main.CartCount > 0)
                {
                    if (!ConfirmForm.Confirm(this, "Sepet Dolu",
                        "Ana ekrandaki sepette " + main.CartCount + " satır var.\nDüzeltme kalemleri yüklenirken sepet BOŞALTILACAK.\nDevam edilsin mi?"))
                        return;
                }
            }

            var fisTxt = "Fiş #" + sale.SaleNo + " — " + Helpers.Money(sale.Total);
            // Both texts describe the void; edit mode adds the line about loading the items into
            // the cart.
            var mesaj = forEdit
                ? fisTxt + "\n\nSatış silinmez, İPTAL işaretlenir; ciro/raporlardan düşer,\nstok geri yüklenir." +
                  "\nKalemler düzeltme için ana sepete yüklenecek."
                : fisTxt + "\n\nSatış silinmez, İPTAL işaretlenir; ciro/raporlardan düşer,\nstok geri yüklenir.";
            if (!ConfirmForm.Confirm(this, forEdit ? "Satışı Düzelt" : "Satışı İptal Et", mesaj)) return;

            // The void is recorded under the signed-in user's name, or "-" when there is none.
            try { _sales.Void(_selected.Id, Session.CurrentUser?.Ad ?? "-"); }
            catch (Exception ex) { ThemedBox.Show(this, "Satış iptal edilemedi:\n" + ex.Message, "İptal", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            EsnafKasa.Data.Audit.Log(forEdit ? "satis-duzelt" : "satis-iptal",
                "Satış #" + sale.SaleNo + " (" + Helpers.Money(sale.Total) + ") iptal edildi" + (forEdit ? " — düzeltme için sepete yüklendi" : ""), null);

            // Satışın veresiye kısmı varsa müşterinin cari borcundan otomatik düş — kasaya DOKUNMA.
            decimal cariBorc = 0M;
            // Account sales reverse the full total, Split sales reverse the veresiye amount from
            // the breakdown, and other types reverse nothing. Amounts of 0.005 or less are
            // ignored, and the posted value is rounded to 2 decimals.
            if (sale.PaymentType == PaymentType.Account) cariBorc = sale.Total;
            else if (sale.PaymentType == PaymentType.Split) cariBorc = ParseBreakdownVeresiye(sale.PaymentBreakdown);
            if (cariBorc > 0.005M)
            {
                // The customer id is taken from the sale first, with a lookup by sale id as
                // fallback. A failed ledger write leaves the void in place and shows a warning.
                long? cid = sale.CustomerId;
                if (cid == null) { try { cid = _customers.FindCustomerIdBySale(sale.Id); } catch { cid = null; } }
                if (cid != null)
                {
                    try { _customers.AddTransaction(cid.Value, CustomerTxnType.Tahsilat, Math.Round(cariBorc, 2), sale.Id, "Satış iptal (#" + sale.SaleNo + ")"); }
                    catch (Exception exAcct)
                    {
                        ThemedBox.Show(this, "DİKKAT: Satış iptal edildi ancak cari borç GERİ ALINAMADI.\nLütfen cari ekranından elle tahsilat girin.\n\n" + exAcct.Message,
                            "İptal — Veresiye", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    ThemedBox.Show(this, "DİKKAT: Bu veresiye satışın bağlı olduğu cari bulunamadı.\nSatış iptal edildi; cari tahsilatı elle girmeniz gerekebilir.",
                        "İptal — Veresiye", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            if (forEdit)
            {
                // The sale has already been voided at this point. Its items go to the main cart,
                // and the dialog closes with OK.
                main.LoadSaleForEdit(sale);
                this.DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                ThemedBox.Show(this, "Satış iptal edildi.\n" + fisTxt + "\nStok geri yüklendi; ciro/raporlardan düştü.",
                    "İptal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                LoadList();
            }
        }

        // Ödeme dökümünden "veresiye" tutarını çeker; bulunamazsa 0.
        private static decimal ParseBreakdownVeresiye(string breakdown)
        {
            // Null or empty input gives 0, and so does any text without a match or with an
            // unparsable number.
            if (string.IsNullOrEmpty(breakdown)) return 0M;
            try
            {
                // Reads the first number after "veresiye": in the text. Example:
                // {"nakit":50,"veresiye":150.5} gives 150.5. Only unsigned digits with an optional
                // dot fraction match, parsed with the invariant culture.
                var m = System.Text.RegularExpressions.Regex.Match(breakdown, "\"veresiye\"\\s*:\\s*([0-9]+(?:\\.[0-9]+)?)");
                decimal v;
                if (m.Success && decimal.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out v))
                    return v;
            }
            catch { }
            return 0M;
        }

        private Font _strikeFont;
        /// <summary>
        /// Releases the shared strikeout font when the form closes, then runs the base handling.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_strikeFont != null) { _strikeFont.Dispose(); _strikeFont = null; }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Shape of one bound sales row. Property names become column headers, and Id is hidden
        /// after binding.
        /// </summary>
        private class SaleRow
        {
            public long Id { get; set; }
            public string Tarih { get; set; }
            public string FisNo { get; set; }
            public string Tutar { get; set; }
            public string Odeme { get; set; }
            public string Durum { get; set; }
        }
    }
}
