/*
 * Mirrors the current cart in a read-only grid, with the business name at the top, the latest
 * item's name under it and the total in large type at the bottom. Other code drives it with
 * UpdateCart after each cart change and ShowThankYou after a sale. Both methods can be called from
 * any thread and re-post themselves onto the window's UI thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EsnafKasa.Models;
using EsnafKasa.UI;

namespace EsnafKasa.Forms
{
    /// <summary>
    /// Secondary screen visible to the customer: full receipt-style cart,
    /// big total, thank-you message after sale.
    /// </summary>
    public class CustomerForm : Form
    {
        private DataGridView _grid;
        private Label _lblBrand, _lblLast, _lblTotal;

        public CustomerForm()
        {
            Text = "Müşteri Ekranı";

            // Size the window to fit the primary screen's working area.
            var wa = Screen.PrimaryScreen.WorkingArea;
            // The window is at most 700 by 800 pixels, or the working area less 8 pixels when that
            // is smaller.
            Width = Math.Min(700, wa.Width - 8);
            Height = Math.Min(800, wa.Height - 8);

            BackColor = Theme.DarkBg;
            StartPosition = FormStartPosition.CenterScreen;

            Font = new System.Drawing.Font("Segoe UI", 14);

            BuildUi();
        }

        private void BuildUi()
        {
            // The business_name setting is read once, when the window is built; a blank value
            // falls back to a fixed name.
            var brand = Online.AppSettings.Get("business_name", "");
            if (string.IsNullOrWhiteSpace(brand)) brand = "Brarizo POS";
            _lblBrand = new Label
            {
                Text = brand,
                Dock = DockStyle.Top,
                Height = 90,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.Accent,
                Font = new Font("Segoe UI", 40, FontStyle.Bold),
                AutoEllipsis = true
            };

            _lblLast = new Label
            {
                Text = "Hoş geldiniz",
                Dock = DockStyle.Top,
                Height = 70,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.TextPrimary,
                Font = new Font("Segoe UI", 20)
            };

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                ColumnHeadersVisible = true,
                BackgroundColor = Theme.DarkPanel,
                BorderStyle = BorderStyle.None,
                GridColor = Theme.DarkLine,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ScrollBars = ScrollBars.Vertical,
                Font = new System.Drawing.Font("Segoe UI", 16),
                RowTemplate = { Height = 48 }
            };
            _grid.EnableHeadersVisualStyles = false;
            _grid.DefaultCellStyle.BackColor = Theme.DarkPanel;
            _grid.DefaultCellStyle.ForeColor = Theme.TextPrimary;
            // Selection colors equal the normal cell colors, so a selected row looks like any
            // other.
            _grid.DefaultCellStyle.SelectionBackColor = Theme.DarkPanel;
            _grid.DefaultCellStyle.SelectionForeColor = Theme.TextPrimary;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.DarkLine;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.TextSecondary;
            _grid.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font("Segoe UI", 13, FontStyle.Bold);
            _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            _grid.ColumnHeadersHeight = 46;

            _lblTotal = new Label
            {
                Text = "0,00 ₺",
                Dock = DockStyle.Bottom,
                Height = 140,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Theme.Lighten(Theme.PayCash, 0.35f),
                Font = new Font("Segoe UI", 56, FontStyle.Bold),
                Padding = new Padding(0, 0, 30, 0)
            };

            // The grid is added first so it docks last and fills the remaining space after the
            // brand, the total and the last-item label take their edges.
            Controls.Add(_grid);
            Controls.Add(_lblLast);
            Controls.Add(_lblTotal);
            Controls.Add(_lblBrand);
        }

        public void UpdateCart(System.Collections.Generic.List<SaleItem> cart, decimal total)
        {
            if (IsDisposed) return;
            // BeginInvoke queues the same call on the UI thread and returns at once; the queued
            // call reads cart when it runs, not when it was queued.
            if (InvokeRequired) { BeginInvoke(new Action(() => UpdateCart(cart, total))); return; }

            // Clearing DataSource first makes the grid rebind and regenerate its columns, whose
            // headers come from the projected property names.
            _grid.DataSource = null;
            _grid.DataSource = cart.ConvertAll(it => new
            {
                Ürün = it.Name,
                Miktar = Helpers.Qty(it.Quantity) + " " + it.UnitLabel,
                KDV = "%" + Helpers.Qty(it.TaxRate),
                Tutar = Helpers.Money(it.LineTotal)
            });
            _grid.ClearSelection();
            try
            {
                // The fill weights sum to 100 and split the width 46/20/12/22 across name,
                // quantity, tax and amount. They are applied only when all four columns exist, and
                // any error while styling is ignored so the cart still shows.
                if (_grid.Columns.Count >= 4)
                {
                    _grid.Columns[0].FillWeight = 46;  // Ürün
                    _grid.Columns[1].FillWeight = 20;  // Miktar
                    _grid.Columns[2].FillWeight = 12;  // KDV
                    _grid.Columns[3].FillWeight = 22;  // Tutar
                    _grid.Columns[1].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    _grid.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    _grid.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
            }
            catch { }

            // Shows the name of the item added most recently, or the welcome text when the cart is
            // empty.
            if (cart.Count > 0)
                _lblLast.Text = cart[cart.Count - 1].Name;
            else
                _lblLast.Text = "Hoş geldiniz";

            _lblTotal.Text = Helpers.Money(total);
        }

        public void ShowThankYou(decimal total)
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action(() => ShowThankYou(total))); return; }

            // Only the two labels change; the grid keeps the last cart until UpdateCart runs
            // again.
            _lblLast.Text = "Teşekkürler, yine bekleriz!";
            _lblTotal.Text = Helpers.Money(total);
        }
    }
}
