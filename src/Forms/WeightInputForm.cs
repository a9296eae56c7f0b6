/*
 * A dialog that finds the weight of a product sold per kilogram. It shows the live reading from an
 * optional scale driver and lets the user type kilograms or copy the current scale reading into
 * the manual box. The price total is kept up to date from whichever value applies. Confirming
 * prefers the manual text and otherwise reads the scale again, rejects values that are not
 * positive, and returns the weight through ResultKg with DialogResult OK. The form subscribes to
 * the driver's WeightChanged in its constructor and unsubscribes when it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.Data;
using EsnafKasa.Models;
using EsnafKasa.Scale;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>Tartilan urun icin: manuel kg girilir veya terazi olcusu kullanilir.</summary>
    public class WeightInputForm : Form
    {
        private readonly IScaleDriver _scale;
        private readonly Product _product;
        private Label _lblScaleLive;
        private TextBox _txtManual;
        private Label _lblTotal;
        private Button _btnUseScale;
        private Button _btnOk;
        private Button _btnCancel;

        /// <summary>
        /// Set only by a successful Confirm; after a cancel it keeps its default of 0.
        /// </summary>
        public decimal ResultKg { get; private set; }

        public WeightInputForm(IScaleDriver scale, Product product)
        {
            // The scale may be null, and every use below is null-guarded, so the form also works
            // for manual entry alone.
            _scale = scale;
            _product = product;
            Text = "Tartım — " + product.Name;
            Width = 560; Height = 380;
            Theme.MakeBorderlessDialog(this);
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 11F);
            KeyPreview = true;
            BackColor = Theme.LightBg;
            ForeColor = Theme.LightText;
            BuildUi();
            // Live updates arrive through this event; the FormClosed handler removes the handler
            // so the driver no longer calls into a closed form.
            if (_scale != null)
                _scale.WeightChanged += OnWeightChanged;
            FormClosed += (s, e) =>
            {
                if (_scale != null)
                    _scale.WeightChanged -= OnWeightChanged;
            };
            // An immediate read fills the live display before the first change event arrives.
            UpdateLive(_scale?.ReadWeight());
            // With KeyPreview on, Enter confirms and Escape cancels even while the text box has
            // focus.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) Confirm();
                else if (e.KeyCode == Keys.Escape)
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            };
        }

        private void BuildUi()
        {
            var lblProduct = new Label
            {
                Text = _product.Name + "    (" + Helpers.Money(_product.Price) + " / kg)",
                Dock = DockStyle.Top, Height = 38, TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold), BackColor = Theme.SuccessBg
            };
            Controls.Add(lblProduct);

            _lblScaleLive = new Label
            {
                Text = "0.000 kg", Dock = DockStyle.Top, Height = 90,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Consolas", 36f, FontStyle.Bold), BackColor = Color.Black, ForeColor = Color.Lime
            };
            Controls.Add(_lblScaleLive);

            var pnlManual = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(12, 8, 12, 0) };
            var lblManual = new Label
            {
                Text = "Manuel kg:", Dock = DockStyle.Left, Width = 110, TextAlign = ContentAlignment.MiddleLeft
            };
            _txtManual = new TextBox
            {
                Dock = DockStyle.Left, Width = 130,
                Font = new Font("Segoe UI", 14f), Text = ""
            };
            _txtManual.TextChanged += (s, e) => UpdateTotalFromManual();
            var btnKb = new Button
            {
                Text = "Klavye", Dock = DockStyle.Left, Width = 70, Height = 38,
                Font = new Font("Segoe UI", 14f), BackColor = Theme.NeutralBtn, ForeColor = Color.White,
                Margin = new Padding(8, 0, 0, 0)
            };
            // Opens or closes the on-screen keyboard in numeric mode, targeting the manual text
            // box.
            btnKb.Click += (s, e) => TouchKeyboard.Toggle(_txtManual, TouchKeyMode.Numeric);
            _btnUseScale = new Button
            {
                Text = "Tartıyı Kullan", Dock = DockStyle.Left, Width = 150, Height = 38,
                BackColor = Color.FromArgb(96, 125, 139), ForeColor = Color.White,
                Margin = new Padding(8, 0, 0, 0)
            };
            _btnUseScale.Click += (s, e) =>
            {
                var reading = _scale?.ReadWeight();
                // Only a positive reading is copied; it is formatted with a comma decimal
                // separator, so 1.25 kg becomes "1,250". Setting Text raises TextChanged, which
                // recomputes the total.
                if (reading != null && reading.WeightKg > 0)
                {
                    _txtManual.Text = reading.WeightKg.ToString("0.000", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
                    _txtManual.Focus(); _txtManual.SelectAll();
                }
            };
            pnlManual.Controls.Add(lblManual);
            pnlManual.Controls.Add(_txtManual);
            pnlManual.Controls.Add(btnKb);
            pnlManual.Controls.Add(_btnUseScale);
            Controls.Add(pnlManual);

            _lblTotal = new Label
            {
                Text = "0,00 ₺", Dock = DockStyle.Top, Height = 60,
                TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 16, 0),
                Font = new Font("Segoe UI", 22f, FontStyle.Bold), ForeColor = Theme.SuccessText
            };
            Controls.Add(_lblTotal);

            var pnlBtn = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(12) };
            _btnOk = new Button
            {
                Text = "SEPETE EKLE (Enter)", Dock = DockStyle.Right, Width = 220, Height = 44,
                BackColor = Theme.PayCash, ForeColor = Color.White, Font = new Font("Segoe UI", 12f, FontStyle.Bold)
            };
            _btnOk.Click += (s, e) => Confirm();
            _btnCancel = new Button
            {
                Text = "İptal (Esc)", Dock = DockStyle.Right, Width = 110, Height = 44,
                Margin = new Padding(0, 0, 8, 0)
            };
            _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            _btnOk.FlatStyle = FlatStyle.Flat; _btnCancel.FlatStyle = FlatStyle.Flat;
            Theme.MakeRounded(_btnOk, 8);
            Theme.MakeRounded(_btnCancel, 8);
            pnlBtn.Controls.Add(_btnOk);
            pnlBtn.Controls.Add(_btnCancel);
            Controls.Add(pnlBtn);
        }

        private void OnWeightChanged(object sender, WeightReading r)
        {
            // Readings that arrive after the form is disposed are dropped.
            if (IsDisposed) return;
            try
            {
                // Driver events may be raised on another thread, so the update is queued onto the
                // UI thread. The catch drops failures such as the form being torn down mid-call.
                if (InvokeRequired)
                    BeginInvoke((Action)(() => UpdateLive(r)));
                else
                    UpdateLive(r);
            }
            catch { }
        }

        private void UpdateLive(WeightReading r)
        {
            if (r == null) return;
            _lblScaleLive.Text = r.WeightKg.ToString("0.000") + " kg";
            // A stable reading is shown in lime and an unstable one in yellow.
            _lblScaleLive.ForeColor = r.IsStable ? Color.Lime : Color.Yellow;
            // A live reading updates the total only while the manual box is empty; typed input
            // takes precedence.
            if (string.IsNullOrWhiteSpace(_txtManual.Text))
                UpdateTotalFromValue(r.WeightKg);
        }

        private void UpdateTotalFromManual()
        {
            var kg = Helpers.ParseDecimal(_txtManual.Text);
            UpdateTotalFromValue(kg);
        }

        private void UpdateTotalFromValue(decimal kg)
        {
            // The product price is used as a per-kilogram price; example: 1,250 kg at 80 gives
            // 100.
            var total = kg * _product.Price;
            _lblTotal.Text = Helpers.Money(total);
        }

        private void Confirm()
        {
            decimal kg;
            // Manual text wins whenever it is not blank, even if a scale is attached.
            if (!string.IsNullOrWhiteSpace(_txtManual.Text))
                kg = Helpers.ParseDecimal(_txtManual.Text);
            else
                kg = _scale?.ReadWeight()?.WeightKg ?? 0;

            // Zero or negative weight shows a notice and keeps the dialog open without setting
            // ResultKg.
            if (kg <= 0)
            {
                ThemedBox.Show("Gecerli bir kg degeri girin veya teraziye urun koyun.", "Tartim");
                return;
            }
            ResultKg = kg;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
