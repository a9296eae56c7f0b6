/*
 * Lists product categories with their product counts and lets the user add, rename and delete them
 * through a CategoryRepository. After every change, LoadList re-reads all categories into _items
 * and rebuilds the list box in the same order, so list row i always shows _items[i]; Selected
 * depends on that pairing. Adding and renaming get their text from the modal PromptText dialog.
 * Deleting a category that still holds products first calls AskMoveTarget, which picks where those
 * products go, with an empty string meaning no category.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    public class CategoryManagerForm : Form
    {
        ListBox _list;
        readonly CategoryRepository _repo = new CategoryRepository();
        /// <summary>
        /// Snapshot of the categories from the last LoadList, parallel to the list rows and
        /// replaced on each reload.
        /// </summary>
        List<CategoryItem> _items = new List<CategoryItem>();

        public CategoryManagerForm()
        {
            Text = "Kategori Yönetimi";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false;
            BackColor = Theme.LightBg;

            // Clamps the window to the working area less 8 pixels: a 1024x560 working area gives a
            // 720x552 form instead of 720x680.
            var wa = Screen.PrimaryScreen.WorkingArea;
            Width = Math.Min(720, wa.Width - 8);
            Height = Math.Min(680, wa.Height - 8);

            // BuildUi must run first because LoadList fills the _list control that BuildUi
            // creates.
            BuildUi();
            LoadList();
        }

        void BuildUi()
        {
            _list = new ListBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 16),
                IntegralHeight = false,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Double-clicking a row starts the same rename flow as the rename button.
            _list.DoubleClick += (s, e) => RenameSelected();

            // Bottom action bar
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 78, Padding = new Padding(10) };
            var btnAdd = MakeBtn("Yeni Kategori", Theme.PayCash);
            var btnRename = MakeBtn("Yeniden Adlandır", Theme.NeutralBtn);
            var btnDelete = MakeBtn("Sil", Theme.Danger);
            var btnClose = MakeBtn("Kapat", Theme.NeutralBtn);

            btnAdd.Dock = DockStyle.Left; btnAdd.Width = 170;
            btnRename.Dock = DockStyle.Left; btnRename.Width = 190; btnRename.Margin = new Padding(8, 0, 0, 0);
            btnDelete.Dock = DockStyle.Left; btnDelete.Width = 120; btnDelete.Margin = new Padding(8, 0, 0, 0);
            btnClose.Dock = DockStyle.Right; btnClose.Width = 130;

            btnAdd.Click += (s, e) => AddNew();
            btnRename.Click += (s, e) => RenameSelected();
            btnDelete.Click += (s, e) => DeleteSelected();
            btnClose.Click += (s, e) => Close();

            // Docked controls are laid out from the last added to the first, so btnAdd, added
            // last, takes the leftmost slot, rename and delete follow it, and btnClose sits at the
            // right edge.
            bottom.Controls.Add(btnClose);
            bottom.Controls.Add(btnDelete);
            bottom.Controls.Add(btnRename);
            bottom.Controls.Add(btnAdd);

            var hint = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 30,
                Text = "Yeniden adlandırınca o kategorideki tüm ürünler güncellenir. Silerken ürünler kaybolmaz.",
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.LightText,
                Font = new Font("Segoe UI", 9)
            };

            var host = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = Theme.LightBg
            };
            // The fixed rows match the heights of the title, hint and button bar (50, 30 and 78),
            // and the percent row gives the list all the remaining height.
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));

            var title = new Label
            {
                Text = "Kategori Yönetimi",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Theme.DarkBg,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                Padding = new Padding(14, 0, 0, 0)
            };

            // Inside the TableLayoutPanel each child fills its cell, so the earlier Bottom docking
            // of hint and bottom is replaced and the row styles decide their heights.
            _list.Dock = DockStyle.Fill;
            hint.Dock = DockStyle.Fill;
            bottom.Dock = DockStyle.Fill;

            host.Controls.Add(title, 0, 0);
            host.Controls.Add(_list, 0, 1);
            host.Controls.Add(hint, 0, 2);
            host.Controls.Add(bottom, 0, 3);

            Controls.Add(host);
        }

        static Button MakeBtn(string text, Color back)
        {
            return new Button
            {
                Text = text,
                Height = 58,
                BackColor = back,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                FlatAppearance = { BorderSize = 0 }
            };
        }

        void LoadList()
        {
            // Each row shows the name followed by the product count, so a category with 3 products
            // shows as its name, three spaces and "(3 ürün)"; because of that suffix, rows are
            // matched back by index rather than by text.
            _items = _repo.All();
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var it in _items)
                _list.Items.Add(it.Name + "   (" + it.ProductCount + " ürün)");
            _list.EndUpdate();
        }

        CategoryItem Selected()
        {
            // SelectedIndex is -1 when nothing is selected, and the upper bound guards against the
            // list and _items being out of step; either case returns null, which callers treat as
            // no selection.
            int i = _list.SelectedIndex;
            if (i < 0 || i >= _items.Count) return null;
            return _items[i];
        }

        void AddNew()
        {
            var name = PromptText("Yeni Kategori", "Kategori adı:", "");
            // PromptText returns null on cancel, and a name that is empty after trimming is
            // dropped without a message.
            if (name == null) return;
            name = name.Trim();
            if (name.Length == 0) return;
            if (_repo.Exists(name))
            {
                ThemedBox.Show(this, "\"" + name + "\" zaten var.", "Kategori", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _repo.Add(name);
            LoadList();
            // Clearing the list during the reload drops the selection, so the new category is
            // selected again by name.
            SelectByName(name);
        }

        void RenameSelected()
        {
            var sel = Selected();
            if (sel == null)
            {
                ThemedBox.Show(this, "Önce bir kategori seçin.", "Kategori");
                return;
            }
            var name = PromptText("Yeniden Adlandır", "Yeni ad:", sel.Name);
            if (name == null) return;
            name = name.Trim();
            // Equals here is ordinal and case-sensitive, so an unchanged name returns without a
            // repository call, while a change of letter case alone goes on to the duplicate check.
            if (name.Length == 0 || name.Equals(sel.Name)) return;
            // The selected category's own Id is passed to Exists along with the new name; a match
            // shows a warning and stops the rename.
            if (_repo.Exists(name, sel.Id))
            {
                ThemedBox.Show(this, "\"" + name + "\" adında başka bir kategori var.", "Kategori", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // On failure the list is not reloaded and keeps its previous rows.
            if (!_repo.Rename(sel.Id, name))
            {
                ThemedBox.Show(this, "Yeniden adlandırılamadı.", "Kategori", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            LoadList();
            SelectByName(name);
        }

        void DeleteSelected()
        {
            var sel = Selected();
            if (sel == null)
            {
                ThemedBox.Show(this, "Önce bir kategori seçin.", "Kategori");
                return;
            }

            // An empty category needs only a yes/no confirmation and is deleted without a move
            // target.
            if (sel.ProductCount == 0)
            {
                if (ThemedBox.Show(this, "\"" + sel.Name + "\" kategorisi silinsin mi?", "Kategori Sil",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                _repo.Delete(sel.Id);
                LoadList();
                return;
            }

            string target;
            // Cancelling the move dialog abandons the delete. On success, target holds either a
            // remaining category's name or an empty string for no category.
            if (!AskMoveTarget(sel, out target)) return;

            // The label is for display only; the empty string itself is what is passed to the
            // repository.
            string targetLabel = string.IsNullOrEmpty(target) ? "Kategorisiz (Diğer)" : target;
            var confirm = ThemedBox.Show(this,
                "\"" + sel.Name + "\" silinecek.\n" +
                sel.ProductCount + " ürün \"" + targetLabel + "\" içine taşınacak.\n\nDevam edilsin mi?",
                "Kategori Sil", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            _repo.Delete(sel.Id, target);
            LoadList();
        }

        /// <summary>
        /// Asks which category (or Uncategorized) the products of a
        /// non-empty category should move into. Returns false if cancelled.
        /// </summary>
        bool AskMoveTarget(CategoryItem deleting, out string target)
        {
            // The out parameter gets a value before the dialog so it is set on the cancel path
            // too.
            target = "";
            using (var dlg = new Form())
            {
                dlg.Text = "Ürünleri Taşı";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MinimizeBox = false; dlg.MaximizeBox = false;
                dlg.BackColor = Theme.LightBg;
                dlg.Width = 520; dlg.Height = 520;

                var lbl = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 60,
                    Text = "\"" + deleting.Name + "\" içindeki " + deleting.ProductCount + " ürün nereye taşınsın?",
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(12, 0, 12, 0),
                    Font = new Font("Segoe UI", 11, FontStyle.Bold)
                };

                var list = new ListBox
                {
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", 15),
                    IntegralHeight = false
                };
                // Row 0 is the no-category choice, so names lists the other categories shifted by
                // one row. Deleting B from A, B, C gives rows [no category, A, C] and names [A,
                // C].
                list.Items.Add("(Kategorisiz / Diğer)");
                var names = new List<string>();
                foreach (var it in _items)
                {
                    if (it.Id == deleting.Id) continue;
                    list.Items.Add(it.Name);
                    names.Add(it.Name);
                }
                // Preselecting row 0 makes no category the default when the user just presses OK
                // or Enter.
                list.SelectedIndex = 0;

                var bottom = new Panel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(10) };
                var ok = MakeBtn("Taşı ve Sil", Theme.Danger);
                var cancel = MakeBtn("Vazgeç", Theme.NeutralBtn);
                ok.Dock = DockStyle.Right; ok.Width = 180;
                cancel.Dock = DockStyle.Right; cancel.Width = 130; cancel.Margin = new Padding(0, 0, 8, 0);
                // A click on a button with a DialogResult closes the modal dialog with that
                // result, and AcceptButton and CancelButton map Enter and Esc to these buttons.
                ok.DialogResult = DialogResult.OK;
                cancel.DialogResult = DialogResult.Cancel;
                bottom.Controls.Add(ok);
                bottom.Controls.Add(cancel);

                // The fill-docked list is added first so it is laid out last and gets only the
                // space between the top label and the bottom bar.
                dlg.Controls.Add(list);
                dlg.Controls.Add(lbl);
                dlg.Controls.Add(bottom);
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;

                if (dlg.ShowDialog(this) != DialogResult.OK) return false;

                int idx = list.SelectedIndex;
                // In the A, B, C example, row 2 gives names[1], which is C. Row 0, or -1 when
                // nothing is selected, gives an empty string.
                target = idx <= 0 ? "" : names[idx - 1];
                return true;
            }
        }

        /// <summary>Simple text input dialog using the on-screen touch keyboard.</summary>
        string PromptText(string title, string prompt, string initial)
        {
            // Returns the text exactly as typed when OK is chosen, and null on cancel or when the
            // window is closed; callers trim and validate it.
            using (var dlg = new Form())
            {
                dlg.Text = title;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MinimizeBox = false; dlg.MaximizeBox = false;
                dlg.BackColor = Theme.LightBg;
                dlg.Width = 480; dlg.Height = 230;

                var lbl = new Label
                {
                    Dock = DockStyle.Top, Height = 44,
                    Text = prompt,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(14, 0, 14, 0),
                    Font = new Font("Segoe UI", 11)
                };
                var box = new TextBox
                {
                    Dock = DockStyle.Top,
                    Font = new Font("Segoe UI", 16),
                    Text = initial ?? "",
                    Margin = new Padding(14)
                };
                var boxHost = new Panel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(14, 4, 14, 4) };
                boxHost.Controls.Add(box);
                box.Dock = DockStyle.Fill;

                // Touch keyboard for the text box
                TouchKeyboard.Attach(box, TouchKeyMode.Full);

                var bottom = new Panel { Dock = DockStyle.Bottom, Height = 68, Padding = new Padding(10) };
                var ok = MakeBtn("Tamam", Theme.PayCash);
                var cancel = MakeBtn("Vazgeç", Theme.NeutralBtn);
                ok.Dock = DockStyle.Right; ok.Width = 150;
                cancel.Dock = DockStyle.Right; cancel.Width = 120; cancel.Margin = new Padding(0, 0, 8, 0);
                ok.DialogResult = DialogResult.OK;
                cancel.DialogResult = DialogResult.Cancel;
                bottom.Controls.Add(ok);
                bottom.Controls.Add(cancel);

                dlg.Controls.Add(boxHost);
                dlg.Controls.Add(lbl);
                dlg.Controls.Add(bottom);
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;

                box.Select();
                // Moves the caret to the end of the initial text, so editing an existing name
                // continues after it.
                box.SelectionStart = box.TextLength;

                return dlg.ShowDialog(this) == DialogResult.OK ? box.Text : null;
            }
        }

        void SelectByName(string name)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                // Matching uses ordinal rules, ignores case and stops at the first hit; when no
                // name matches, the list is left without a selection.
                if (string.Equals(_items[i].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    _list.SelectedIndex = i;
                    return;
                }
            }
        }
    }
}
