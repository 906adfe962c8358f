/*
 * Lets a user holding the "config.cambiar" permission edit how tickets print: paper width,
 * printer, footer and message, logo, policies and cash drawer. It can then show a preview, print a
 * test or save the settings. ConstruirCuerpo seeds the controls from the stored ticket
 * configuration and the business logo path. From then on the controls plus _logoPath act as an
 * unsaved draft. Preview and test print turn that draft into a sample ticket through
 * ConstruirTicketMuestra and TicketMuestra without calling any save method. Guardar writes the
 * same values back, saves the logo only if it changed and logs the change.
 */
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;
using LavanderiaPOS.Services.Tickets;

// Configuración del formato del ticket: tamaño de impresión (80/58 mm), datos visibles,
// políticas y cajón de dinero.
namespace LavanderiaPOS.UI.Forms
{
    public class ConfiguracionTicketForm : ModalForm
    {
        private readonly AppServices _app;
        private ComboBox _cboTamano, _cboImpresora, _cboPin;
        private TextBox _pie, _mensaje;
        private CheckBox _chkLogo, _chkPoliticas, _chkCajon;
        private Label _lblLogo;
        /// <summary>
        /// Draft logo path, seeded from the business record and changed by Seleccionar and Quitar
        /// but persisted only by Guardar; null or empty displays "(sin logotipo)".
        /// </summary>
        private string _logoPath;

        public ConfiguracionTicketForm(AppServices app) : base("Configuración de ticket", 520, 660)
        {
            _app = app;
            // If the permission check throws, the message is shown and Close is queued for the
            // Shown event, so the form appears and closes at once; the early return skips
            // ConstruirCuerpo and the Guardar handler, leaving every control field null.
            try { _app.Sesion.ExigirPermiso("config.cambiar"); }
            catch (System.Exception ex) { MessageBox.Show(ex.Message); Shown += (s, e) => Close(); return; }
            ConstruirCuerpo();
            BtnAceptar.Text = "Guardar";
            BtnAceptar.Click += (s, e) => Guardar();
        }

