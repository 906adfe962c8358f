/*
 * Lets a cashier look up an order by folio, customer name or phone, review its lines and balance,
 * and deliver it while charging the rest in cash or by card. Buscar turns the search text into
 * _orden, MostrarOrden renders that order and sets the charge box, the authorization checkbox and
 * the deliver button, and Entregar checks the cash register, warns about garments still at
 * maquila, calls the charge service and then prints the ticket. _orden and _tipoPago are the state
 * these steps share. The deliver button is enabled only by MostrarOrden, so Entregar runs only
 * after an undelivered order has been shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Services;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Entrega de ropa al cliente con cobro del saldo.</summary>
    public class EntregaForm : AppForm
    {
        private readonly AppServices _app;
        /// <summary>
        /// Order currently on screen. Buscar reassigns it on every non-empty search, and it becomes
        /// null when nothing matches.
        /// </summary>
        private Core.Models.Orden _orden;
        private TextBox _txtBuscar;
        private Panel _infoPanel;
        private Label _info, _totales;
        private TextBox _txtCobro;
        private CheckBox _chkAutorizar;
        private FlatActionButton _btnEntregar;
        /// <summary>
        /// Holds a MetodoPago value as an int and starts at 0. PintarPago highlights Efectivo only
        /// when it equals Efectivo, while Entregar treats any value other than Tarjeta as Efectivo.
        /// </summary>
        private int _tipoPago;
        private FlatActionButton _bEfectivo, _bTarjeta;

        public EntregaForm(AppServices app, string folio = null)
        {
            _app = app;
            ConstruirUI();
            // Focus and select the search box once the form is visible, so a preloaded folio can
            // be replaced just by typing.
            Shown += (s, e) => { _txtBuscar.Focus(); _txtBuscar.SelectAll(); };
            // With a folio given, the search runs inside the constructor, so the order is already
            // shown when the form opens.
            if (!string.IsNullOrEmpty(folio)) { _txtBuscar.Text = folio; Buscar(); }
        }

        private void ConstruirUI()
        {
            Text = "Entrega de prendas";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(600, 620);
            MinimumSize = new Size(520, 540);
            FormBorderStyle = FormBorderStyle.Sizable;   // redimensionable
            MinimizeBox = false;
            BackColor = Theme.Blanco;
            Font = Theme.Fuente(9.5f);

            // buscar
            Panel head = Theme.Header("Entrega de prendas"); Controls.Add(head);
            Panel busca = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.White, Padding = new Padding(16, 12, 16, 8) };
            busca.Controls.Add(Theme.Etiqueta("Folio / cliente / teléfono:", true, 9.5f).Pos(16, 8));
            _txtBuscar = Theme.TextBox(280); _txtBuscar.Location = new Point(16, 30);
            // Enter runs the search; SuppressKeyPress keeps the key from reaching the single-line
            // TextBox.
            _txtBuscar.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; e.SuppressKeyPress = true; Buscar(); } };
            FlatActionButton bBuscar = new FlatActionButton { Text = "Buscar", Size = new Size(120, 28), Location = new Point(304, 29) };
            bBuscar.SetColores(Theme.Primario, Theme.PrimarioOsc);
            bBuscar.Click += (s, e) => Buscar();
            busca.Controls.Add(_txtBuscar); busca.Controls.Add(bBuscar);
            Controls.Add(busca);

            // información de la orden (el área de los conceptos va en scroll propio)
            _infoPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.FromArgb(248, 250, 252)
            };
            _info = new Label
            {
                AutoSize = true,
                Location = new Point(18, 12),
                Font = Theme.Fuente(10f),
                ForeColor = Theme.Texto,
                Text = "Busque una orden por folio, nombre o teléfono."
            };
            _infoPanel.Controls.Add(_info);
            // Each resize recalculates the label's wrap width so long concept lines wrap instead
            // of widening the panel.
            _infoPanel.Resize += (s, e) => AjustarAnchoInfo();
            Controls.Add(_infoPanel);

            _totales = new Label { Dock = DockStyle.Bottom, Height = 54, BackColor = Color.White,
                Padding = new Padding(18, 0, 18, 0), TextAlign = ContentAlignment.MiddleLeft, Font = Theme.Fuente(11, FontStyle.Bold),
                ForeColor = Theme.PrimarioOsc, Text = "" };
            Controls.Add(_totales);

            // cobro y entrega
            Panel fin = new Panel { Dock = DockStyle.Bottom, Height = 84, BackColor = Color.White, Padding = new Padding(16, 8, 16, 8) };
            fin.Controls.Add(Theme.Etiqueta("Cobrar saldo ($):", true, 9.5f).Pos(16, 16));
            _txtCobro = Theme.TextBox(120); _txtCobro.Location = new Point(140, 12);
            _txtCobro.TextAlign = HorizontalAlignment.Right; _txtCobro.Font = Theme.Fuente(12, FontStyle.Bold);
            _bEfectivo = new FlatActionButton { Text = "Efectivo", Size = new Size(110, 36), Location = new Point(280, 8) };
            _bEfectivo.Click += (s, e) => { _tipoPago = (int)Core.Enums.MetodoPago.Efectivo; PintarPago(); };
            _bTarjeta = new FlatActionButton { Text = "Tarjeta", Size = new Size(110, 36), Location = new Point(396, 8) };
            _bTarjeta.Click += (s, e) => { _tipoPago = (int)Core.Enums.MetodoPago.Tarjeta; PintarPago(); };
            // Paints the two payment buttons for the initial _tipoPago. Both buttons already exist
            // at this point.
            PintarPago();
            _chkAutorizar = new CheckBox { Text = "Autorizar entrega con saldo pendiente", Location = new Point(16, 52), AutoSize = true, Font = Theme.Fuente(9f) };
            fin.Controls.Add(_txtCobro); fin.Controls.Add(_bEfectivo); fin.Controls.Add(_bTarjeta);
            fin.Controls.Add(_chkAutorizar);
            Controls.Add(fin);

            // botones
            FlowLayoutPanel botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, FlowDirection = FlowDirection.RightToLeft,
                BackColor = Theme.Fondo, Padding = new Padding(12) };
            // Starts disabled and is enabled only by MostrarOrden for an order not yet delivered.
            _btnEntregar = new FlatActionButton { Text = "Entregar", Size = new Size(160, 44), Enabled = false };
            _btnEntregar.SetColores(Theme.Verde, Theme.VerdeHover);
            _btnEntregar.Click += (s, e) => Entregar();
            FlatActionButton bCerrar = new FlatActionButton { Text = "Cerrar", Size = new Size(110, 44) };
            bCerrar.SetColores(Theme.Secundario, Color.FromArgb(96, 125, 139));
            bCerrar.Click += (s, e) => Close();
            botones.Controls.Add(_btnEntregar); botones.Controls.Add(bCerrar);
            Controls.Add(botones);

            // WinForms docks from the highest child index down: header and search take the top
            // first, then buttons, charge panel and totals stack upward from the bottom, and
            // _infoPanel at index 0 fills what remains.
            Controls.SetChildIndex(head, 5);
            Controls.SetChildIndex(busca, 4);
            Controls.SetChildIndex(botones, 3);
            Controls.SetChildIndex(fin, 2);
            Controls.SetChildIndex(_totales, 1);
            Controls.SetChildIndex(_infoPanel, 0);

            AjustarAnchoInfo();
        }

        /// <summary>Importante: NO autoajustar el formulario. Con AutoScrollMinSize del tamaño de la
        /// orden, la ventana crece a la orden completa, sus botones quedan fuera de la pantalla y
        /// no hay forma de alcanzarlos. El alto se reparte entre filtros/total/cobro/botones y el
        /// cuerpo con el concepto va con scroll propio.</summary>
        protected override void HabilitarScroll()
        {
            // El formulario se mantiene FIJO: nunca se autoajusta ni se redimensiona por contenido
            // (crecer o encogerse al buscar), porque eso desplaza los filtros, el total y los botones.
        }

        /// <summary>
        /// Colors of the payment button that is not selected.
        /// </summary>
        private static readonly Color GrisBase = Color.FromArgb(176, 190, 197);
        private static readonly Color GrisHover = Color.FromArgb(144, 164, 174);

        /// <summary>Ajusta el ancho máximo del texto al área visible.</summary>
        private void AjustarAnchoInfo()
        {
            // Returns early when either control has not been built yet.
            if (_infoPanel == null || _info == null) return;
            // Ancho visible del panel menos los márgenes.
            int ancho = _infoPanel.ClientSize.Width - 36;
            // Height 0 leaves the height unlimited, so the label grows downward and _infoPanel
            // scrolls. Example: a panel 400 wide gives 364; a panel 100 wide gives 64, raised to
            // the 120 minimum.
            _info.MaximumSize = new Size(Math.Max(120, ancho), 0);
        }

        private void Buscar()
        {
            // Se limpian espacios sobrantes y los asteriscos de los extremos.
            string busc = (_txtBuscar.Text ?? "").Trim().Trim('*').Trim();
            // Empty input changes nothing, and any previously shown order stays on screen.
            if (string.IsNullOrEmpty(busc)) return;
            // Writes the normalized text back, e.g. "  *A123* " becomes "A123".
            _txtBuscar.Text = busc;
            // Tries an exact folio lookup first. Otherwise it runs a list query filtered by the
            // same text and loads the first row in full by its Id.
            _orden = _app.Ordenes.ObtenerPorFolio(busc);
            if (_orden == null)
            {
                var porDato = _app.Ordenes.Listar(null, false, null, null, busc, 1);
                if (porDato.Count > 0) _orden = _app.Ordenes.ObtenerPorId(porDato[0].Id);
            }
            // On no match it clears the totals, hides the checkbox and disables the button; with
            // _orden null, Entregar also returns at once.
            if (_orden == null) { _info.Text = "No se encontró una orden pendiente con ese dato."; _totales.Text = ""; _chkAutorizar.Visible = false; _btnEntregar.Enabled = false; return; }
            MostrarOrden();
        }

        private void MostrarOrden()
        {
            Core.Models.Orden o = _orden;
            decimal comisionEstancia = 0m;
            // The stay fee is requested only for undelivered orders, and it is listed as an extra
            // line only when positive.
            if (!o.Entregada) comisionEstancia = _app.OrdenSrv.AplicarComisionEstancia(o);
            // One bullet per detail line, with quantity shown to at most three decimals, e.g. 2.5
            // gives "x2.5" and 3 gives "x3".
            string conceptos = string.Join("\n", o.Detalle.ConvertAll(
                d => "   • " + RegistroServicioForm.DescripcionCompleta(d) + "  x" + d.Cantidad.ToString("0.###") + "  " + d.Importe.ToString("$0.00")));
            _info.Text = "Folio: " + o.Folio + "        Estatus: " + o.Estatus.Display()
                + "\nCliente: " + o.ClienteNombre + "   Tel: " + (o.ClienteTelefono ?? "-")
                + "\nEntrega prometida: " + (o.FechaEstimadaEntrega.HasValue ? o.FechaEstimadaEntrega.Value.ToString("dd/MM/yyyy HH:mm") : "-")
                + "\n" + (o.DiasRetraso(DateTime.Now) > 0 ? "RETRASO: " + o.DiasRetraso(DateTime.Now) + " día(s)\n" : "")
                + "\nConceptos:\n" + conceptos
                + (comisionEstancia > 0 ? "\n   • Comisión por estancia (retraso)  " + comisionEstancia.ToString("$0.00") : "")
                + (string.IsNullOrEmpty(o.Observaciones) ? "" : "\n\nObs: " + o.Observaciones);
            _totales.Text = "Total: " + o.Total.ToString("$0.00") + "     Anticipo: " + o.Anticipo.ToString("$0.00") + "     SALDO: " + o.Saldo.ToString("$0.00");
            // Red while a balance is pending, green when it is zero or less.
            _totales.ForeColor = o.Saldo > 0 ? Theme.Rojo : Theme.Verde;
            _infoPanel.AutoScrollPosition = new Point(0, 0);   // la orden nueva empieza arriba

            // Each order starts unauthorized, so a tick for the previous one doesn't carry over.
            _chkAutorizar.Checked = false;
            // A delivered order keeps its details visible but gets a zero charge, no checkbox and
            // a disabled button.
            if (o.Entregada) { _info.Text += "\n\n** ORDEN YA ENTREGADA **"; _txtCobro.Text = "0.00"; _chkAutorizar.Visible = false; _btnEntregar.Enabled = false; return; }
            // Prefills the full balance; the cashier may edit it before delivering.
            _txtCobro.Text = o.Saldo.ToString("0.00");
            // Authorizing delivery with a pending balance is offered only when there is a balance.
            _chkAutorizar.Visible = o.Saldo > 0;
            _btnEntregar.Enabled = true;
        }

        private void Entregar()
        {
            if (_orden == null) return;
            // Blocks only when there is money to collect; orders with no balance can be delivered
            // without an open register.
            if (!_app.HayCajaAbierta && _orden.Saldo > 0) { MessageBox.Show("Debe abrir caja para cobrar el saldo."); return; }
            // Strips "$" and parses with the current culture. Unparseable text leaves cobro at 0,
            // so "abc" charges nothing.
            decimal cobro; decimal.TryParse(_txtCobro.Text.Replace("$", "").Trim(), out cobro);
            // Negative amounts are clamped to 0.
            if (cobro < 0) cobro = 0;
            Core.Enums.MetodoPago metodo = _tipoPago == (int)Core.Enums.MetodoPago.Tarjeta ? Core.Enums.MetodoPago.Tarjeta : Core.Enums.MetodoPago.Efectivo;
            // Aviso si aún hay prendas de esta orden en manos del proveedor de maquila.
            try
            {
                // Any exception from this check is swallowed, and delivery then proceeds with no
                // warning.
                var fuera = _app.MaquilaSrv.PrendasFuera(_orden.Id);
                if (fuera.Count > 0)
                {
                    var rels = new System.Collections.Generic.List<string>();
                    // Lists each shipment folio once, e.g. three concepts sent in two shipments
                    // name two folios.
                    foreach (var df in fuera) if (!rels.Contains(df.EnvioFolio)) rels.Add(df.EnvioFolio);
                    // No is the default button, so pressing Enter does not confirm the delivery.
                    if (MessageBox.Show(this,
                            "Esta orden tiene " + fuera.Count + " concepto(s) con cantidades pendientes en maquila\n" +
                            "(relación " + string.Join(", ", rels) + ").\n\n¿Entregar de todos modos?",
                            "Prendas en maquila", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                        != DialogResult.Yes) return;
                }
            }
            catch { }
            try
            {
                // The service decides whether the delivery is allowed; an exception shows its
                // message and leaves the form open with the same order.
                _app.CobroSrv.Entregar(_orden, cobro, metodo, _chkAutorizar.Checked);
                // Printing happens only after a successful delivery. ImprimirEntrega swallows its
                // own errors, so a print failure never shows the failure dialog.
                ImprimirEntrega(cobro, metodo);
                MessageBox.Show("Orden " + _orden.Folio + " entregada correctamente.", "Entrega", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The OK result tells the caller that a delivery was completed.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "No se pudo entregar", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void PintarPago()
        {
            // The chosen method is painted green and the other grey.
            if (_tipoPago == (int)Core.Enums.MetodoPago.Efectivo) { _bEfectivo.SetColores(Theme.Verde, Theme.VerdeHover); _bTarjeta.SetColores(GrisBase, GrisHover); }
            else { _bTarjeta.SetColores(Theme.Verde, Theme.VerdeHover); _bEfectivo.SetColores(GrisBase, GrisHover); }
        }

        // ---------- Ticket de entrega ----------

        private void ImprimirEntrega(decimal cobro, LavanderiaPOS.Core.Enums.MetodoPago metodo)
        {
            // Any ticket error is ignored, because the delivery has already been recorded by then.
            try
            {
                // Ticket and business settings are read fresh each time a ticket is printed.
                var cfgTicket = _app.ConfiguracionSrv.ObtenerTicket();
                var cfgNeg = _app.ConfiguracionSrv.ObtenerNegocio();
                // The payment method label goes on the ticket only when something was charged;
                // otherwise null is passed.
                var doc = new LavanderiaPOS.Services.Tickets.TicketRenderer().Entrega(
                    _orden, cfgNeg, cfgTicket, cobro,
                    cobro > 0 ? metodo.Display() : null);
                EnviarTicketForm.Procesar(this, _app, doc, _orden, false);
            }
            catch { }
        }
    }
}
