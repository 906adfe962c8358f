/*
 * Dialog that records a partial payment against an order. It shows the folio, customer and current
 * balance, takes an amount pre-filled with that balance and a cash-or-card choice, and passes both
 * to the payment service. Once the service accepts the payment, it prints a receipt, reports the
 * balance read back from the order and closes with OK. A failed receipt never blocks the payment,
 * while a failed payment leaves the dialog open for another try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using LavanderiaPOS.Services.Tickets;

namespace LavanderiaPOS.UI.Forms
{
    public class AbonoForm : ModalForm
    {
        private static readonly Color GrisBase = Color.FromArgb(176, 190, 197);
        private static readonly Color GrisHover = Color.FromArgb(144, 164, 174);

        private readonly AppServices _app;
        private readonly Orden _orden;
        private TextBox _txtMonto;
        /// <summary>
        /// 0 means cash and 1 means card. It starts at 0, so cash is selected when the dialog
        /// opens, and Registrar maps any value other than 1 to cash.
        /// </summary>
        private int _tipoPago;
        /// <summary>
        /// Set while a payment is in flight so a repeated Accept click cannot call Abonar twice. It
        /// is cleared only when the payment fails.
        /// </summary>
        private bool _procesando;
        private Controls.FlatActionButton _bEfectivo, _bTarjeta;

        public AbonoForm(AppServices app, Orden orden)
            : base("Registrar abono", 460, 400)
        {
            _app = app; _orden = orden;
            ConstruirCuerpo();
            BtnAceptar.Text = "Registrar abono";
            BtnAceptar.Click += (s, e) => Registrar();
            // Must run after ConstruirCuerpo because it needs both toggle buttons to exist.
            PintarPago();
        }

        private void ConstruirCuerpo()
        {
            int x = 16;
            Body.Controls.Add(new Label { Text = "Folio " + _orden.Folio + "   ·   " + _orden.ClienteNombre, Location = new Point(x, 8), AutoSize = true, Font = Theme.Fuente(11f, FontStyle.Bold) });
            var box = new Panel { Location = new Point(x, 38), Size = new Size(428, 62), BackColor = Color.FromArgb(253, 236, 234) };
            box.Controls.Add(new Label { Text = "Saldo actual", Location = new Point(12, 8), AutoSize = true, Font = Theme.Fuente(9.5f, FontStyle.Bold), ForeColor = Theme.Rojo });
            box.Controls.Add(new Label { Text = _orden.Saldo.ToString("$0.00"), Location = new Point(12, 28), AutoSize = true, Font = Theme.Fuente(15f, FontStyle.Bold), ForeColor = Theme.Rojo });
            Body.Controls.Add(box);

            Body.Controls.Add(Theme.Etiqueta("Monto del abono", true, 10f).Pos(x, 112));
            _txtMonto = Theme.TextBox(200);
            _txtMonto.Location = new Point(x, 136);
            _txtMonto.TextAlign = HorizontalAlignment.Right;
            _txtMonto.Font = Theme.Fuente(16f, FontStyle.Bold);
            // Accepting without editing pays off the whole order.
            _txtMonto.Text = _orden.Saldo.ToString("0.00");
            Body.Controls.Add(_txtMonto);

            Body.Controls.Add(Theme.Etiqueta("Método de pago", true, 10f).Pos(x, 186));
            _bEfectivo = Toggle("Efectivo", x, 210, (s, e) => { _tipoPago = 0; PintarPago(); });
            _bTarjeta = Toggle("Tarjeta", x + 172, 210, (s, e) => { _tipoPago = 1; PintarPago(); });
        }

        private Controls.FlatActionButton Toggle(string txt, int x, int y, EventHandler onClick)
        {
            var b = new Controls.FlatActionButton { Text = txt, Size = new Size(160, 46), Location = new Point(x, y) };
            b.SetColores(GrisBase, GrisHover);
            b.Click += onClick;
            Body.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// The selected method gets the green colours and the other goes back to grey, so only one
        /// toggle looks active.
        /// </summary>
        private void PintarPago()
        {
            if (_tipoPago == 0) { _bEfectivo.SetColores(Theme.Verde, Theme.VerdeHover); _bTarjeta.SetColores(GrisBase, GrisHover); }
            else { _bTarjeta.SetColores(Theme.Verde, Theme.VerdeHover); _bEfectivo.SetColores(GrisBase, GrisHover); }
        }

        private void Registrar()
        {
            if (_procesando) return;
            decimal monto;
            // A dollar sign and surrounding spaces are stripped, so "$ 150.00" parses as 150.00.
            // Empty text, other symbols, zero and negatives are rejected.
            if (!decimal.TryParse(_txtMonto.Text.Replace("$", "").Trim(), out monto) || monto <= 0)
            { MessageBox.Show("Ingrese un monto válido."); return; }

            var metodo = _tipoPago == 1 ? MetodoPago.Tarjeta : MetodoPago.Efectivo;
            _procesando = true; BtnAceptar.Enabled = false;
            try
            {
                _app.CobroSrv.Abonar(_orden, monto, metodo);
                ImprimirComprobante(monto, metodo);
                MessageBox.Show("Abono registrado. Saldo restante: " + _orden.Saldo.ToString("$0.00"));
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (System.Exception ex)
            {
                // Only a failed payment makes the dialog usable again, so the user can correct the
                // amount and retry.
                _procesando = false; BtnAceptar.Enabled = true;
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ImprimirComprobante(decimal monto, MetodoPago metodo)
        {
            // Any failure here is swallowed. If it reached Registrar's catch, Accept would be
            // re-enabled and an error shown after the payment was already recorded.
            try
            {
                var cfgT = _app.ConfiguracionSrv.ObtenerTicket();
                var cfgN = _app.ConfiguracionSrv.ObtenerNegocio();
                var doc = new TicketRenderer().Abono(_orden, cfgN, cfgT, monto, metodo.Display());
                EnviarTicketForm.Procesar(this, _app, doc, _orden, false, null, null);
            }
            catch { /* si la impresión falla, el abono igual quedó registrado */ }
        }
    }
}
