/*
 * Lets a user with the "config.cambiar" permission set how tickets are sent by WhatsApp. Two
 * settings belong to this machine and go to a local preferences file: the opening mode and the
 * test phone. Four settings go through the configuration service: the ticket action, country code,
 * greeting template and image-copy flag. The test send and Guardar both rebuild a
 * ConfiguracionTicket from the controls with Actual, normalize the country code with LadaValida
 * and check the phone before doing anything else. The test send builds a sample ticket and hands
 * the message to the injected opener. Guardar writes the local preference first and only then the
 * shared configuration and a log entry.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>
    /// Configuración de la integración directa con WhatsApp: cómo se abre (automático /
    /// Web / Escritorio — una preferencia de este equipo, no un secreto del servidor),
    /// la plantilla del mensaje, la acción del ticket y una prueba de envío.
    /// </summary>
    public class ConfiguracionWhatsAppForm : ModalForm
    {
        private readonly AppServices _app;
        private readonly string _rutaPreferencias;
        /// <summary>
        /// Takes the raw test phone text, the normalized country code, the message and the mode,
        /// and returns a ResultadoWhatsApp whose Abierto, Via, Telefono and Mensaje drive the
        /// status label.
        /// </summary>
        private readonly Func<string, string, string, ModoWhatsApp, ResultadoWhatsApp> _abrir;

        private ComboBox _cboAccion;
        private ComboBox _cboModo;
        private TextBox _txtLada;
        private TextBox _txtPlantilla;
        private TextBox _txtPrueba;
        private CheckBox _chkImagen;
        private Label _lblPrueba;
        private LinkLabel _lnkWeb;

        public ConfiguracionWhatsAppForm(AppServices app) : this(app, WhatsAppPreferenciasStore.Ruta, WhatsAppLauncher.Abrir)
        {
        }

        /// <summary>
        /// Constructor de pruebas: permite apuntar la preferencia de este equipo a un
        /// directorio temporal y sustituir <see cref="WhatsAppLauncher.Abrir"/> por
        /// un fake que no lance ningún navegador ni escritorio.
        /// </summary>
        internal ConfiguracionWhatsAppForm(AppServices app, string rutaPreferencias,
            Func<string, string, string, ModoWhatsApp, ResultadoWhatsApp> abrir) : base("WhatsApp: envío de tickets", 560, 650)
        {
            _app = app;
            _rutaPreferencias = rutaPreferencias;
            _abrir = abrir;
            // If the permission check throws, the body is never built and the form closes itself
            // as soon as it is shown, so the caller can still show it without special handling.
            try { _app.Sesion.ExigirPermiso("config.cambiar"); }
            catch (Exception ex) { MessageBox.Show(ex.Message); Shown += (s, e) => Close(); return; }

            ConstruirCuerpo();
            BtnAceptar.Text = "Guardar";
            BtnAceptar.Click += (s, e) => Guardar();
        }

        private void ConstruirCuerpo()
        {
            var ticket = _app.ConfiguracionSrv.ObtenerTicket();
            // These defaults stay in use when loading fails; the warning set below is later shown
            // in _lblPrueba.
            var preferencias = new WhatsAppPreferencias();
            string avisoPreferencias = null;
            try { preferencias = WhatsAppPreferenciasStore.Cargar(_rutaPreferencias); }
            catch
            {
                avisoPreferencias = "No se pudo leer la preferencia local. Seleccione cómo abrir WhatsApp y guarde de nuevo.";
            }

            int x = 16;
            int y = 6;
            Body.Controls.Add(new Label
            {
                Location = new Point(x, y), Size = new Size(512, 36),
                Font = Theme.Fuente(9F), ForeColor = Theme.TextoTenue,
                Text = "El POS prepara el ticket y abre el chat. Revise el mensaje y pulse Enviar en WhatsApp. WhatsApp necesita conexión para entregarlo; su operación queda guardada en el POS."
            });
            y += 42;

            Body.Controls.Add(Theme.Etiqueta("Abrir WhatsApp en este equipo", true, 9.5F).Pos(x, y));
            y += 22;
            _cboModo = new ComboBox
            {
                Location = new Point(x, y), Width = 320, DropDownStyle = ComboBoxStyle.DropDownList,
                Font = Theme.Fuente(10F)
            };
            _cboModo.Items.AddRange(new object[] { "Automático", "WhatsApp Web (navegador)", "WhatsApp Escritorio" });
            // The item order must match the numeric values of ModoWhatsApp, because EnviarPrueba
            // and Guardar cast the selected index straight back to the enum.
            _cboModo.SelectedIndex = (int)preferencias.Modo;
            Body.Controls.Add(_cboModo);
            y += 32;
            Body.Controls.Add(new Label
            {
                Text = "Si usa solo el navegador, seleccione WhatsApp Web. Esta elección se guarda en este equipo.",
                Location = new Point(x, y), Size = new Size(512, 28),
                Font = Theme.Fuente(8.5F), ForeColor = Theme.TextoTenue
            });
            y += 32;

            Body.Controls.Add(Theme.Etiqueta("Al terminar una operación (recibir, abonar, entregar):", true, 9.5F).Pos(x, y));
            y += 22;
            _cboAccion = new ComboBox
            {
                Location = new Point(x, y), Width = 320, DropDownStyle = ComboBoxStyle.DropDownList,
                Font = Theme.Fuente(10F)
            };
            foreach (var a in AccionTicket.Todas) _cboAccion.Items.Add(AccionTicket.Display(a));
            // Items were added in AccionTicket.Todas order, so the index in Todas is also the
            // combo index. If IndexOf returns -1, the combo has no selection and Actual falls back
            // to the first action.
            _cboAccion.SelectedIndex = Array.IndexOf(AccionTicket.Todas, AccionTicket.Normalizar(ticket.TicketAccion));
            Body.Controls.Add(_cboAccion);
            y += 42;

            Body.Controls.Add(Theme.Etiqueta("Código de país (lada)", true, 9.5F).Pos(x, y + 4));
            _txtLada = Theme.TextBox(80); _txtLada.Location = new Point(x + 170, y);
            // "52" is used only when the stored value is null; an empty stored string is shown as
            // empty.
            _txtLada.Text = ticket.WhatsAppLada ?? "52";
            Body.Controls.Add(_txtLada);
            Body.Controls.Add(new Label
            {
                Text = "México = 52", Location = new Point(x + 262, y + 5), AutoSize = true,
                Font = Theme.Fuente(9F), ForeColor = Theme.TextoTenue
            });
            y += 40;

            Body.Controls.Add(Theme.Etiqueta("Saludo que va antes del ticket", true, 9.5F).Pos(x, y));
            y += 22;
            _txtPlantilla = Theme.TextBox(512); _txtPlantilla.Location = new Point(x, y);
            _txtPlantilla.Multiline = true; _txtPlantilla.Height = 60;
            _txtPlantilla.ScrollBars = ScrollBars.Vertical;
            // A blank or whitespace-only stored template is replaced by this default greeting,
            // which uses the {cliente} and {negocio} variables.
            _txtPlantilla.Text = string.IsNullOrWhiteSpace(ticket.WhatsAppPlantilla)
                ? "Hola {cliente}, gracias por su preferencia. Le compartimos su ticket de *{negocio}*."
                : ticket.WhatsAppPlantilla;
            Body.Controls.Add(_txtPlantilla);
            y += 66;
            Body.Controls.Add(new Label
            {
                Text = "Variables: {cliente}  {negocio}  {folio}  {total}  {saldo}  {entrega}  {fecha}   ·   *texto* = negritas",
                Location = new Point(x, y), AutoSize = true,
                Font = Theme.Fuente(8.5F), ForeColor = Theme.TextoTenue
            });
            y += 26;

            _chkImagen = new CheckBox
            {
                Text = "Copiar también la imagen del ticket al portapapeles (para pegarla con Ctrl+V)",
                Location = new Point(x, y), AutoSize = true, Font = Theme.Fuente(9.5F),
                Checked = ticket.WhatsAppCopiarImagen
            };
            Body.Controls.Add(_chkImagen);
            y += 34;

            // Teléfono de prueba + botón
            Body.Controls.Add(Theme.Etiqueta("Teléfono para la prueba (un solo número)", true, 9.5F).Pos(x, y));
            y += 22;
            _txtPrueba = Theme.TextBox(200); _txtPrueba.Location = new Point(x, y);
            _txtPrueba.MaxLength = 32;
            // The test phone comes from the local preferences, not from the shared ticket
            // configuration.
            _txtPrueba.Text = preferencias.TelefonoPrueba;
            Body.Controls.Add(_txtPrueba);
            var probar = new FlatActionButton { Text = "Enviar prueba", Location = new Point(x + 212, y - 4), Size = new Size(160, 38) };
            probar.SetColores(EnviarTicketForm.VerdeWhatsApp, EnviarTicketForm.VerdeWhatsAppHover);
            probar.Click += (s, e) => EnviarPrueba();
            Body.Controls.Add(probar);
            Body.Controls.Add(new Label
            {
                Text = "10 dígitos en México. No necesita guardar para probar. Guardar conserva este número solo en este equipo.",
                Location = new Point(x, y + 32), Size = new Size(512, 32),
                Font = Theme.Fuente(8.5F), ForeColor = Theme.TextoTenue
            });
            y += 64;

            _lblPrueba = new Label
            {
                Text = avisoPreferencias ?? "",
                Location = new Point(x, y), Size = new Size(512, 32),
                Font = Theme.Fuente(8.5F), ForeColor = Theme.TextoTenue
            };
            Body.Controls.Add(_lblPrueba);
            y += 34;
            _lnkWeb = new LinkLabel
            {
                Text = "¿No abrió? Abrir en el navegador", Location = new Point(x, y), AutoSize = true,
                Font = Theme.Fuente(9F), LinkColor = Theme.Primario, Visible = false
            };
            // The link repeats the test but forces Web mode, whatever the combo says.
            _lnkWeb.LinkClicked += (s, e) => EnviarPrueba(ModoWhatsApp.Web);
            Body.Controls.Add(_lnkWeb);

            Body.AutoScroll = true;
        }

        /// <summary>Lee los controles del formulario a la configuración que se editará.</summary>
        private ConfiguracionTicket Actual()
        {
            // Starts from a freshly loaded configuration and overwrites only the four fields this
            // form edits, so every other ticket setting is written back unchanged by
            // GuardarTicket.
            var t = _app.ConfiguracionSrv.ObtenerTicket();
            // Math.Max turns a missing selection (-1) into index 0.
            t.TicketAccion = AccionTicket.Todas[Math.Max(0, _cboAccion.SelectedIndex)];
            t.WhatsAppLada = _txtLada.Text.Trim();
            t.WhatsAppPlantilla = _txtPlantilla.Text.Trim();
            t.WhatsAppCopiarImagen = _chkImagen.Checked;
            return t;
        }

        /// <summary>Si la lada ya es válida devuelve true; si no, avisa, enfoca y devuelve false.</summary>
        private bool LadaValida(ConfiguracionTicket t)
        {
            // NormalizarCodigoPais returns null when the code is not valid. On success the
            // normalized value replaces the trimmed text in t, so later validation and sending use
            // it, but the text box keeps what the user typed.
            var pais = WhatsAppLauncher.NormalizarCodigoPais(t.WhatsAppLada);
            if (pais != null) { t.WhatsAppLada = pais; return true; }
            MessageBox.Show(this, "El código de país debe tener de 1 a 4 dígitos (México = 52).",
                "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _txtLada.Focus(); _txtLada.SelectAll();
            return false;
        }

        /// <summary>
        /// The test normally uses the mode chosen in the combo; the link handler passes Web
        /// instead.
        /// </summary>
        private void EnviarPrueba() => EnviarPrueba((ModoWhatsApp)_cboModo.SelectedIndex);

        private void EnviarPrueba(ModoWhatsApp modo)
        {
            var t = Actual();
            if (!LadaValida(t)) return;
            // The phone is checked against the normalized country code, so a 10-digit local number
            // and a full number with the code can both pass.
            if (!WhatsAppLauncher.TelefonoValido(_txtPrueba.Text, t.WhatsAppLada))
            {
                MessageBox.Show(this, "Capture un solo teléfono: 10 dígitos en México o el número completo con código de país. No escriba dos números juntos.",
                    "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txtPrueba.Focus(); _txtPrueba.SelectAll();
                return;
            }
            try
            {
                // A sample order and ticket are used, so no real order is needed. The message is
                // built from the unsaved settings in t, which lets the user see the effect before
                // saving.
                var o = ConfiguracionTicketForm.OrdenMuestra();
                var doc = ConfiguracionTicketForm.TicketMuestra(_app, t, o);
                var mensaje = EnviarTicketForm.ConstruirMensaje(_app, doc, o, t);
                if (t.WhatsAppCopiarImagen)
                {
                    // Any failure while rendering or copying the image is ignored, so the chat
                    // still opens with the text message.
                    try
                    {
                        // The bitmap is disposed once it has been copied to the clipboard.
                        using (var bmp = new Services.Tickets.TicketRenderer().RenderImagen(doc, 2f))
                            Clipboard.SetImage(bmp);
                    }
                    catch { }
                }
                var r = _abrir(_txtPrueba.Text, t.WhatsAppLada, mensaje, modo);
                // The link appears after every attempt, successful or not, so the user can retry
                // in the browser.
                _lnkWeb.Visible = true;
                // Any Via other than "web" is reported as the desktop app. On failure, the
                // opener's own message is shown both in the label and in a warning box.
                _lblPrueba.Text = r.Abierto
                    ? "Se pidió abrir " + (r.Via == "web" ? "WhatsApp Web" : "WhatsApp Escritorio") + " para " + WhatsAppLauncher.Bonito(r.Telefono) + ". Revise el chat y pulse Enviar allí."
                    : r.Mensaje;
                if (!r.Abierto) MessageBox.Show(this, r.Mensaje, "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "WhatsApp"); }
        }

        private void Guardar()
        {
            var t = Actual();
            if (!LadaValida(t)) return;
            // An empty test phone is allowed when saving; a non-empty one must pass the same check
            // as the test send.
            if (!string.IsNullOrWhiteSpace(_txtPrueba.Text) && !WhatsAppLauncher.TelefonoValido(_txtPrueba.Text, t.WhatsAppLada))
            {
                MessageBox.Show(this, "El teléfono de prueba debe contener un solo número válido, o puede dejarlo vacío.",
                    "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txtPrueba.Focus();
                return;
            }

            try
            {
                // The local preference is written before the shared configuration. If that write
                // fails, the method returns early, so neither the configuration nor the log is
                // touched.
                WhatsAppPreferenciasStore.Guardar(_rutaPreferencias, new WhatsAppPreferencias
                {
                    Modo = (ModoWhatsApp)_cboModo.SelectedIndex,
                    TelefonoPrueba = _txtPrueba.Text.Trim()
                });
            }
            catch
            {
                MessageBox.Show(this, "No se pudo guardar la preferencia local de WhatsApp. Revise los permisos de su usuario de Windows.",
                    "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Only after the local save succeeds are the ticket settings stored and the change
            // logged, with the chosen action's display text.
            _app.ConfiguracionSrv.GuardarTicket(t);
            _app.BitacoraSrv.Registrar("Cambio de configuración de WhatsApp", null, null,
                "Acción del ticket: " + AccionTicket.Display(t.TicketAccion));
            // The form closes with OK only after both saves, so the caller can tell a saved change
            // from a cancel.
            DialogResult = DialogResult.OK; Close();
        }
    }
}
