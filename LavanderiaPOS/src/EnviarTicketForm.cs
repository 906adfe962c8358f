/*
 * Decides how a ticket reaches the customer after an operation: printing it, opening WhatsApp with
 * a prepared message, both, or nothing. Procesar reads the ticket configuration, fills in the
 * phone from the client record, and then either acts directly or shows this modal dialog. The
 * dialog appears when the setting says to ask, or when WhatsApp is wanted but the phone is not
 * valid. Reimprimir checks a permission, re-renders the reception ticket from a fresh copy of the
 * order and always forces the dialog. Inside the dialog, Accion validates the phone, prints, saves
 * the phone, opens WhatsApp and may store the choice. Failures in lookups, logging, clipboard and
 * saving the configuration are swallowed silently.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using LavanderiaPOS.Services.Tickets;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Al registrar una operación se pregunta cómo se entrega el ticket: imprimir, enviarlo por WhatsApp o ambos.</summary>
    public class EnviarTicketForm : ModalForm
    {
        /// <summary>
        /// Base and hover colors of the WhatsApp button built in ConstruirCuerpo.
        /// </summary>
        public static readonly Color VerdeWhatsApp = Color.FromArgb(0x12, 0x8C, 0x7E);
        public static readonly Color VerdeWhatsAppHover = Color.FromArgb(0x07, 0x5E, 0x54);

        /// <summary>
        /// Set once by the constructor; _tk is the configuration read by Procesar, so the dialog
        /// works with the values from when it was opened.
        /// </summary>
        private readonly AppServices _app;
        private readonly TicketDocument _doc;
        private readonly Orden _orden;
        private readonly ConfiguracionTicket _tk;

        /// <summary>
        /// These controls are created by ConstruirCuerpo, so they stay null until it runs; Accion
        /// and ActualizarEstadoTel read them.
        /// </summary>
        private TextBox _txtTel;
        private Label _lblTelEstado;
        private CheckBox _chkGuardarTel, _chkImagen, _chkRecordar;
        /// <summary>
        /// Filled in by ConstruirCuerpo: the first needs the config.cambiar permission, the second
        /// needs an order with a positive ClienteId.
        /// </summary>
        private bool _puedeRecordar;
        private bool _puedeGuardarTel;
        /// <summary>
        /// Guard against re-entry, so a second button click while an action is running is ignored.
        /// </summary>
        private bool _ocupado;
        /// <summary>
        /// Assigned by Procesar after construction but before ConstruirCuerpo, which reads
        /// _subtitulo to choose labels.
        /// </summary>
        private string _saludo;
        private string _subtitulo;

        /// <summary>Determina la acción del ticket según la configuración (o la pregunta) y la ejecuta.</summary>
        public static void Procesar(IWin32Window owner, AppServices app, TicketDocument doc, Orden orden,
            bool forzarPregunta = false, string saludo = null, string subtitulo = null)
        {
            // Missing inputs end the call silently, without a message.
            if (app == null || doc == null || orden == null) return;
            try
            {
                ConfiguracionTicket tk = app.ConfiguracionSrv.ObtenerTicket();
                // Forcing the question overrides the stored action. An action value that is none
                // of the compared strings neither asks, prints nor sends.
                string accion = forzarPregunta ? "preguntar" : AccionTicket.Normalizar(tk.TicketAccion);
                if (accion == "ninguno") return;
                // This may write the client's stored phone into the order, so the validity check
                // below and the dialog see it.
                CompletarTelefono(app, orden);
                bool whatsApp = accion == "whatsapp" || accion == "ambos";
                bool telInvalido = !WhatsAppLauncher.TelefonoValido(orden.ClienteTelefono, tk.WhatsAppLada);
                // Example: the action is "ambos" and the order has no valid phone. Nothing is
                // printed here; the dialog opens instead, and the user chooses again there.
                if (accion == "preguntar" || (whatsApp && telInvalido))
                {
                    using (var dlg = new EnviarTicketForm(app, doc, orden, tk))
                    {
                        dlg._saludo = saludo;
                        dlg._subtitulo = subtitulo;
                        dlg.ConstruirCuerpo();
                        dlg.ShowDialog(owner);
                    }
                    return;
                }
                // The direct path prints in silent mode: a missing printer or a print error
                // produces no message.
                if (accion == "imprimir" || accion == "ambos") Imprimir(doc, tk, true);
                if (whatsApp)
                {
                    ResultadoWhatsApp rw = EnviarWhatsApp(app, doc, orden, tk, orden.ClienteTelefono, tk.WhatsAppCopiarImagen, saludo);
                    if (!rw.Abierto)
                        MessageBox.Show(owner, rw.Mensaje, "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one raised while the dialog is shown, ends up in this
                // warning.
                MessageBox.Show(owner, "La operación quedó guardada, pero no se pudo preparar el ticket: " + ex.Message,
                    "Ticket", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Reimpresión o reenvío del ticket de recepción; siempre pregunta la acción.</summary>
        public static void Reimprimir(IWin32Window owner, AppServices app, Orden orden)
        {
            if (orden == null) return;
            // A thrown exception counts as a refusal: its message is shown and nothing else
            // happens.
            try { app.Sesion.ExigirPermiso("ticket.reimprimir"); }
            catch (Exception ex) { MessageBox.Show(owner, ex.Message, "Ticket", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try
            {
                // Orders with a positive Id are reloaded so the ticket shows current data; the
                // passed object is used when the reload finds nothing or the order has no Id.
                Orden copia = orden.Id > 0 ? (app.Ordenes.ObtenerPorId(orden.Id) ?? orden) : orden;
                ConfiguracionTicket tk = app.ConfiguracionSrv.ObtenerTicket();
                TicketDocument d = new TicketRenderer().Recepcion(copia, app.ConfiguracionSrv.ObtenerNegocio(), tk,
                    app.ConfiguracionSrv.Politicas(), true);
                // Passing true forces the dialog; greeting and subtitle stay null, so the defaults
                // are used.
                Procesar(owner, app, d, copia, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, "Ticket", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Saludo y cuerpo del WhatsApp: plantilla editable, resumen aparte y límite de longitud seguro.</summary>
        public static string ConstruirMensaje(AppServices app, TicketDocument doc, Orden orden, ConfiguracionTicket tk,
            string saludoFijo = null)
        {
            string nombre = "";
            // If the business name cannot be read, it stays empty, so {negocio} is still replaced,
            // by an empty string.
            try { nombre = app.ConfiguracionSrv.ObtenerNegocio().Nombre ?? ""; } catch { }
            // Precedence: the fixed greeting, then the configured template, then the built-in
            // default text.
            string saludo = saludoFijo ?? (string.IsNullOrWhiteSpace(tk.WhatsAppPlantilla)
                ? "Hola {cliente}, gracias por su preferencia. Le compartimos su ticket de *{negocio}*."
                : tk.WhatsAppPlantilla);
            // Placeholder values. Amounts use the custom format "$0.00", so 150.5 becomes
            // "$150.50". A missing delivery date becomes an empty string.
            Dictionary<string, string> datos = new Dictionary<string, string>
            {
                { "negocio", nombre },
                { "cliente", orden.ClienteNombre ?? "" },
                { "folio", orden.Folio ?? "" },
                { "total", orden.Total.ToString("$0.00") },
                { "saldo", orden.Saldo.ToString("$0.00") },
                { "entrega", orden.FechaEstimadaEntrega.HasValue ? orden.FechaEstimadaEntrega.Value.ToString("dd/MM/yyyy HH:mm") : "" },
                { "fecha", orden.FechaRecepcion.ToString("dd/MM/yyyy HH:mm") }
            };
            // The filled greeting and the ticket are combined by MensajeAcotado, limited to
            // WhatsAppLauncher.MaxCaracteres.
            return TicketTexto.MensajeAcotado(TicketTexto.AplicarPlantilla(saludo, datos), doc, WhatsAppLauncher.MaxCaracteres);
        }

        private static void CompletarTelefono(AppServices app, Orden orden)
        {
            // Lookup happens only when the order has no phone and refers to a client. An error
            // leaves the phone unchanged.
            if (!string.IsNullOrWhiteSpace(orden.ClienteTelefono) || orden.ClienteId <= 0) return;
            try
            {
                Cliente c = app.Clientes.ObtenerPorId(orden.ClienteId);
                orden.ClienteTelefono = c?.Telefono;
            }
            catch { }
        }

        /// <summary>Devuelve null si se imprimió o si es silencioso; si no, el mensaje del problema.</summary>
        private static string Imprimir(TicketDocument doc, ConfiguracionTicket tk, bool silencioso)
        {
            if (string.IsNullOrEmpty(doc.Impresora) && string.IsNullOrEmpty(tk.ImpresoraPredeterminada))
                return silencioso ? null : "No hay impresora configurada.\nConfigúrela en Configuración → Configuración de ticket.";
            try
            {
                // The default printer is written into the document itself, so later prints of the
                // same document reuse it.
                if (string.IsNullOrEmpty(doc.Impresora)) doc.Impresora = tk.ImpresoraPredeterminada;
                new TicketRenderer().Imprimir(doc);
                return null;
            }
            catch (Exception ex) { return silencioso ? null : "No se pudo imprimir: " + ex.Message; }
        }

        private static ResultadoWhatsApp EnviarWhatsApp(AppServices app, TicketDocument doc, Orden orden,
            ConfiguracionTicket tk, string telefono, bool copiarImagen, string saludoFijo = null)
        {
            // The message is built before the image is copied and WhatsApp is launched.
            string mensaje = ConstruirMensaje(app, doc, orden, tk, saludoFijo);
            if (copiarImagen) CopiarImagen(doc);
            ResultadoWhatsApp r = WhatsAppLauncher.Abrir(telefono, tk.WhatsAppLada, mensaje);
            // The audit entry is written only when WhatsApp opened. It uses the normalized phone
            // from the result and notes when the web version was used; logging errors are ignored.
            if (r.Abierto)
            {
                try
                {
                    app.BitacoraSrv.Registrar("Apertura de WhatsApp solicitada para ticket", "ordenes",
                        orden.Id > 0 ? (int?)orden.Id : null,
                        (doc.Titulo ?? "Ticket") + " folio " + orden.Folio + " a " + WhatsAppLauncher.Bonito(r.Telefono)
                        + (r.Via == "web" ? " (WhatsApp Web)" : ""));
                }
                catch { }
            }
            return r;
        }

        private static void CopiarImagen(TicketDocument doc)
        {
            try
            {
                // The image is rendered at scale 2 and placed on the clipboard. Any failure is
                // ignored, and WhatsApp still opens.
                using (Bitmap bmp = new TicketRenderer().RenderImagen(doc, 2f))
                    Clipboard.SetImage(bmp);
            }
            catch { }
        }

        /// <summary>
        /// Private, so instances come only from Procesar. The accept button is hidden because the
        /// three large buttons act and close the dialog themselves; cancel becomes "No enviar".
        /// </summary>
        private EnviarTicketForm(AppServices app, TicketDocument doc, Orden orden, ConfiguracionTicket tk)
            : base("¿Cómo entregar el ticket?", 560, 440)
        {
            _app = app;
            _doc = doc;
            _orden = orden;
            _tk = tk;
            BtnAceptar.Visible = false;
            BtnAceptar.Size = new Size(0, 40);
            BtnCancelar.Text = "No enviar";
            BtnCancelar.Width = 140;
        }

        private void ConstruirCuerpo()
        {
            // Controls are stacked top-down, with y accumulating the height of each row.
            int px = 16, y = 6;
            Body.Controls.Add(new Label
            {
                Text = (_doc.Titulo ?? "TICKET") + "   ·   " + _orden.Folio,
                Location = new Point(px, y), AutoSize = true,
                Font = Theme.Fuente(11f, FontStyle.Bold), ForeColor = Theme.PrimarioOsc
            });
            y += 26;
            Body.Controls.Add(new Label
            {
                Text = _subtitulo ?? (_orden.ClienteNombre + "   ·   Total " + _orden.Total.ToString("$0.00")
                    + "   ·   Saldo " + _orden.Saldo.ToString("$0.00")),
                Location = new Point(px, y), AutoSize = true,
                Font = Theme.Fuente(9.5f, FontStyle.Regular), ForeColor = Theme.TextoTenue
            });
            y += 34;

            Grande("Imprimir", Theme.Primario, Theme.PrimarioOsc, px, y,
                delegate { Accion("imprimir"); });
            // Buttons are 160 wide; steps of 176 leave a 16-pixel gap between them.
            Grande("Enviar por\nWhatsApp", VerdeWhatsApp, VerdeWhatsAppHover, px + 176, y,
                delegate { Accion("whatsapp"); });
            Grande("Imprimir y\nWhatsApp", Theme.Secundario, Color.FromArgb(0x60, 0x7D, 0x8B), px + 352, y,
                delegate { Accion("ambos"); });
            y += 84;

            Body.Controls.Add(Theme.Etiqueta(_subtitulo == null ? "Teléfono del cliente (WhatsApp)" : "Teléfono de WhatsApp", true, 9.5f).Pos(px, y));
            y += 22;
            _txtTel = Theme.TextBox(200);
            _txtTel.Location = new Point(px, y);
            _txtTel.Text = _orden.ClienteTelefono ?? "";
            // The status label is refreshed on each keystroke.
            _txtTel.TextChanged += delegate { ActualizarEstadoTel(); };
            _lblTelEstado = new Label { Location = new Point(px + 212, y + 5), Size = new Size(316, 22), Font = Theme.Fuente(9.5f, FontStyle.Regular) };
            Body.Controls.Add(_txtTel);
            Body.Controls.Add(_lblTelEstado);
            y += 40;

            // Pre-checked only when the order arrived without a phone.
            _chkGuardarTel = new CheckBox
            {
                Text = "Guardar este teléfono en la ficha del cliente",
                Location = new Point(px, y), AutoSize = true, Font = Theme.Fuente(9.5f, FontStyle.Regular),
                Checked = string.IsNullOrWhiteSpace(_orden.ClienteTelefono)
            };
            Body.Controls.Add(_chkGuardarTel);
            y += 28;
            _chkImagen = new CheckBox
            {
                Text = "Copiar también la imagen del ticket (péguela en el chat con Ctrl+V)",
                Location = new Point(px, y), AutoSize = true, Font = Theme.Fuente(9.5f, FontStyle.Regular),
                Checked = _tk.WhatsAppCopiarImagen
            };
            Body.Controls.Add(_chkImagen);
            y += 28;

            // These flags also control visibility: without permission the remember checkbox and
            // its hint are hidden, and so is the save-phone option when there is no client.
            _puedeRecordar = _app.Sesion.TienePermiso("config.cambiar");
            _puedeGuardarTel = _orden.ClienteId > 0;
            _chkGuardarTel.Visible = _puedeGuardarTel;
            _chkRecordar = new CheckBox
            {
                Text = "Recordar mi elección y no volver a preguntar",
                Location = new Point(px, y), AutoSize = true, Font = Theme.Fuente(9.5f, FontStyle.Regular),
                Visible = _puedeRecordar
            };
            Body.Controls.Add(_chkRecordar);
            y += 24;
            Body.Controls.Add(new Label
            {
                Text = "Se puede cambiar después en Configuración → WhatsApp.",
                Location = new Point(px + 18, y), AutoSize = true, Font = Theme.Fuente(8.5f, FontStyle.Regular),
                ForeColor = Theme.TextoTenue, Visible = _puedeRecordar
            });
            // Initial refresh so the status label reflects the starting phone text.
            ActualizarEstadoTel();
        }

        private void Grande(string texto, Color b, Color h, int x, int top, Action onClick)
        {
            FlatActionButton btn = new FlatActionButton { Text = texto, Size = new Size(160, 64), Location = new Point(x, top), Font = Theme.Fuente(11f, FontStyle.Bold) };
            btn.SetColores(b, h);
            btn.Click += delegate { onClick(); };
            Body.Controls.Add(btn);
        }

        private void ActualizarEstadoTel()
        {
            // A null result means the text is not one usable number. The message separates blank
            // input from invalid input.
            string n = WhatsAppLauncher.NormalizarTelefono(_txtTel.Text, _tk.WhatsAppLada);
            if (n == null)
            {
                _lblTelEstado.Text = _txtTel.Text.Trim().Length == 0 ? "Sin teléfono: capture 10 dígitos" : "Capture un solo número válido";
                _lblTelEstado.ForeColor = Theme.Rojo;
                return;
            }
            _lblTelEstado.Text = "Se enviará a " + WhatsAppLauncher.Bonito(n);
            _lblTelEstado.ForeColor = Theme.Verde;
        }

        private void Accion(string accion)
        {
            if (_ocupado) return;
            _ocupado = true;
            try
            {
                bool imprimir = accion == "imprimir" || accion == "ambos";
                bool enviarWa = accion == "whatsapp" || accion == "ambos";
                string tel = _txtTel.Text.Trim();
                // The phone is validated before anything prints, so with "ambos" a bad number
                // stops everything and keeps focus on the field.
                if (enviarWa && !WhatsAppLauncher.TelefonoValido(tel, _tk.WhatsAppLada))
                {
                    MessageBox.Show(this, "Capture un solo teléfono: 10 dígitos en México o el número completo con código de país.",
                        "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    _txtTel.Focus();
                    _txtTel.SelectAll();
                    return;
                }
                if (imprimir)
                {
                    string err = Imprimir(_doc, _tk, false);
                    if (err != null)
                    {
                        MessageBox.Show(this, err, "Imprimir", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // A print failure ends the action only for "imprimir". With "ambos",
                        // WhatsApp still opens after the warning.
                        if (!enviarWa) return;
                    }
                }
                if (enviarWa)
                {
                    // The phone is saved before WhatsApp is launched, so it is stored even if the
                    // launch fails.
                    GuardarTelefonoSiAplica(tel);
                    ResultadoWhatsApp rw = EnviarWhatsApp(_app, _doc, _orden, _tk, tel, _chkImagen.Checked, _saludo);
                    // If WhatsApp did not open, the dialog stays open and nothing is remembered.
                    if (!rw.Abierto)
                    {
                        MessageBox.Show(this, rw.Mensaje, "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
                // The choice is remembered only after every requested step succeeded. Setting
                // DialogResult and calling Close ends the modal loop.
                RecordarSiAplica(accion);
                DialogResult = DialogResult.OK;
                Close();
            }
            finally { _ocupado = false; }
        }

        private void GuardarTelefonoSiAplica(string tel)
        {
            // All three conditions are needed: permission flag, checked box, and a client id.
            if (!_puedeGuardarTel || !_chkGuardarTel.Checked || _orden.ClienteId <= 0) return;
            // An unchanged phone, compared after trimming, is not written back.
            if (tel == (_orden.ClienteTelefono ?? "").Trim()) return;
            try
            {
                Cliente c = _app.Clientes.ObtenerPorId(_orden.ClienteId);
                if (c == null) return;
                c.Telefono = tel;
                _app.ClienteSrv.Actualizar(c);
                // The order is updated only after the client record was saved without an
                // exception.
                _orden.ClienteTelefono = tel;
            }
            catch { }
        }

        private void RecordarSiAplica(string accion)
        {
            try
            {
                // The stored configuration is reloaded, so changes are compared against current
                // values rather than _tk.
                ConfiguracionTicket tk = _app.ConfiguracionSrv.ObtenerTicket();
                bool cambio = false;
                if (_puedeRecordar && _chkRecordar.Checked && tk.TicketAccion != accion)
                {
                    tk.TicketAccion = accion;
                    cambio = true;
                }
                // The image preference is saved whenever it differs and the user may change
                // configuration, even if "remember" is unchecked.
                if (_puedeRecordar && tk.WhatsAppCopiarImagen != _chkImagen.Checked)
                {
                    tk.WhatsAppCopiarImagen = _chkImagen.Checked;
                    cambio = true;
                }
                if (!cambio) return;
                _app.ConfiguracionSrv.GuardarTicket(tk);
                // The log entry always describes the ticket action, even when only the image
                // preference changed.
                _app.BitacoraSrv.Registrar("Cambio de configuración de ticket", null, null,
                    "Acción del ticket: " + AccionTicket.Display(tk.TicketAccion));
            }
            catch { }
        }
    }
}
