/*
 * Fetches a product list from an online catalog, shows it as a checkable grid, and writes the
 * checked items into the local product store. The constructor picks one of three loaders to run
 * when the form is first shown: the public standard catalog, the demo list, or the regular list;
 * the top-bar buttons can start the standard or regular loaders again later. Each loader replaces
 * _items and rebuilds the grid through RefillGrid, and each row's Tag keeps its OnlineProduct so
 * ImportSelected can read the checked rows back. ImportSelected either replaces the demo products
 * or matches each item against local products by online id, barcode and name, updating matches and
 * inserting the rest. SetBusy wraps every load to lock the controls while a request runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Models;
using EsnafKasa.Online;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// Sets DialogResult to OK after any import run that reaches its summary message, even if every
    /// item failed; closing through Kapat does not set it.
    /// </summary>
    public class CatalogImportForm : Form
    {
        /// <summary>
        /// Serves all three catalog fetches, every image download, and the IsConfigured and
        /// IsDemoMode checks.
        /// </summary>
        private readonly BrarizoApiClient _api = new BrarizoApiClient();
        /// <summary>
        /// ImportSelected reads, inserts, updates, sets images on and deletes demo products through
        /// this store.
        /// </summary>
        private readonly ProductRepository _repo = new ProductRepository();

        private DataGridView _grid;
        private Button _btnStandart, _btnReload, _btnSelectAll, _btnSelectNone, _btnImport, _btnClose;
        private Label _lblStatus;

        /// <summary>
        /// Each loader replaces this list and each error clears it. Grid rows hold these same
        /// objects in their Tag, so the list and the grid are always refilled together.
        /// </summary>
        private List<OnlineProduct> _items = new List<OnlineProduct>();
        // true ise DEMO modu: onceki demo urunleri silinir, secilenler eklenir.
        private bool _demoImport = false;
        /// <summary>
        /// Stops a second ImportSelected run while one is still awaiting downloads; the finally
        /// block resets it.
        /// </summary>
        private bool _importing = false;
        // true ise STANDART katalog modu: butun cesitler indirilir.
        private readonly bool _standardMode = false;
        // Görsel (fotoğraf) grant'li mi — izin yoksa standart indirme yalnız LİSTE alır.
        private readonly bool _imagesAllowed;

        /// <summary>
        /// With standardCatalogMode true the public standard catalog loads on Shown; otherwise the
        /// demo or regular list does. Loading waits for Shown so the window and its status text are
        /// visible before the awaited fetch begins.
        /// </summary>
        public CatalogImportForm(bool standardCatalogMode = false)
        {
            _standardMode = standardCatalogMode;
            // Read once here; later license changes are not seen while the form is open.
            _imagesAllowed = Services.Licensing.LicenseManager.IsValid;
            Text = standardCatalogMode
                ? "Standart Katalog İndir"
                : "Brarizo Tezgâhından Ürün İçe Aktar";
            // Ekrana sigan boyut
            Rectangle wa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            // Caps the size at 880 x 600 but shrinks to the working area minus 8 px; a 1024 x 560
            // working area gives 880 x 552.
            Width = Math.Min(880, wa.Width - 8);
            Height = Math.Min(600, wa.Height - 8);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 11f);
            BackColor = UI.Theme.LightBg;
            ForeColor = UI.Theme.LightText;
            MinimizeBox = false;
            MaximizeBox = false;

            BuildUi();

            if (_standardMode)
            {
                // The reload button would switch to the regular list, so it is hidden in standard
                // mode.
                if (_btnReload != null) _btnReload.Visible = false;
                Shown += async (s, e) => await LoadStandartKatalogPublic();
            }
            else
            {
                // Only the title and button text change here; LoadCatalog itself checks IsDemoMode
                // and fetches the demo list.
                if (_api.IsDemoMode)
                {
                    Text = "DEMO — Örnek Satıcı Ürünlerini İçe Aktar";
                    if (_btnReload != null) _btnReload.Text = "Demo Ürünleri";
                }
                Shown += async (s, e) => await LoadCatalog();
            }
        }

        /// <summary>
        /// Builds the top bar, the bottom bar and the grid, and wires each button to its loader,
        /// SetAllChecks, ImportSelected or Close.
        /// </summary>
        private void BuildUi()
        {
            var topBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 56,
                Padding = new Padding(8),
                BackColor = UI.Theme.LightBg,
            };

            _btnStandart = new Button
            {
                Text = "Standart Katalog (Tüm Çeşitler)",
                Width = 220,
                Height = 44,
                Location = new Point(8, 6),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold)
            };
            UI.Theme.StyleFlatButton(_btnStandart, UI.Theme.PayCash, Color.White, UI.Theme.Lighten(UI.Theme.PayCash, .15f), 1);
            UI.Theme.MakeRounded(_btnStandart, 8);
            // Runs LoadStandartKatalog, which needs API configuration, not the public loader used
            // on Shown in standard mode.
            _btnStandart.Click += async (s, e) => await LoadStandartKatalog();

            _btnReload = new Button
            {
                Text = "Bu Tezgah",
                Width = 110,
                Height = 44,
                Location = new Point(236, 6),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold)
            };
            UI.Theme.StyleFlatButton(_btnReload, UI.Theme.DarkPanel, UI.Theme.TextPrimary, UI.Theme.DarkLine, 1);
            UI.Theme.MakeRounded(_btnReload, 8);
            _btnReload.Click += async (s, e) => await LoadCatalog();

            _btnSelectAll = new Button
            {
                Text = "Tümünü Seç",
                Width = 120,
                Height = 44,
                Location = new Point(354, 6),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold)
            };
            UI.Theme.StyleFlatButton(_btnSelectAll, UI.Theme.DarkPanel, UI.Theme.TextPrimary, UI.Theme.DarkLine, 1);
            UI.Theme.MakeRounded(_btnSelectAll, 8);
            _btnSelectAll.Click += (s, e) => SetAllChecks(true);

            _btnSelectNone = new Button
            {
                Text = "Hiçbirini Seçme",
                Width = 150,
                Height = 44,
                Location = new Point(482, 6),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold)
            };
            UI.Theme.StyleFlatButton(_btnSelectNone, UI.Theme.DarkPanel, UI.Theme.TextPrimary, UI.Theme.DarkLine, 1);
            UI.Theme.MakeRounded(_btnSelectNone, 8);
            _btnSelectNone.Click += (s, e) => SetAllChecks(false);

            _lblStatus = new Label
            {
                Text = "Yükleniyor...",
                AutoSize = false,
                Width = 300,
                Height = 36,
                Location = new Point(644, 10),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.Gray
            };

            topBar.Controls.AddRange(new Control[] { _btnStandart, _btnReload, _btnSelectAll, _btnSelectNone, _lblStatus });
            Controls.Add(topBar);

            var bottomBar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                Padding = new Padding(8),
                BackColor = UI.Theme.LightBg,
            };

            _btnImport = new Button
            {
                Text = "Seçilenleri Aktar",
                Width = 200,
                Height = 44,
                Location = new Point(8, 8),
                Font = new Font("Segoe UI", 11f, FontStyle.Bold)
            };
            UI.Theme.StyleFlatButton(_btnImport, UI.Theme.PayCash, Color.White, UI.Theme.PayCash, 0);
            UI.Theme.MakeRounded(_btnImport, 10);
            _btnImport.Click += async (s, e) => await ImportSelected();

            _btnClose = new Button
            {
                Text = "Kapat",
                Width = 120,
                Height = 44,
                Location = new Point(220, 8),
                Font = new Font("Segoe UI", 11f, FontStyle.Bold)
            };
            UI.Theme.StyleFlatButton(_btnClose, UI.Theme.CloseGray, Color.White, UI.Theme.CloseGray, 0);
            UI.Theme.MakeRounded(_btnClose, 10);
            _btnClose.Click += (s, e) => Close();

            bottomBar.Controls.AddRange(new Control[] { _btnImport, _btnClose });
            Controls.Add(bottomBar);

            // Every column but the checkbox column is read-only, so choosing items works through
            // checks, not through row selection.
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            };
            UI.Theme.StyleGrid(_grid);

            _grid.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "Sec",
                HeaderText = "Seç",
                Width = 50,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Urun", HeaderText = "Ürün", FillWeight = 32, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Kategori", HeaderText = "Kategori", FillWeight = 18, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Birim", HeaderText = "Birim", FillWeight = 10, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Fiyat", HeaderText = "Fiyat", FillWeight = 12, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Barkod", HeaderText = "Barkod", FillWeight = 16, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Stok", HeaderText = "Stok", FillWeight = 12, ReadOnly = true });

            // A checkbox click leaves the cell in edit mode with the new value uncommitted;
            // EndEdit commits it so Value matches the click at once, and ImportSelected reads
            // Value.
            _grid.CellContentClick += (s, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == 0) _grid.EndEdit(); };

            Controls.Add(_grid);
            // Docking is applied from the back of the z-order, so index 0 docks the grid last and
            // it fills only the space left between the two bars.
            Controls.SetChildIndex(_grid, 0);
        }

        /// <summary>
        /// Sets _demoImport from the API mode before fetching, which later picks the branch
        /// ImportSelected takes.
        /// </summary>
        private async Task LoadCatalog()
        {
            SetBusy(true, "Brarizo'dan yukleniyor...");
            try
            {
                // Without configuration nothing is fetched, and the list and grid are emptied so
                // an earlier result cannot be imported; the finally block still runs and reapplies
                // the same status.
                if (!_api.IsConfigured)
                {
                    SetBusy(false, "API ayarli degil. Ana ekrandaki AYARLAR'dan token girin.");
                    _items.Clear();
                    _grid.Rows.Clear();
                    return;
                }

                if (_api.IsDemoMode)
                {
                    _demoImport = true;
                    _items = await _api.GetDemoProductsAsync();
                    RefillGrid();
                    _lblStatus.Text = string.Format(
                        "{0} DEMO ürün (Örnek Satıcı) listelendi — 'Tümünü Seç' + 'İçe Aktar' ile deneyin.",
                        _items.Count);
                }
                else
                {
                    _demoImport = false;
                    _items = await _api.GetTezgahProductsAsync();
                    RefillGrid();
                    _lblStatus.Text = string.Format("{0} urun listelendi.", _items.Count);
                }
            }
            catch (Exception ex)
            {
                _items.Clear();
                _grid.Rows.Clear();
                _lblStatus.Text = "Hata: " + ShortMsg(ex);
                ThemedBox.Show("Katalog cekilemedi:\n" + ex.Message,
                    "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Passes the current label text, so a message set in try or catch stays shown
                // while the controls unlock.
                SetBusy(false, _lblStatus.Text);
            }
        }

        /// <summary>
        /// Follows the same steps as LoadCatalog for the configured standard catalog, and always
        /// clears the demo flag so import takes the matching branch.
        /// </summary>
        private async Task LoadStandartKatalog()
        {
            SetBusy(true, "Standart katalog y\u00fckleniyor (t\u00fcm \u00e7e\u015fitler)...");
            try
            {
                if (!_api.IsConfigured)
                {
                    SetBusy(false, "API ayarli degil. Ana ekrandaki AYARLAR'dan token girin.");
                    _items.Clear();
                    _grid.Rows.Clear();
                    return;
                }
                _demoImport = false;
                _items = await _api.GetStandartKatalogAsync();
                RefillGrid();
                _lblStatus.Text = string.Format("{0} standart \u00e7e\u015fit listelendi (fiyat girilince sat\u0131\u015fta g\u00f6r\u00fcn\u00fcr).", _items.Count);
            }
            catch (Exception ex)
            {
                _items.Clear();
                _grid.Rows.Clear();
                _lblStatus.Text = "Hata: " + ShortMsg(ex);
                ThemedBox.Show("Standart katalog cekilemedi:\n" + ex.Message,
                    "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                SetBusy(false, _lblStatus.Text);
            }
        }

        /// <summary>
        /// Unlike the other two loaders, this one does not check IsConfigured first. Its status
        /// line tells whether images will come down, using the same license flag that
        /// ImportSelected checks in standard mode.
        /// </summary>
        private async Task LoadStandartKatalogPublic()
        {
            SetBusy(true, "Standart katalog indiriliyor (internet)...");
            try
            {
                _demoImport = false;
                _items = await _api.GetStandartKatalogPublicAsync();
                RefillGrid();
                string gorselNot = _imagesAllowed ? "Lisans\u0131l\u0131: liste + g\u00f6rseller inecek." : "Lisanss\u0131z: yaln\u0131z L\u0130STE iner (g\u00f6rseller i\u00e7in ge\u00e7erli lisans gerekli).";
                _lblStatus.Text = string.Format("{0} standart \u00e7e\u015fit listelendi. {1}", _items.Count, gorselNot);
            }
            catch (Exception ex)
            {
                _items.Clear();
                _grid.Rows.Clear();
                _lblStatus.Text = "Hata: " + ShortMsg(ex);
                ThemedBox.Show("Standart katalog indirilemedi (internet gerekli):\n" + ex.Message,
                    "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                SetBusy(false, _lblStatus.Text);
            }
        }

        /// <summary>
        /// Rows start unchecked. Tag keeps the OnlineProduct, so import does not depend on row
        /// order or displayed text; Price and Stock go through Helpers.Qty only for display.
        /// </summary>
        private void RefillGrid()
        {
            _grid.Rows.Clear();
            foreach (var p in _items)
            {
                int idx = _grid.Rows.Add();
                var row = _grid.Rows[idx];
                row.Tag = p;
                row.Cells["Sec"].Value = false;
                row.Cells["Urun"].Value = p.Name;
                row.Cells["Kategori"].Value = p.Category;
                row.Cells["Birim"].Value = p.Unit;
                row.Cells["Fiyat"].Value = Helpers.Qty(p.Price);
                row.Cells["Barkod"].Value = p.Barcode;
                row.Cells["Stok"].Value = Helpers.Qty(p.Stock);
            }
        }

        /// <summary>
        /// Sets the checkbox of every row; EndEdit then commits a cell the user may still be
        /// editing.
        /// </summary>
        private void SetAllChecks(bool value)
        {
            foreach (DataGridViewRow r in _grid.Rows)
                r.Cells["Sec"].Value = value;
            _grid.EndEdit();
        }

        /// <summary>
        /// Collects checked rows, then takes the demo branch or the regular match-and-save branch,
        /// one item at a time, and ends with a summary message.
        /// </summary>
        private async Task ImportSelected()
        {
            var selected = new List<OnlineProduct>();
            for (int i = 0; i < _grid.Rows.Count; i++)
            {
                // A cell never touched may hold a non-bool or null value; anything but a boxed
                // true counts as unchecked.
                bool on = _grid.Rows[i].Cells["Sec"].Value is bool chk && chk;
                if (on && _grid.Rows[i].Tag is OnlineProduct item) selected.Add(item);
            }
            // The empty-selection warning comes before the busy flag, so nothing is locked when it
            // returns.
            if (selected.Count == 0)
            {
                ThemedBox.Show("Once aktarilacak urunleri secin.", "Uyari");
                return;
            }

            if (_importing) return;            // cifte tiklamayi engelle
            _importing = true;
            _btnImport.Enabled = false;

            try
            {
                if (_demoImport)
                {
                    // Demo: once koleksiyonu veritabanindan sil, sonra secilenleri ekle.
                    _repo.DeleteDemo();

                    // Earlier demo products are deleted before any insert, so the result holds
                    // only the items inserted in this run.
                    int demoAdded = 0, demoFailed = 0;
                    var demoErrors = new List<string>();
                    foreach (var op in selected)
                    {
                        try
                        {
                            // The download sits inside the per-item try, so a failed image fetch
                            // counts the item as failed and it is not inserted. Demo items fetch
                            // images regardless of license.
                            var imgBytes = await _api.DownloadImageAsync(op.ImageUrl);
                            var p = MapToProduct(op);
                            // Overrides MapToProduct's IsOnline true and marks the row as demo.
                            p.IsOnline = false;
                            p.IsDemo = true;
                            p.Image = imgBytes;
                            _repo.Insert(p);
                            demoAdded++;
                        }
                        catch (Exception ex)
                        {
                            demoFailed++;
                            demoErrors.Add("- " + op.Name + ": " + ShortMsg(ex));
                        }
                    }
                    string dmsg = string.Format("DEMO aktarım tamamlandı.\n\n  Eklenen : {0}\n  Başarısız: {1}",
                        demoAdded, demoFailed);
                    // Lists at most the first 10 errors, with no marker for more.
                    if (demoFailed > 0) dmsg += "\n\n" + string.Join("\n", demoErrors.Take(10));
                    ThemedBox.Show(dmsg, "Demo İçe Aktarım",
                        MessageBoxButtons.OK,
                        demoAdded > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    // Returning from inside try still runs the finally block, which resets
                    // _importing and re-enables the button.
                    DialogResult = DialogResult.OK;
                    return;
                }

                // Gercek katalog aktarimi: mevcut urunleri yukle ve eslestir.
                var existing = _repo.All(onlyActive: true);
                // Matches are looked up only in the list from _repo.All(onlyActive: true).
                int added = 0, updated = 0, failed = 0;
                var errors = new List<string>();

                foreach (var op in selected)
                {
                    try
                    {
                        // Lisansız standart indirme: YALNIZ LİSTE (ad/kategori/birim) — görsel yok.
                        byte[] imgBytes = (_standardMode && !_imagesAllowed)
                            ? null
                            : await _api.DownloadImageAsync(op.ImageUrl);
                        // The image is fetched before matching, so a failed download fails the
                        // item even when it would only update. It is null only in standard mode
                        // without a license.
                        var match = FindMatch(existing, op);
                        // On a match, name, category, unit, price and stock stay as stored; only
                        // an empty barcode is filled and the online fields are set.
                        if (match != null)
                        {
                            // Ad/kategori/birim dokunma; sadece barkodu ve online bilgileri doldur.
                            if (string.IsNullOrWhiteSpace(match.Barcode) && !string.IsNullOrWhiteSpace(op.Barcode))
                                match.Barcode = op.Barcode.Trim();
                            match.OnlineId = op.Id;
                            match.IsOnline = true;
                            match.IsActive = true;
                            // The image is written separately after Update, and only if the stored
                            // image is missing or empty, so an existing photo is kept.
                            _repo.Update(match);
                            // Gorsel yoksa katalogdan al; varsa ezme.
                            if (imgBytes != null && (_repo.GetImage(match.Id)?.Length ?? 0) == 0)
                                _repo.SetImage(match.Id, imgBytes);
                            updated++;
                        }
                        else
                        {
                            var p = MapToProduct(op);
                            p.Image = imgBytes;            // null (lisanssız) → liste gelir, fotoğraf yok
                            _repo.Insert(p);
                            // Adding the new product to existing lets later selected items with
                            // the same id, barcode or name match it; two selected items sharing a
                            // barcode give one insert and one update.
                            existing.Add(p);
                            added++;
                        }
                    }
                    catch (Exception opEx)
                    {
                        // A failing item does not stop the loop, and items saved before it stay
                        // saved.
                        failed++;
                        errors.Add("- " + op.Name + ": " + ShortMsg(opEx));
                    }
                }

                string msg = string.Format("Aktarim tamamlandi.\n\n  Eklenen     : {0}\n  Guncellenen : {1}\n  Basarisiz   : {2}",
                    added, updated, failed);
                // Shows at most 15 errors, with "..." after them when more failed; 20 failures
                // give 15 lines and the marker.
                if (failed > 0)
                    msg += "\n\nBasarisizlar:\n" + string.Join("\n", errors.Take(15))
                           + (errors.Count > 15 ? "\n..." : "");
                if (_standardMode && !_imagesAllowed)
                    msg += "\n\nNOT: Görseller İNDİRİLMEDİ — görseller için geçerli lisans gerekli.\nListe (ad/kategori/birim) başarıyla eklendi.";

                ThemedBox.Show(msg, "Ice Aktarim",
                    MessageBoxButtons.OK,
                    (added + updated) > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                // Set whether or not anything succeeded; the icon alone shows if at least one item
                // was added or updated.
                DialogResult = DialogResult.OK;
            }
            finally
            {
                // Errors from re-enabling the button are swallowed so the finally block cannot
                // throw.
                _importing = false;
                if (_btnImport != null)
                {
                    try { _btnImport.Enabled = true; } catch { }
                }
            }
        }

        // Eslestirme: OnlineId > barkod > ad
        private static Product FindMatch(List<Product> existing, OnlineProduct op)
        {
            // Tiers run in order: online id with exact case-sensitive equality, then barcode
            // ignoring case but not trimmed, then name trimmed on both sides and ignoring case.
            // Each tier returns the first hit in list order, and a blank field skips its tier;
            // "Elma " matches a stored "elma".
            if (!string.IsNullOrWhiteSpace(op.Id))
            {
                var byOnline = existing.Find(p => p.OnlineId == op.Id);
                if (byOnline != null) return byOnline;
            }
            if (!string.IsNullOrWhiteSpace(op.Barcode))
            {
                var byBarcode = existing.Find(p =>
                    string.Equals(p.Barcode, op.Barcode, StringComparison.OrdinalIgnoreCase));
                if (byBarcode != null) return byBarcode;
            }
            if (!string.IsNullOrWhiteSpace(op.Name))
            {
                var byName = existing.Find(p =>
                    string.Equals(p.Name?.Trim(), op.Name?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (byName != null) return byName;
            }
            return null;
        }

        private static Product MapToProduct(OnlineProduct op)
        {
            // Only "kg" or "kgm" in any case, after trimming, give Weight; null, empty and every
            // other unit give Piece. " KG " gives Weight.
            string u = (op.Unit ?? "").Trim();
            UnitType ut = (u.Equals("kg", StringComparison.OrdinalIgnoreCase) ||
                           u.Equals("kgm", StringComparison.OrdinalIgnoreCase))
                ? UnitType.Weight
                : UnitType.Piece;
            // Blank barcode, PLU and category become null instead of empty strings, and a null
            // name becomes "(adsiz)". Cost and minimum stock start at zero, while price, tax rate
            // and stock are copied.
            return new Product
            {
                Barcode = string.IsNullOrWhiteSpace(op.Barcode) ? null : op.Barcode.Trim(),
                Plu = string.IsNullOrWhiteSpace(op.Plu) ? null : op.Plu.Trim(),
                Name = op.Name?.Trim() ?? "(adsiz)",
                Category = string.IsNullOrWhiteSpace(op.Category) ? null : op.Category.Trim(),
                UnitType = ut,
                Price = op.Price,
                TaxRate = op.TaxRate,
                Stock = op.Stock,
                CostPrice = 0m,
                MinStock = 0m,
                IsActive = true,
                OnlineId = op.Id,
                IsOnline = true,
            };
        }

        private void SetBusy(bool busy, string status)
        {
            // Locks every action control but Kapat, and a null status keeps the current text.
            // DoEvents lets the label and disabled state repaint before the caller's await begins.
            _btnStandart.Enabled = !busy;
            _btnReload.Enabled = !busy;
            _btnImport.Enabled = !busy;
            _btnSelectAll.Enabled = !busy;
            _btnSelectNone.Enabled = !busy;
            _grid.Enabled = !busy;
            _lblStatus.Text = status ?? _lblStatus.Text;
            Application.DoEvents();
        }

        private static string ShortMsg(Exception ex)
        {
            // Prefers the inner exception's message and cuts it to 140 characters plus "...", so a
            // 200-character message becomes 143.
            var msg = ex.InnerException?.Message ?? ex.Message ?? "";
            return msg.Length > 140 ? msg.Substring(0, 140) + "..." : msg;
        }
    }
}