        private void ConstruirCuerpo()
        {
            // Stored ticket settings are read once here only to seed the controls; later edits
            // live in the controls until Guardar.
            var t = _app.ConfiguracionSrv.ObtenerTicket();
            int y = 8;

            // Tamaño de ticket
            Body.Controls.Add(Theme.Etiqueta("Tamaño de ticket", true).Pos(16, y));
            _cboTamano = new ComboBox { Location = new Point(180, y - 2), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Fuente(10) };
            _cboTamano.Items.AddRange(new object[] { "80 mm", "58 mm" });
            // Any Tamano other than "58", including null, selects 80 mm; Guardar and
            // ConstruirTicketMuestra map index 1 back to "58" and anything else to "80".
            _cboTamano.SelectedIndex = t.Tamano == "58" ? 1 : 0;
            Body.Controls.Add(_cboTamano);
            y += 40;

            // Impresora
            Body.Controls.Add(Theme.Etiqueta("Impresora", true).Pos(16, y));
            _cboImpresora = new ComboBox { Location = new Point(180, y - 2), Width = 280, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Fuente(10) };
            foreach (string impr in System.Drawing.Printing.PrinterSettings.InstalledPrinters) _cboImpresora.Items.Add(impr);
            // A saved printer that is no longer installed leaves nothing selected, so SelectedItem
            // is null: the test buttons refuse to run and Guardar stores null. With no saved
            // printer the first installed one is chosen, or none if the list is empty.
            if (!string.IsNullOrEmpty(t.ImpresoraPredeterminada))
            {
                int idx = _cboImpresora.Items.IndexOf(t.ImpresoraPredeterminada);
                if (idx >= 0) _cboImpresora.SelectedIndex = idx;
            }
            else if (_cboImpresora.Items.Count > 0) _cboImpresora.SelectedIndex = 0;
            Body.Controls.Add(_cboImpresora);
            y += 44;

            // Pie de ticket
            Body.Controls.Add(Theme.Etiqueta("Pie de ticket", true).Pos(16, y));
            _pie = Theme.TextBox(444);
            _pie.Location = new Point(16, y + 22);
            _pie.Text = t.PieTicket ?? "";
            Body.Controls.Add(_pie);
            y += 56;

            // Mensaje personalizado
            Body.Controls.Add(Theme.Etiqueta("Mensaje personalizado", true).Pos(16, y));
            _mensaje = Theme.TextBox(444);
            _mensaje.Location = new Point(16, y + 22);
            _mensaje.Text = t.MensajePersonalizado ?? "";
            Body.Controls.Add(_mensaje);
            y += 56;

            // Opciones
            _chkLogo = new CheckBox { Text = "Mostrar logotipo", Location = new Point(16, y), AutoSize = true, Checked = t.MostrarLogo, Font = Theme.Fuente(9.5f) };
            _chkPoliticas = new CheckBox { Text = "Imprimir políticas", Location = new Point(200, y), AutoSize = true, Checked = t.MostrarPoliticas, Font = Theme.Fuente(9.5f) };
            y += 28;
            _chkCajon = new CheckBox { Text = "Abrir cajón de dinero al cobrar", Location = new Point(16, y), AutoSize = true, Checked = t.AbrirCajon, Font = Theme.Fuente(9.5f) };
            Body.Controls.Add(_chkLogo); Body.Controls.Add(_chkPoliticas); Body.Controls.Add(_chkCajon);
            y += 30;

            // Pin del cajón + prueba
            Body.Controls.Add(Theme.Etiqueta("Pin del cajón", true).Pos(16, y));
            _cboPin = new ComboBox { Location = new Point(180, y - 2), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Fuente(10) };
            _cboPin.Items.AddRange(new object[] { "Pin 2 (común)", "Pin 5" });
            // CajonPin 1 selects "Pin 5" (index 1); any other stored value falls back to index 0,
            // "Pin 2", and is saved back as 0.
            _cboPin.SelectedIndex = t.CajonPin == 1 ? 1 : 0;
            Body.Controls.Add(_cboPin);
            var btnProbar = new Button { Text = "Probar cajón", Location = new Point(390, y - 3), Size = new Size(110, 28), Font = Theme.Fuente(9) };
            btnProbar.Click += (s, e) => ProbarCajon();
            Body.Controls.Add(btnProbar);
            y += 40;

            // Logotipo
            _logoPath = _app.ConfiguracionSrv.ObtenerNegocio().LogoPath;
            Body.Controls.Add(Theme.Etiqueta("Logotipo del negocio (imagen para el ticket)", true).Pos(16, y));
            y += 22;
            _lblLogo = new Label { Location = new Point(16, y + 6), Size = new Size(280, 30), Font = Theme.Fuente(9), ForeColor = Theme.TextoTenue, AutoEllipsis = true };
            var btnLogo = new Button { Text = "Seleccionar...", Location = new Point(304, y), Size = new Size(110, 30), Font = Theme.Fuente(9) };
            btnLogo.Click += (s, e) => SeleccionarLogo();
            var btnQuitar = new Button { Text = "Quitar", Location = new Point(420, y), Size = new Size(80, 30), Font = Theme.Fuente(9) };
            // Quitar only clears the draft path; it leaves "Mostrar logotipo" checked.
            btnQuitar.Click += (s, e) => { _logoPath = null; ActualizarLogo(); };
            Body.Controls.Add(_lblLogo); Body.Controls.Add(btnLogo); Body.Controls.Add(btnQuitar);
            // Fills the label for the initial path before the form is shown.
            ActualizarLogo();
            y += 44;

            // Muestra
            var btnVista = new FlatActionButton { Text = "Vista previa", Location = new Point(16, y), Size = new Size(180, 42) };
            btnVista.SetColores(Theme.Primario, Theme.PrimarioOsc);
            btnVista.Click += (s, e) => VistaPrevia();

            var btnPrueba = new FlatActionButton { Text = "Imprimir prueba", Location = new Point(206, y), Size = new Size(180, 42) };
            btnPrueba.SetColores(Theme.Verde, Theme.VerdeHover);
            btnPrueba.Click += (s, e) => ImprimirPrueba();

            Body.Controls.Add(btnVista); Body.Controls.Add(btnPrueba);
        }

