/*
 * Provides an on-screen keyboard that types into a WinForms TextBox without taking focus from it.
 * There is one shared instance per TouchKeyMode; Get creates it lazily and recreates it after it
 * has been disposed. Attach, AttachFollow and Toggle wire text boxes to ShowFor and HideFor, which
 * set _target and position the window. Key presses edit _target's Text and caret directly, so
 * typing works while the box keeps focus.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// Uygulama ici kucuk dokunmatik klavye. Her mod icin TEK klavye var.
    /// Baska pencereye gecince eski klavye kapanir, yenisi acilir (ust uste dusmez).
    /// Odaktan cikan alan klavyenin yazdigi alansa klavye gizlenir.
    /// </summary>
    public class TouchKeyboard : Form
    {
        /// <summary>
        /// Shared instances per mode. They are reused across owner forms until disposed.
        /// </summary>
        private static TouchKeyboard _numeric;
        private static TouchKeyboard _full;
        private readonly TouchKeyMode _mode;
        /// <summary>
        /// The text box currently receiving keys. HideFor compares against it, so leaving a box
        /// that is not the target does not hide the keyboard.
        /// </summary>
        private TextBox _target;

        // Form odak calmasin (yoksa butona dokunurken odak kaybolur)
        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            get
            {
                // Together with ShowWithoutActivation and non-selectable buttons, these styles
                // keep a key press from pulling focus out of the target. Losing focus would fire
                // the target's Leave handler and hide the keyboard.
                var cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 | 0x00000080 | 0x00000008;   // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST
                return cp;
            }
        }

        private TouchKeyboard(TouchKeyMode mode)
        {
            _mode = mode;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Theme.DarkPanel;
            Padding = new Padding(6);
            // Buttons inherit this font unless they set their own, as the numeric Kapat key does.
            Font = new Font("Segoe UI", 15, FontStyle.Bold);
            if (mode == TouchKeyMode.Numeric) BuildNumeric();
            else BuildFull();
        }

        public static bool AutoEnabled
        {
            // The keyboard is on unless the touch_keyboard setting equals "0"; "1" is passed as
            // the fallback value.
            get { return Online.AppSettings.Get("touch_keyboard", "1") != "0"; }
        }

        /// <summary>Alana DOKUNULUNCA klavye gosterilir, alan odagi kaybedince gizlenir.</summary>
        public static void Attach(TextBox tb, TouchKeyMode mode)
        {
            if (tb == null) return;
            // Uses MouseDown rather than Enter, so the keyboard opens only on a touch or click,
            // not when focus arrives by tabbing.
            tb.MouseDown += (s, e) => { if (AutoEnabled) ShowFor(tb, mode); };
            tb.Leave += (s, e) => HideFor(tb, mode);
        }

        /// <summary>Klavye ZATEN aciksa, hangi alana odaklanilirsa oraya ATAR (kapanip acilma olmaz).</summary>
        public static void AttachFollow(TextBox tb, TouchKeyMode mode)
        {
            if (tb == null) return;
            // Only retargets a keyboard that is already visible for this mode; it never opens one.
            tb.Enter += (s, e) =>
            {
                var k = mode == TouchKeyMode.Numeric ? _numeric : _full;
                if (k != null && !k.IsDisposed && k.Visible) ShowFor(tb, mode);
            };
        }

        /// <summary>Dokunmatik butonu icin: ac/kapat</summary>
        public static void Toggle(TextBox tb, TouchKeyMode mode)
        {
            if (tb == null) return;
            var k = Get(mode);
            // A second press from the same box hides the keyboard; a press from a different box
            // retargets it instead.
            if (k.Visible && ReferenceEquals(k._target, tb)) { k.Hide(); return; }
            ShowFor(tb, mode);
            // Focus returns to the box with the caret at the end, so typed keys are appended.
            try { tb.Focus(); tb.SelectionStart = tb.TextLength; } catch { }
        }

        /// <summary>
        /// Lazily creates the instance for the mode, and replaces it when the held one has been
        /// disposed.
        /// </summary>
        private static TouchKeyboard Get(TouchKeyMode mode)
        {
            if (mode == TouchKeyMode.Numeric)
            {
                if (_numeric == null || _numeric.IsDisposed) _numeric = new TouchKeyboard(mode);
                return _numeric;
            }
            if (_full == null || _full.IsDisposed) _full = new TouchKeyboard(mode);
            return _full;
        }

        private static void ShowFor(TextBox tb, TouchKeyMode mode)
        {
            var k = Get(mode);          // ayni modun paylasimli klavyesi
            var f = tb.FindForm();
            // A box that is not on a form has no window to own the keyboard, so nothing is shown.
            if (f == null) return;
            // Tek klavye: baska pencereye aitse once eski klavyeyi kapat
            if (k.Visible && !ReferenceEquals(k.Owner, f)) k.Hide();
            k._target = tb;
            if (!k.Visible)
            {
                k.Owner = f;            // sahip pencerenin ustunde kalir
                k.PositionNear(tb);
                k.Show();
            }
            else
            {
                k.PositionNear(tb);     // zaten acik: yeni alanin yanina tasi, en ustte olsun
                k.BringToFront();
            }
        }

        private static void HideFor(TextBox tb, TouchKeyMode mode)
        {
            var k = mode == TouchKeyMode.Numeric ? _numeric : _full;
            if (k != null && ReferenceEquals(k._target, tb)) k.Hide();
        }

        /// <summary>
        /// Places the keyboard 4 pixels below the box and shifts it left to stay on screen. If it
        /// would run off the bottom, it goes 4 pixels above the box, or is pinned to the screen
        /// bottom when there is no room above either. Example on a 1024x768 screen: a box at
        /// (900,650) with height 46 and the 252x340 pad gives x = 1024-252-4 = 768; y = 700
        /// overflows, so y = 650-340-4 = 306.
        /// </summary>
        private void PositionNear(TextBox tb)
        {
            var scr = Screen.FromControl(tb).Bounds;
            var p = tb.PointToScreen(new Point(0, tb.Height + 4));
            int x = p.X, y = p.Y;
            if (x + Width > scr.Right) x = scr.Right - Width - 4;
            if (x < scr.Left + 4) x = scr.Left + 4;
            if (y + Height > scr.Bottom)
            {
                int up = tb.PointToScreen(Point.Empty).Y - Height - 4;
                y = up >= scr.Top ? up : scr.Bottom - Height - 4;
            }
            Location = new Point(x, y);
        }

        // ---------------- Yazma ----------------
        private void Insert(string ch)
        {
            // Replaces any selection with ch and leaves the caret just after it. For example, text
            // "12,5" with the caret at 2 and "0" pressed gives "120,5" with the caret at 3.
            var tb = _target;
            if (tb == null || tb.IsDisposed) return;
            int n = tb.SelectionStart;
            string t = tb.Text;
            if (tb.SelectionLength > 0) t = t.Remove(n, tb.SelectionLength);
            t = t.Insert(n, ch);
            // Setting Text resets the caret, so it is restored afterwards from the saved position.
            tb.Text = t;
            tb.SelectionStart = n + ch.Length;
            tb.SelectionLength = 0;
        }

        /// <summary>
        /// Deletes the selection if there is one, otherwise the character before the caret. At
        /// position 0 with no selection the text is left unchanged.
        /// </summary>
        private void Backspace()
        {
            var tb = _target;
            if (tb == null || tb.IsDisposed) return;
            int n = tb.SelectionStart;
            string t = tb.Text;
            if (tb.SelectionLength > 0)
            {
                t = t.Remove(n, tb.SelectionLength);
                tb.Text = t;
                tb.SelectionStart = n;
            }
            else if (n > 0)
            {
                t = t.Remove(n - 1, 1);
                tb.Text = t;
                tb.SelectionStart = n - 1;
            }
            tb.SelectionLength = 0;
        }

        private void ClearTarget()
        {
            if (_target == null || _target.IsDisposed) return;
            _target.Text = "";
            _target.SelectionStart = 0;
        }

        // ---------------- Dugmeler ----------------
        private sealed class KbButton : Button
        {
            public KbButton()
            {
                SetStyle(ControlStyles.Selectable, false);   // odak calmasin
                TabStop = false;
                FlatStyle = FlatStyle.Flat;
                ForeColor = Theme.TextPrimary;
                BackColor = Theme.DarkLine;
                FlatAppearance.BorderColor = Theme.Lighten(Theme.DarkLine, 0.15f);
                Margin = new Padding(3);
            }
        }

        /// <summary>
        /// Builds a button that fills its layout cell and runs onClick; back overrides the default
        /// key colour.
        /// </summary>
        private KbButton Key(string label, Action onClick, Color? back = null)
        {
            var b = new KbButton { Text = label, Dock = DockStyle.Fill };
            if (back.HasValue) b.BackColor = back.Value;
            b.Click += (s, e) => onClick();
            return b;
        }

        /// <summary>
        /// Lays out a 3x5 grid in calculator order. Controls fill cells left to right and top to
        /// bottom, so the order of the Add calls fixes each key's position. The last row holds
        /// Temizle spanning two columns, followed by Kapat.
        /// </summary>
        private void BuildNumeric()
        {
            ClientSize = new Size(252, 340);
            var tlp = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 5 };
            for (int i = 0; i < 3; i++) tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            for (int i = 0; i < 5; i++) tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));

            Action<string> digit = d => tlp.Controls.Add(Key(d, () => Insert(d)));
            digit("7"); digit("8"); digit("9");
            digit("4"); digit("5"); digit("6");
            digit("1"); digit("2"); digit("3");
            // The decimal key inserts a comma.
            tlp.Controls.Add(Key(",", () => Insert(",")));
            tlp.Controls.Add(Key("0", () => Insert("0")));
            tlp.Controls.Add(Key("Geri", Backspace, Theme.Darken(Theme.Accent, 0.45f)));
            var clr = Key("Temizle", ClearTarget, Theme.Darken(Theme.Danger, 0.35f));
            tlp.Controls.Add(clr);
            tlp.SetColumnSpan(clr, 2);
            var close = Key("Kapat", Hide, Theme.Darken(Theme.PayCash, 0.25f));
            close.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            tlp.Controls.Add(close);
            Controls.Add(tlp);
        }

        /// <summary>
        /// Stacks one row panel per string in rows, with one 50x52 key per character. A final row
        /// holds space, clear and close.
        /// </summary>
        private void BuildFull()
        {
            ClientSize = new Size(660, 300);
            var root = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            string[] rows = { "1234567890", "qwertyuıopğü", "asdfghjklşi", "zxcvbnmöç" };
            foreach (var row in rows)
            {
                var fl = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
                foreach (char c in row)
                {
                    string s = c.ToString();
                    var b = new KbButton { Text = s, Width = 50, Height = 52 };
                    // s is a fresh local on each pass, so each button captures its own character.
                    b.Click += (se, e) => Insert(s);
                    fl.Controls.Add(b);
                }
                // Only the last letter row starts with "z", so the backspace key is appended
                // there.
                if (row.StartsWith("z"))
                {
                    var back = new KbButton { Text = "Geri", Width = 84, Height = 52, BackColor = Theme.Darken(Theme.Accent, 0.45f) };
                    back.Click += (se, e) => Backspace();
                    fl.Controls.Add(back);
                }
                root.Controls.Add(fl);
            }
            var row4 = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
            var space = new KbButton { Text = "Boşluk", Width = 360, Height = 52 };
            space.Click += (se, e) => Insert(" ");
            var clr = new KbButton { Text = "Temizle", Width = 130, Height = 52, BackColor = Theme.Darken(Theme.Danger, 0.35f) };
            clr.Click += (se, e) => ClearTarget();
            var close = new KbButton { Text = "Kapat", Width = 130, Height = 52, BackColor = Theme.Darken(Theme.PayCash, 0.25f) };
            close.Click += (se, e) => Hide();
            row4.Controls.Add(space); row4.Controls.Add(clr); row4.Controls.Add(close);
            root.Controls.Add(row4);
            Controls.Add(root);
        }
    }
}
