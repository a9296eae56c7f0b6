/*
 * Lets the user load a delimited text file, assign each of its columns to a product field, preview
 * the result and write it to the product repository. Picking a file or toggling the header box
 * runs ReparseAndBind, which splits the text into records, detects the delimiter, parses the
 * fields and rebuilds one combo box per column. Any combo change re-runs BindPreview. MapRow is
 * the one place that turns a row into a Draft using the current combo selections, and both the
 * preview and DoImport call it, so they report the same errors. DoImport then matches each valid
 * draft against the loaded products and either updates the match or inserts a new product.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Models;
using EsnafKasa.Online;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// Toplu ürün içe aktarım. Herhangi bir CSV seçilir; her sütunun nereye
    /// gideceği (barkod, stok no, ürün adı, fiyat seviyeleri…) kullanıcı tarafından
    /// eşlenir. Barkod veya stok no uyuşan ürün varsa GÜNCELLENİR, yoksa YENİ açılır.
    /// ';' veya ',' ile ayrılmış, UTF-8.
    /// </summary>
    public class BulkImportForm : Form
    {
        // ---------------- Mapping targets ----------------
        private static readonly string[] Targets = BuildTargets();

        /// <summary>
        /// Index 0 is "(Yok)", meaning skip. The fixed fields take indices 1 to 8 and price levels
        /// 1 to 10 take 9 to 18. MapRow, DisplayValue and IndexOf compare against these exact
        /// strings, so renaming a fixed entry here needs the same change there. Because Targets is
        /// static readonly, the level names are read only once, when the class is first used.
        /// </summary>
        private static string[] BuildTargets()
        {
            var list = new List<string> { "(Yok)", "Barkod", "Stok No", "Urun Adi", "Aciklama", "Alis Fiyati", "Kategori", "Birim", "KDV" };
            // The "FiyatN " prefix followed by a space is the format that IndexOfFiyat and
            // FiyatLevel parse.
            for (int i = 1; i <= 10; i++)
            {
                // Ad ne olursa olsun, her seviye için ayrı bir sütun adı
                // üretilir — aksi halde isimleri aynı olan seviyelerden yalnızca
                // sonuncusu kalırdı, gerisi önizlemede yok olurdu.
                list.Add("Fiyat" + i + " (" + PriceLevelSettings.GetName(i) + ")");
            }
            return list.ToArray();
        }

        // ---------------- UI ----------------
        private DataGridView _grid;
        private FlowLayoutPanel _mapPanel;
        private CheckBox _chkHasHeader;
        private Button _btnPick, _btnImport, _btnClose;
        private Label _lblStatus, _lblFile;

        // ---------------- Data ----------------
        private string _filePath;
        /// <summary>
        /// This is only a default; ReparseAndBind overwrites it from the first record of each file.
        /// </summary>
        private char _delimiter = ';';
        private string[] _header;            // first row if "first row is header"; else null
        /// <summary>
        /// Holds only the data rows, with the header row left out when the checkbox is ticked; the
        /// row numbers DoImport reports are positions in this list.
        /// </summary>
        private List<string[]> _rows = new List<string[]>();
        /// <summary>
        /// Width of the widest parsed record, header included, so short rows get empty cells rather
        /// than missing combos.
        /// </summary>
        private int _colCount;
        private ComboBox[] _maps;            // one target selector per CSV column

        private readonly ProductRepository _repo = new ProductRepository();

        public BulkImportForm()
        {
            Text = "CSV'den Toplu Ürün Yükle";
            Width = 1000; Height = 680;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 11f);
            MinimizeBox = false; MaximizeBox = false;
            BackColor = Theme.LightBg;
            ForeColor = Theme.LightText;
            BuildUi();
        }

        private void BuildUi()
        {
            var top = new Panel { Dock = DockStyle.Top, Height = 92, Padding = new Padding(10) };
            _btnPick = new Button { Text = "CSV Dosyası Seç...", Width = 200, Height = 40, Location = new Point(10, 8), BackColor = Color.FromArgb(25, 118, 210), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            _btnPick.Click += (s, e) => PickFile();
            _lblFile = new Label { Text = "Dosya seçilmedi.", AutoSize = false, Width = 740, Height = 24, Location = new Point(222, 16), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.Gray };
            _chkHasHeader = new CheckBox { Text = "İlk satır başlık (sütun adları)", Location = new Point(12, 56), Width = 320, Checked = true };
            // Re-reading the file rebuilds the combos, so any manual mapping choices are replaced
            // by fresh guesses whenever the box is toggled.
            _chkHasHeader.CheckedChanged += (s, e) => { if (_filePath != null) ReparseAndBind(); };
            top.Controls.AddRange(new Control[] { _btnPick, _lblFile, _chkHasHeader });
            Controls.Add(top);

            var grpMap = new GroupBox { Text = "Sütun Eşlemesi (her sütunu hangi alana aktaracağınızı seçin)", Dock = DockStyle.Top, Height = 110, Padding = new Padding(10, 6, 10, 6) };
            _mapPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = true };
            grpMap.Controls.Add(_mapPanel);
            Controls.Add(grpMap);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(10) };
            _btnImport = new Button { Text = "İçe Aktar", Width = 200, Height = 44, Location = new Point(10, 8), BackColor = Theme.PayCash, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Enabled = false };
            _btnImport.Click += (s, e) => DoImport();
            _btnClose = new Button { Text = "Kapat", Width = 120, Height = 44, Location = new Point(220, 8) };
            _btnClose.Click += (s, e) => Close();
            _lblStatus = new Label { Text = "", AutoSize = false, Width = 620, Height = 44, Location = new Point(352, 8), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray };
            bottom.Controls.AddRange(new Control[] { _btnImport, _btnClose, _lblStatus });
            Controls.Add(bottom);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            Theme.StyleGrid(_grid);
            Controls.Add(_grid);
            // Moving the grid to z-order index 0 makes it the last control docked. Its Fill then
            // takes only the space left between the top panels and the bottom panel instead of
            // sliding under them.
            Controls.SetChildIndex(_grid, 0);
        }

        // ---------------- Parse ----------------
        private void PickFile()
        {
            using (var ofd = new OpenFileDialog
            {
                Title = "İçe aktarılacak CSV dosyasını seçin",
                Filter = "CSV dosyaları (*.csv)|*.csv|Tüm dosyalar (*.*)|*.*"
            })
            {
                // Cancelling the dialog keeps the previously loaded file and mapping as they were.
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                _filePath = ofd.FileName;
                _lblFile.Text = _filePath;
                _lblFile.ForeColor = Color.Black;
                ReparseAndBind();
            }
        }

        private void ReparseAndBind()
        {
            try
            {
                // The whole file is read at once as UTF-8. Records are split before fields so that
                // a quoted field containing a newline stays in one record.
                var records = SplitRecords(File.ReadAllText(_filePath, Encoding.UTF8));
                if (records.Count == 0) { SetStatus("Dosya boş.", true); return; }
                // The delimiter is taken from the first record only, whether or not it is a
                // header.
                _delimiter = DetectDelimiter(records[0]);
                var all = records.Select(l => ParseLine(l, _delimiter)).ToList();
                if (_chkHasHeader.Checked)
                {
                    _header = all[0];
                    _rows = all.Skip(1).ToList();
                }
                else
                {
                    _header = null;
                    _rows = all;
                }
                // Max runs over all records, header included; records is non-empty at this point,
                // so Max has something to measure.
                _colCount = all.Max(r => r.Length);
                BuildMappingControls();
                BindPreview();
                // With the header box ticked, a file with a single record gives zero rows, and the
                // import button stays disabled.
                _btnImport.Enabled = _rows.Count > 0;
                SetStatus($"{_rows.Count} satır, {_colCount} sütun. Ayraç: '{_delimiter}'. Eşlemeyi kontrol edip 'İçe Aktar'a basın.", false);
            }
            catch (Exception ex)
            {
                // Any read or parse failure ends here: the status label turns to the warning
                // colour and a dialog repeats the message.
                SetStatus("Dosya okunamadı: " + ex.Message, true);
                ThemedBox.Show("CSV okunamadı:\n" + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void BuildMappingControls()
        {
            _mapPanel.Controls.Clear();
            _maps = new ComboBox[_colCount];
            for (int c = 0; c < _colCount; c++)
            {
                // A blank or missing header cell falls back to a 1-based "Sütun n" label.
                // GuessTarget maps no such label, so these columns start as "(Yok)".
                string colTitle = (_header != null && c < _header.Length && !string.IsNullOrWhiteSpace(_header[c]))
                    ? _header[c].Trim() : ("Sütun " + (c + 1));
                var box = new Panel { Width = 200, Height = 56, Margin = new Padding(4) };
                var lbl = new Label { Text = colTitle, Dock = DockStyle.Top, Height = 22, AutoEllipsis = true, ForeColor = Color.FromArgb(60, 60, 60) };
                var combo = new ComboBox { Dock = DockStyle.Bottom, DropDownStyle = ComboBoxStyle.DropDownList, Width = 196 };
                combo.Items.AddRange(Targets);
                // SelectedIndex is set before the handler is attached, so building N combos does
                // not trigger N preview rebuilds; ReparseAndBind calls BindPreview once
                // afterwards.
                combo.SelectedIndex = GuessTarget(colTitle);
                // Every selection change rebuilds the whole preview grid.
                combo.SelectedIndexChanged += (s, e) => BindPreview();
                _maps[c] = combo;
                box.Controls.Add(combo);
                box.Controls.Add(lbl);
                _mapPanel.Controls.Add(box);
            }
        }

        /// <summary>Best-effort automatic mapping from the CSV column title (per-column, not "last wins").</summary>
        private static int GuessTarget(string title)
        {
            // The dotless ı is folded to i so that Turkish and ASCII spellings match the same
            // keys. Checks run top to bottom and the first hit wins, so their order matters. For
            // example, "Satış Fiyatı" becomes "satiş fiyati", fails every earlier test and lands
            // on Fiyat1 through "satiş" in the last rule.
            string t = (title ?? "").ToLowerInvariant().Replace("ı", "i").Trim();
            if (t.Contains("barkod") || t == "barcode" || t.Contains("barcode")) return IndexOf("Barkod");
            if (t.Contains("stok no") || t == "stokno" || t.Contains("stok kod") || t.Contains("stok_no")) return IndexOf("Stok No");
            if (t.Contains("aciklama") || t.Contains("açiklama")) return IndexOf("Aciklama");
            // The short key "ad" matches any title containing those two letters, so it is tested
            // after the barcode, stock number and description keys.
            if (t.Contains("urun") || t.Contains("ürün") || t.Contains("ad") || t.Contains("isim") || t.Contains("name")) return IndexOf("Urun Adi");
            if (t.Contains("alis") || t.Contains("aliş") || t.Contains("maliyet") || t.Contains("cost")) return IndexOf("Alis Fiyati");
            if (t.Contains("kategori") || t.Contains("grup")) return IndexOf("Kategori");
            if (t.Contains("birim") || t.Contains("unit")) return IndexOf("Birim");
            if (t.Contains("kdv") || t.Contains("vergi") || t.Contains("tax")) return IndexOf("KDV");
            if (t.Contains("perakende")) return IndexOfFiyat(1);
            if (t.Contains("toptan")) return IndexOfFiyat(2);
            if (t.Contains("nakit")) return IndexOfFiyat(3);
            // Counting down from 10 keeps a "fiyat10" title from matching the shorter "fiyat1"
            // key.
            for (int lv = 10; lv >= 1; lv--)
                if (t.Contains("fiyat" + lv) || t.Contains("fiyat " + lv)) return IndexOfFiyat(lv);
            if (t == "fiyat" || t.Contains("satis") || t.Contains("satiş")) return IndexOfFiyat(1);
            return 0;
        }

        private static int IndexOf(string target)
        {
            // Returns 0, the skip entry, when the name is not found.
            for (int i = 0; i < Targets.Length; i++) if (Targets[i] == target) return i;
            return 0;
        }

        /// <summary>Find the "Fiyatn (...)" target for a given level (label may vary by setting).</summary>
        private static int IndexOfFiyat(int lvl)
        {
            // The trailing space stops level 1 from matching "Fiyat10 (...)".
            string prefix = "Fiyat" + lvl + " ";
            for (int i = 0; i < Targets.Length; i++) if (Targets[i].StartsWith(prefix, StringComparison.Ordinal)) return i;
            return 0;
        }

        // ---------------- Mapping + validation ----------------
        /// <summary>Build the preview grid for all non-skipped targets and run full validation.</summary>
        private void BindPreview()
        {
            // Nothing is mapped before the first file is parsed.
            if (_maps == null) return;
            _grid.Columns.Clear();
            _grid.Rows.Clear();
            // The status column always comes first. Target columns are named by their target
            // string, so the cell lookups below can index by that name.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "_Durum", HeaderText = "Durum", FillWeight = 14 });

            // distinct non-skipped targets in column order
            var targets = new List<string>();
            for (int c = 0; c < _maps.Length; c++)
            {
                var t = _maps[c].SelectedItem as string;
                // A target chosen on several columns gets one preview column. MapRow lets the
                // rightmost such column win, even when its cell is empty.
                if (!string.IsNullOrEmpty(t) && t != "(Yok)" && !targets.Contains(t)) targets.Add(t);
            }
            foreach (var t in targets) _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = t, HeaderText = t, FillWeight = 20 });

            int ok = 0, bad = 0;
            // Only the first 300 rows are mapped for display, so the ok and bad counts cover just
            // those rows; DoImport validates every row again itself.
            int limit = Math.Min(_rows.Count, 300);
            for (int r = 0; r < limit; r++)
            {
                var d = MapRow(_rows[r], out string error);
                int i = _grid.Rows.Add();
                var row = _grid.Rows[i];
                if (error == null) { row.Cells["_Durum"].Value = "Tamam"; ok++; }
                else
                {
                    row.Cells["_Durum"].Value = "HATA: " + error;
                    row.DefaultCellStyle.BackColor = Color.FromArgb(255, 235, 235);
                    bad++;
                }
                // Values come from the Draft, so numbers are shown as parsed, not as typed.
                foreach (var tg in targets) row.Cells[tg].Value = DisplayValue(d, tg);
            }
            string more = _rows.Count > limit ? $" (önizlemede ilk {limit})" : "";
            SetStatus($"Önizleme: {ok} geçerli, {bad} hatalı{more}. Hatalı satırlar içe aktarmada ATLANIR.", bad > 0);
        }

        /// <summary>Map one CSV row into a normalized draft using the current mapping. error = null when valid.</summary>
        private Draft MapRow(string[] cells, out string error)
        {
            error = null;
            var d = new Draft();
            for (int c = 0; c < _maps.Length; c++)
            {
                var tg = _maps[c].SelectedItem as string;
                if (string.IsNullOrEmpty(tg) || tg == "(Yok)") continue;
                // Missing cells in a short row are read as empty instead of throwing.
                string raw = c < cells.Length ? (cells[c] ?? "").Trim() : "";

                // Text fields are trimmed and blank ones become null, which ApplyToProduct treats
                // as "leave unchanged".
                if (tg == "Barkod") d.Barcode = NullIfEmpty(raw);
                else if (tg == "Stok No") d.StokNo = NullIfEmpty(raw);
                else if (tg == "Urun Adi") d.Name = NullIfEmpty(raw);
                else if (tg == "Aciklama") d.Aciklama = NullIfEmpty(raw);
                else if (tg == "Kategori") d.Category = NullIfEmpty(raw);
                else if (tg == "Birim") d.Unit = NullIfEmpty(raw);
                else if (tg == "Alis Fiyati") d.Cost = ParseNum(raw, "Alis Fiyati", ref error);
                else if (tg == "KDV") d.Tax = ParseNum(raw, "KDV", ref error);
                else if (tg.StartsWith("Fiyat", StringComparison.Ordinal))
                {
                    int lvl = FiyatLevel(tg);
                    // Level N is stored at Fiyat[N-1]. A target without a level number yields -1
                    // and is ignored.
                    if (lvl >= 1) { d.Fiyat[lvl - 1] = ParseNum(raw, tg, ref error); if (lvl == 1) d.HasFiyat1 = true; }
                }
            }
            // Only the first error is kept, so a missing name is reported only when no numeric
            // error came first.
            if (error == null && string.IsNullOrWhiteSpace(d.Name)) error = "Ürün adı boş";
            return d;
        }

        /// <summary>"Fiyatn (...)" target'ından seviyeyi çıkarır (ad değişken uzunlukta olabildiği için).</summary>
        private static int FiyatLevel(string target)
        {
            // Scans the digits right after "Fiyat": "Fiyat10 (Perakende)" gives the digits "10"
            // and level 10, and no digits gives -1.
            int start = "Fiyat".Length, i = start;
            while (i < target.Length && char.IsDigit(target[i])) i++;
            int lvl;
            return (i > start && int.TryParse(target.Substring(start, i - start), out lvl)) ? lvl : -1;
        }

        private static decimal ParseNum(string raw, string field, ref string error)
        {
            // An empty cell is 0 with no error, and ApplyToProduct later treats 0 as "not
            // provided".
            if (string.IsNullOrWhiteSpace(raw)) return 0m;
            decimal v = Helpers.ParseDecimal(raw);
            // The check only requires at least one digit. "abc" in a KDV column sets "KDV:
            // geçersiz sayı 'abc'", while "12abc" passes with whatever ParseDecimal returns.
            if (!raw.Any(ch => char.IsDigit(ch)) && error == null) error = field + ": geçersiz sayı '" + raw + "'";
            return v;
        }

        private static string DisplayValue(Draft d, string tg)
        {
            if (tg == "Barkod") return d.Barcode;
            if (tg == "Stok No") return d.StokNo;
            if (tg == "Urun Adi") return d.Name;
            if (tg == "Aciklama") return d.Aciklama;
            if (tg == "Kategori") return d.Category;
            if (tg == "Birim") return d.Unit;
            // Numbers are shown through Helpers.Qty, so an empty mapped numeric cell appears as 0.
            if (tg == "Alis Fiyati") return Helpers.Qty(d.Cost);
            if (tg == "KDV") return Helpers.Qty(d.Tax);
            if (tg.StartsWith("Fiyat", StringComparison.Ordinal))
            {
                int lvl = FiyatLevel(tg);
                if (lvl >= 1) return Helpers.Qty(d.Fiyat[lvl - 1]);
            }
            return "";
        }

        // ---------------- Import ----------------
        private void DoImport()
        {
            if (_rows == null || _rows.Count == 0) { SetStatus("Önce bir CSV seçin.", true); return; }
            // Products are loaded once, inactive ones included, so a row can match a deactivated
            // product and reactivate it.
            var existing = _repo.All(onlyActive: false);
            int added = 0, updated = 0, skipped = 0;
            var errors = new List<string>();

            for (int ri = 0; ri < _rows.Count; ri++)
            {
                var d = MapRow(_rows[ri], out string rowError);
                // Invalid rows are counted as skipped and never reach the repository, and only the
                // first 15 messages are kept. Row numbers are 1-based positions among the data
                // rows, so with a header row "Satır 1" is the file's second record.
                if (rowError != null) { skipped++; if (errors.Count < 15) errors.Add($"- Satır {ri + 1}: {rowError}"); continue; }
                try
                {
                    var match = FindMatch(existing, d);
                    if (match != null)
                    {
                        ApplyToProduct(match, d, isNew: false);
                        _repo.Update(match);
                        updated++;
                    }
                    else
                    {
                        var p = new Product { IsActive = true };
                        ApplyToProduct(p, d, isNew: true);
                        // Insert returns the new Id; it is stored so that later matches in this
                        // run refer to the saved record.
                        p.Id = _repo.Insert(p);
                        // Example: two rows carry barcode 123 and no product matches it yet. The
                        // first row inserts a product, and because that product joins existing,
                        // the second row updates it.
                        existing.Add(p); // guard against duplicate new rows later in the same file
                        added++;
                    }
                }
                catch (Exception ex) { skipped++; if (errors.Count < 15) errors.Add($"- Satır {ri + 1}: {ex.Message}"); }
            }

            string msg = $"İçe aktarım tamamlandı.\n\n  Eklenen     : {added}\n  Güncellenen : {updated}\n  Atlanan/Hata: {skipped}";
            // "..." is appended when more rows were skipped than messages were kept.
            if (errors.Count > 0) msg += "\n\nİlk hatalar:\n" + string.Join("\n", errors) + (skipped > errors.Count ? "\n..." : "");
            ThemedBox.Show(msg, "Toplu İçe Aktarım", MessageBoxButtons.OK, (added + updated) > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // Setting DialogResult closes a modal form and tells the caller that something
            // changed; if nothing was added or updated, the form stays open.
            if (added + updated > 0) DialogResult = DialogResult.OK;
        }

        private static Product FindMatch(List<Product> existing, Draft d)
        {
            // Matching order is barcode, then stock number, then trimmed name, all
            // case-insensitive. A later key is tried only when the earlier one is blank or finds
            // nothing, so a row with a new barcode but a known name still updates that product.
            if (!string.IsNullOrWhiteSpace(d.Barcode))
            {
                var p = existing.Find(x => string.Equals(x.Barcode, d.Barcode, StringComparison.OrdinalIgnoreCase));
                if (p != null) return p;
            }
            if (!string.IsNullOrWhiteSpace(d.StokNo))
            {
                var p = existing.Find(x => string.Equals(x.StokNo, d.StokNo, StringComparison.OrdinalIgnoreCase));
                if (p != null) return p;
            }
            // Barkod/stok no ile eşleşme yoksa aynı isimli ürün var mı diye bak.
            if (!string.IsNullOrWhiteSpace(d.Name))
            {
                // Stored names are trimmed before comparing; the draft name was already trimmed by
                // NullIfEmpty.
                var p = existing.Find(x => string.Equals(x.Name?.Trim(), d.Name?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (p != null) return p;
            }
            return null;
        }

        /// <summary>Apply the mapped fields onto a product. Only provided fields are written.</summary>
        private void ApplyToProduct(Product p, Draft d, bool isNew)
        {
            // Null means the cell was empty or unmapped, so the existing value is kept; a new
            // product gets "(adsiz)" instead.
            if (d.Name != null) p.Name = d.Name;
            else if (isNew) p.Name = "(adsiz)";
            if (d.Barcode != null) p.Barcode = d.Barcode;
            if (d.StokNo != null) p.StokNo = d.StokNo;
            if (d.Aciklama != null) p.Aciklama = d.Aciklama;
            if (d.Category != null) p.Category = d.Category;
            // A cost, tax or price of zero is treated as absent, so an import never sets these to
            // 0 and never clears them.
            if (d.Cost != 0) p.CostPrice = d.Cost;
            if (d.Tax != 0) p.TaxRate = d.Tax;
            if (d.Unit != null) p.UnitType = ParseUnit(d.Unit);
            for (int n = 1; n <= 10; n++)
                if (d.Fiyat[n - 1] != 0) p.SetPrice(n, d.Fiyat[n - 1]);
            // Every matched product is also set active.
            p.IsActive = true;
        }

        private static UnitType ParseUnit(string s)
        {
            string u = (s ?? "").Trim().ToLowerInvariant();
            // Only "kg", "k" or text starting with "kilo" gives Weight; anything else, a
            // misspelling included, gives Piece.
            return (u == "kg" || u.StartsWith("kilo") || u == "k") ? UnitType.Weight : UnitType.Piece;
        }

        /// <summary>One CSV row mapped onto product fields.</summary>
        private sealed class Draft
        {
            /// <summary>
            /// A null string field means "not provided" to ApplyToProduct.
            /// </summary>
            public string Barcode, StokNo, Name, Aciklama, Category, Unit;
            public decimal Cost, Tax;
            /// <summary>
            /// Index n holds price level n+1.
            /// </summary>
            public readonly decimal[] Fiyat = new decimal[10];
            public bool HasFiyat1;
        }

        // ---------------- CSV parsing helpers ----------------
        /// <summary>Split file text into logical records (quoted fields may contain newlines).</summary>
        private static List<string> SplitRecords(string text)
        {
            var list = new List<string>();
            var sb = new StringBuilder();
            // Quotes are kept in the record text so ParseLine can still see them. A doubled ""
            // flips the state twice and leaves it unchanged.
            bool inQuotes = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"') { inQuotes = !inQuotes; sb.Append(c); continue; }
                if ((c == '\n' || c == '\r') && !inQuotes)
                {
                    // A CRLF pair is consumed as one line break.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    // Blank lines produce no record, so they never appear as empty rows.
                    if (sb.Length > 0) { list.Add(sb.ToString()); sb.Clear(); }
                    continue;
                }
                sb.Append(c);
            }
            if (sb.Length > 0) list.Add(sb.ToString());
            return list;
        }

        private static char DetectDelimiter(string firstLine)
        {
            // The counts include characters inside quoted fields. A tie, including no separators
            // at all, picks ';', and tab is chosen only when neither ';' nor ',' appears. For
            // example, "Ad;Fiyat,Kdv" has one of each and gives ';'.
            int semis = firstLine.Count(ch => ch == ';');
            int commas = firstLine.Count(ch => ch == ',');
            if (semis == 0 && commas == 0 && firstLine.Count(ch => ch == '\t') > 0) return '\t';
            return semis >= commas ? ';' : ',';
        }

        private static string[] ParseLine(string line, char delim)
        {
            var fields = new List<string>();
            var cur = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuotes)
                {
                    // Inside quotes, a doubled "" yields one literal quote, and a lone quote ends
                    // quoting.
                    if (c == '"') { if (i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; } else inQuotes = false; }
                    else cur.Append(c);
                }
                else
                {
                    // A quote anywhere outside quotes starts quoting, so text after a closing
                    // quote is appended to the same field.
                    if (c == '"') inQuotes = true;
                    else if (c == delim) { fields.Add(cur.ToString()); cur.Clear(); }
                    else cur.Append(c);
                }
            }
            // The last field is always added: "a;b;" yields three fields, the last one empty, and
            // an empty record yields one empty field.
            fields.Add(cur.ToString());
            return fields.ToArray();
        }

        // ---------------- Misc ----------------
        private void SetStatus(string msg, bool warn)
        {
            _lblStatus.Text = msg;
            // When warn is true, the label uses the theme's danger colour.
            _lblStatus.ForeColor = warn ? Theme.Danger : Color.DimGray;
        }

        /// <summary>
        /// The value is returned trimmed, so callers get either null or trimmed, non-blank text.
        /// </summary>
        private static string NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