        private void ProbarCajon()
        {
            // Uses the printer and pin currently selected in the form, not the saved ones, so a
            // user can test before saving.
            string impresora = _cboImpresora.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(impresora)) { MessageBox.Show("Seleccione una impresora primero."); return; }
            try
            {
                // Index 1 ("Pin 5") sends 1, otherwise 0, the same encoding stored in CajonPin.
                RawPrinterHelper.AbrirCajon(impresora, _cboPin.SelectedIndex == 1 ? 1 : 0);
                MessageBox.Show("Se envió el pulso de apertura al cajón.\nSi no abrió, pruebe el otro pin.", "Probar cajón",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex) { MessageBox.Show(ex.Message, "Probar cajón"); }
        }

        private void ImprimirPrueba()
        {
            // The printer must be chosen even though it is not passed here directly; the sample
            // document carries the draft printer name from ConstruirTicketMuestra.
            if (string.IsNullOrEmpty(_cboImpresora.SelectedItem?.ToString()))
            { MessageBox.Show("Seleccione una impresora primero."); return; }
            try
            {
                var doc = ConstruirTicketMuestra();
                doc.AbrirCajon = false; // la prueba nunca dispara el cajón
                new TicketRenderer().Imprimir(doc);
            }
            catch (System.Exception ex) { MessageBox.Show(ex.Message, "Imprimir prueba"); }
        }

        private void ActualizarLogo()
        {
            _lblLogo.Text = string.IsNullOrEmpty(_logoPath) ? "(sin logotipo)" : System.IO.Path.GetFileName(_logoPath);
        }

        private void SeleccionarLogo()
        {
            using (var dlg = new OpenFileDialog { Filter = "Imágenes (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" })
            {
                // Cancelling keeps the previous path and checkbox state untouched.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _logoPath = dlg.FileName;
                // Choosing a file also switches on the logo option so the new image appears in
                // previews without an extra click.
                _chkLogo.Checked = true;
                ActualizarLogo();
            }
        }

        private void VistaPrevia()
        {
            try
            {
                var doc = ConstruirTicketMuestra();
                // Renders the sample ticket to an image at scale 1.7f and shows it modally; the
                // using block disposes the preview form when it closes.
                using (var prev = new TicketPreviewForm(new TicketRenderer().RenderImagen(doc, 1.7f)))
                    prev.ShowDialog(this);
            }
            catch (System.Exception ex) { MessageBox.Show(ex.Message, "Vista previa"); }
        }

        /// <summary>Ticket de ejemplo con un borrador del formulario (para vista previa/prueba).</summary>
        private TicketDocument ConstruirTicketMuestra()
        {
            // The business record is fetched and given the draft logo and a fallback name so the
            // sample reflects unsaved choices; nothing here calls GuardarNegocio.
            var neg = _app.ConfiguracionSrv.ObtenerNegocio();
            neg.LogoPath = _logoPath;
            if (string.IsNullOrWhiteSpace(neg.Nombre)) neg.Nombre = "Mi Lavandería";
            // Built as a new object from the controls instead of ObtenerTicket so preview and test
            // print use the draft; the mappings must stay identical to those in Guardar.
            var tk = new ConfiguracionTicket
            {
                Tamano = _cboTamano.SelectedIndex == 1 ? "58" : "80",
                ImpresoraPredeterminada = _cboImpresora.SelectedItem?.ToString(),
                PieTicket = _pie.Text.Trim(),
                MensajePersonalizado = _mensaje.Text.Trim(),
                MostrarLogo = _chkLogo.Checked,
                MostrarPoliticas = _chkPoliticas.Checked,
                AbrirCajon = _chkCajon.Checked,
                CajonPin = _cboPin.SelectedIndex == 1 ? 1 : 0
            };
            var orden = OrdenMuestra();
            return TicketMuestra(_app, tk, orden, neg);
        }

