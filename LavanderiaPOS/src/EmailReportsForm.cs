/*
 * Lets a branch's main computer authorize an email address with an emailed code, save report
 * preferences, send a test report and view past sends. Pressing send calls Begin, keeps the
 * returned request id and locks the name and email fields. Pressing confirm passes that id to
 * Confirm with the code and the current choices, then clears the id and unlocks the fields. Every
 * button action goes through Run, where the busy flag allows only one operation at a time and any
 * exception becomes the status text. RefreshHistory rebuilds the list and can replace the status
 * with the service's last background error.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using LavanderiaPOS.Services;

namespace LavanderiaPOS.UI.Forms;

/// <summary>Informes de ganancias por correo: la principal verifica la propiedad del
/// correo, activa y prueba los envíos, y muestra el historial de envíos.</summary>
public sealed class EmailReportsForm : ModalForm
{
    private readonly AppServices app;
    private readonly TextBox business, branch, email, code;
    private readonly CheckBox enabled, cuts, daily, weekly, alerts;
    private readonly NumericUpDown hour;
    private readonly Label status;
    private readonly Button send, confirm, save, test;
    private readonly ListView history;
    /// <summary>
    /// Holds the id returned by Begin until Confirm succeeds; a non-null value is the only thing
    /// that lets SetButtons enable the confirm button.
    /// </summary>
    private string? request;
    /// <summary>
    /// True while Run awaits an operation; it blocks new operations and cancels attempts to close
    /// the form.
    /// </summary>
    private bool busy;

    public EmailReportsForm(AppServices app) : base("Informes de ganancias por correo", 600, 760)
    {
        this.app = app;
        // The permission checks run before any control is built.
        app.Sesion.ExigirPermiso("config.cambiar");
        app.Sesion.ExigirPermiso("reportes.ver");
        app.Sesion.ExigirPermiso("reportes.utilidad");
        // Code further down uses app.Informes without null checks, so a null value is refused here
        // and the form is never built.
        if (app.Informes == null)
            throw new InvalidOperationException("Configura los informes desde la computadora principal de esta sucursal.");
        BtnAceptar.Visible = false;
        BtnCancelar.Text = "Cerrar";

        var p = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Padding = new Padding(14) };
        Body.Controls.Add(p);
        // Gives every control the same vertical margin and appends it to the top-down panel, so
        // the order of the add calls is the order on screen.
        void add(Control c) { c.Margin = new Padding(0, 4, 0, 4); p.Controls.Add(c); }
        void note(string text) => add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(525, 0),
            ForeColor = Color.FromArgb(65, 83, 99) });
        note("Recibe un PDF con cobros, gastos, compras y utilidad estimada de esta sucursal. Puedes usar el mismo correo para varias sucursales; cada informe conserva su nombre y sus cifras.");
        var current = app.Informes.Settings();
        // Null when app.Nube is null, so each later use goes through ?. and falls back.
        var nube = app.Nube?.State();
        TextBox textBox(string title, string name, int max = 100)
        {
            note(title);
            var box = new TextBox { Name = name, AccessibleName = title, Width = 505, MaxLength = max };
            add(box);
            return box;
        }
        CheckBox checkBox(string title, string name, bool value)
        {
            var c = new CheckBox { Name = name, AccessibleName = title, Text = title, AutoSize = true, MaximumSize = new Size(515, 0), Checked = value };
            add(c);
            return c;
        }
        business = textBox("Nombre del negocio", "NegocioInformes");
        // Fallback order: the saved report value, then the cloud branch's business, then the
        // locally configured business name.
        business.Text = current.Business ?? nube?.Branch?.Business ?? app.ConfiguracionSrv.ObtenerNegocio().Nombre;
        branch = textBox("Nombre de esta sucursal", "SucursalInformes");
        branch.Text = current.Branch ?? nube?.Branch?.Name ?? "";
        email = textBox("Correo del dueño o destinatario autorizado", "CorreoInformes", 254);
        email.Text = current.Email ?? nube?.Email ?? "";
        send = new Button { Name = "EnviarCodigoInformes", AccessibleName = "Enviar código para autorizar este correo",
            Text = "Enviar código para autorizar este correo", Width = 505, Height = 34, FlatStyle = FlatStyle.System };
        // These handlers refer to controls such as enabled, hour and status that are assigned
        // later in the constructor; this works because clicks can only happen after construction.
        send.Click += async (_, _) => await Run(async () =>
        {
            // Cleared before the call so that a failed Begin leaves no stale request, and
            // SetButtons then keeps the confirm button disabled. The fields a previous code
            // locked are unlocked with it, so they can be corrected.
            request = null;
            business.ReadOnly = branch.ReadOnly = email.ReadOnly = false;
            var response = await app.Informes.Begin(business.Text, branch.Text, email.Text);
            request = response.RequestId;
            business.ReadOnly = branch.ReadOnly = email.ReadOnly = true;
            status.Text = response.Message;
        });
        add(send);
        code = textBox("Código recibido por correo (seis dígitos)", "CodigoInformes", 6);
        confirm = new Button { Name = "ConfirmarInformes", AccessibleName = "Verificar correo y activar informes",
            Text = "Verificar correo y activar informes", Width = 505, Height = 34, FlatStyle = FlatStyle.System, Enabled = false };
        confirm.Click += async (_, _) => await Run(async () =>
        {
            await app.Informes.Confirm(request, code.Text, Choices());
            request = null;
            code.Clear();
            // Only the checkbox is ticked here; nothing is saved again after Confirm returns.
            enabled.Checked = true;
            business.ReadOnly = branch.ReadOnly = email.ReadOnly = false;
            status.Text = "Correo verificado. Esta computadora coordina los envíos de " + branch.Text + ".";
            RefreshHistory();
        });
        add(confirm);
        enabled = checkBox("Activar envíos automáticos", "InformesActivos", current.Enabled);
        cuts = checkBox("Enviar un informe al cerrar cada caja", "InformesCortes", current.Cuts);
        daily = checkBox("Resumen diario de todas las cajas de esta sucursal", "InformesDiarios", current.Daily);
        weekly = checkBox("Resumen semanal (lunes a domingo)", "InformesSemanales", current.Weekly);
        alerts = checkBox("Incluir aviso de insumos bajo mínimo", "InformesAlertas", current.Alerts);
        note("El diario se envía al día siguiente y el semanal el lunes, a la hora local seleccionada. Si falta conexión o el programa está cerrado, los pendientes continúan cuando vuelva a abrirlo.");
        note("Hora de envío (0 a 23)");
        hour = new NumericUpDown { Name = "HoraInformes", AccessibleName = "Hora local de envío", Minimum = 0, Maximum = 23,
            Value = Math.Max(0, Math.Min(23, current.Hour)), Width = 100 };
        add(hour);
        save = new Button { Name = "GuardarInformes", AccessibleName = "Guardar preferencias", Text = "Guardar preferencias",
            Width = 505, Height = 34, FlatStyle = FlatStyle.System };
        // A synchronous save is wrapped as a completed task, so it gets the same busy guard,
        // disabled controls and error display as the async actions.
        save.Click += async (_, _) => await Run(() =>
        {
            app.Informes.SaveChoices(Choices());
            status.Text = "Preferencias guardadas.";
            return Task.CompletedTask;
        });
        add(save);
        test = new Button { Name = "ProbarInformes", AccessibleName = "Enviar informe de prueba al correo verificado",
            Text = "Enviar informe de prueba al correo verificado", Width = 505, Height = 34, FlatStyle = FlatStyle.System };
        test.Click += async (_, _) => await Run(async () =>
        {
            await app.Informes.Test();
            status.Text = "Informe de prueba aceptado para envío al correo verificado.";
        });
        add(test);
        // With no ClientId it asks for verification; otherwise it shows the saved branch and email
        // and uses IsPrimary to say whether this computer coordinates the sends.
        status = new Label { Name = "EstadoInformes", AccessibleName = "Estado de los informes", AutoSize = true,
            MaximumSize = new Size(515, 0), Text = string.IsNullOrEmpty(current.ClientId)
                ? "Verifica el correo desde esta principal para autorizar los envíos."
                : "Sucursal: " + current.Branch + " · Correo: " + current.Email + ". " + (app.Informes.IsPrimary(current) ? "Este equipo coordina los envíos." : "Usa la principal que verificó el correo.") };
        add(status);
        note("Utilidad estimada = cobros recibidos menos gastos y compras registrados. Los saldos pendientes no se suman como cobros. Registre todos sus costos para obtener una cifra útil.");
        history = new ListView { Name = "HistorialInformes", AccessibleName = "Historial de envíos por correo",
            View = View.Details, FullRowSelect = true, GridLines = true, Width = 515, Height = 180 };
        history.Columns.Add("Informe", 75);
        history.Columns.Add("Periodo", 220);
        history.Columns.Add("Estado", 90);
        history.Columns.Add("Intentos", 60);
        history.Columns.Add("Detalle", 250);
        add(history);
        var refresh = new Button { Name = "ActualizarHistorialInformes", AccessibleName = "Actualizar historial",
            Text = "Actualizar historial", Width = 505, Height = 34, FlatStyle = FlatStyle.System };
        refresh.Click += (_, _) => RefreshHistory();
        add(refresh);
        note("La principal debe estar encendida y Mi Lavandería abierto. “Enviado” indica aceptación por el servidor de correo; revise también la carpeta de spam.");
        // Closing is refused while an operation is still awaited, because its continuation would
        // otherwise write to the controls of a closed form.
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
        RefreshHistory();
    }

    /// <summary>
    /// Reads only the five checkboxes and the hour; the business, branch and email texts are passed
    /// separately to Begin.
    /// </summary>
    private EmailReportSettings Choices() => new()
    {
        Enabled = enabled.Checked, Cuts = cuts.Checked, Daily = daily.Checked, Weekly = weekly.Checked,
        Alerts = alerts.Checked, Hour = (int)hour.Value
    };

    /// <summary>
    /// Shows progress in blue and any exception's message in red. Because busy is reset in finally,
    /// a failed operation still re-enables the form.
    /// </summary>
    private async Task Run(Func<Task> operation)
    {
        // A second click while an operation is pending is ignored without any message.
        if (busy) return;
        busy = true;
        SetButtons(false);
        status.ForeColor = Color.FromArgb(35, 108, 174);
        status.Text = "Procesando…";
        try { await operation(); }
        catch (Exception ex)
        {
            status.ForeColor = Color.FromArgb(176, 30, 45);
            status.Text = ex.Message;
        }
        finally
        {
            busy = false;
            // Re-enabling re-evaluates confirm from request. For example, if Begin throws, request
            // is still null from before the call, so confirm stays disabled.
            SetButtons(true);
        }
    }

    private void SetButtons(bool active)
    {
        // The close button is disabled along with the rest, which matches the FormClosing guard
        // while busy.
        send.Enabled = save.Enabled = test.Enabled = BtnCancelar.Enabled = active;
        confirm.Enabled = active && request != null;
        business.Enabled = branch.Enabled = email.Enabled = code.Enabled = enabled.Enabled = cuts.Enabled =
            daily.Enabled = weekly.Enabled = alerts.Enabled = hour.Enabled = active;
    }

    /// <summary>
    /// Called from the constructor, after a successful confirm and by the refresh button. It does
    /// not go through Run, so exceptions from History are not caught here.
    /// </summary>
    private void RefreshHistory()
    {
        history.Items.Clear();
        // Each entry becomes one row whose five values follow the order of the columns added in
        // the constructor; Attempts is converted to text.
        foreach (var item in app.Informes.History())
            history.Items.Add(new ListViewItem(new[]
            {
                item.Kind, item.Period, item.State, item.Attempts.ToString(), item.LastError
            }));
        // A non-null background error replaces whatever status was shown, including the verified
        // message set just before this call after a confirm, and the text colour is left
        // unchanged.
        if (app.Informes.LastBackgroundError != null) status.Text = app.Informes.LastBackgroundError;
    }
}