        /// <summary>Orden de ejemplo para previsualizar el ticket.</summary>
        public static Orden OrdenMuestra()
        {
            // Sample figures are consistent: detail amounts 90 + 55 give Subtotal and Total 145,
            // and Saldo 95 is Total 145 minus Anticipo 50; dates are relative to now, with
            // delivery one day later.
            return new Orden
            {
                Folio = "000123", ClienteNombre = "Cliente de ejemplo", ClienteTelefono = "555-123-4567",
                FechaRecepcion = System.DateTime.Now, FechaEstimadaEntrega = System.DateTime.Now.AddDays(1),
                Subtotal = 145, Total = 145, Anticipo = 50, Saldo = 95,
                Detalle = { new OrdenDetalle { Descripcion = "Lavado por kilo", Cantidad = 3, Unidad = "kg", Importe = 90 },
                            new OrdenDetalle { Descripcion = "Planchado camisa", Cantidad = 5, Unidad = "pieza", Importe = 55 } }
            };
        }

        /// <summary>Arma el ticket de muestra con una configuración y negocio dados.</summary>
        public static TicketDocument TicketMuestra(AppServices app, ConfiguracionTicket tk, Orden orden, ConfiguracionNegocio neg = null)
        {
            // When no business record is passed, the stored one is loaded; an empty or whitespace
            // name is replaced in either case so the header is never blank.
            if (neg == null) neg = app.ConfiguracionSrv.ObtenerNegocio();
            if (string.IsNullOrWhiteSpace(neg.Nombre)) neg.Nombre = "Mi Lavandería";
            // Policies are fetched only when the option is on; otherwise an empty list, not null,
            // is passed to the renderer.
            var pol = tk.MostrarPoliticas ? app.ConfiguracionSrv.Politicas() : new System.Collections.Generic.List<PoliticaServicio>();
            return new TicketRenderer().Recepcion(orden, neg, tk, pol, false);
        }

        private void Guardar()
        {
            // Starts from the stored configuration and overwrites only the fields this form edits,
            // so any other properties keep their saved values.
            var tk = _app.ConfiguracionSrv.ObtenerTicket();
            tk.Tamano = _cboTamano.SelectedIndex == 1 ? "58" : "80";
            tk.ImpresoraPredeterminada = _cboImpresora.SelectedItem?.ToString();
            tk.PieTicket = _pie.Text.Trim();
            tk.MensajePersonalizado = _mensaje.Text.Trim();
            tk.MostrarLogo = _chkLogo.Checked;
            tk.MostrarPoliticas = _chkPoliticas.Checked;
            tk.AbrirCajon = _chkCajon.Checked;
            tk.CajonPin = _cboPin.SelectedIndex == 1 ? 1 : 0;
            _app.ConfiguracionSrv.GuardarTicket(tk);

            var neg = _app.ConfiguracionSrv.ObtenerNegocio();
            // The business record is saved only when the path differs by string value; a null
            // draft compared with a stored empty string still counts as a change.
            if (neg.LogoPath != _logoPath) { neg.LogoPath = _logoPath; _app.ConfiguracionSrv.GuardarNegocio(neg); }

            // Logging happens after both saves, so an exception from either one skips the log
            // entry and leaves the form open.
            _app.BitacoraSrv.Registrar("Cambio de configuración de ticket");
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
