/*
 * Windows Forms window that lists the administrative reports the session may see and runs the
 * selected one for a date range. The data comes either from local report descriptors or from cloud
 * daily summaries of the account's branches, and is shown as a grid or a bar or pie chart, with
 * CSV export, PDF export and printing. Selecting a report, a branch or the Hoy or Generar buttons
 * leads to Generar, which stores the result in _actual; Mostrar then fills the grid and
 * AplicarVista picks grid or chart. Export and print all read _actual. Remote queries need a token
 * from CargarSucursales held in _owner, and the _generacion counter lets late async results be
 * discarded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Services;
using LavanderiaPOS.UI.Controls;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Reports;

namespace LavanderiaPOS.UI.Forms
{
    /// <summary>Catálogo de reportes administrativos con exportación CSV y PDF e impresión.</summary>
    public class ReportesForm : AppForm
    {
        private readonly AppServices _app;
        private ListBox _lista;
        private DateTimePicker _desde, _hasta;
        private DataGridView _grid;
        private ChartPanel _chart;
        private FlatActionButton _bTabla, _bBarras, _bPastel;
        private int _vista; // 0=tabla,1=barras,2=pastel
        private Label _lblResumen;
        /// <summary>
        /// Last result that finished and is still current. It is null while a query runs or after a
        /// failure, and the export and print buttons refuse to work while it is null.
        /// </summary>
        private ReporteResultado _actual;
        private ComboBox _sucursal;
        private Label _estadoSucursal;
        /// <summary>
        /// Verified cloud account whose Token authorizes remote branch queries. Its token is
        /// cleared when another account replaces it and when the form closes.
        /// </summary>
        private CloudReply _owner;
        /// <summary>
        /// Raised at the start of each Generar call and on close. Each call captures its own value
        /// and, after every await, drops its result if a newer call or the close has moved the
        /// counter on.
        /// </summary>
        private int _generacion;
        /// <summary>
        /// Kept in the same order as the _lista items, so a list index is also an index into this
        /// list.
        /// </summary>
        private readonly List<ReporteDescriptor> _descriptores = new List<ReporteDescriptor>();
        /// <summary>
        /// Branches returned by the last account verification; ResumenTodas reads them for the "all
        /// branches" option.
        /// </summary>
        private readonly List<CloudBranch> _cuentaSucursales = new List<CloudBranch>();

        /// <summary>
        /// The UI is built before the permission check, so the form always has its controls even
        /// when it is about to close.
        /// </summary>
        public ReportesForm(AppServices app)
        {
            _app = app;
            ConstruirUI();
            try
            {
                _app.Sesion.ExigirPermiso("reportes.ver");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                // On a denied permission the close is deferred to the Shown event, and the list is
                // never loaded.
                Shown += delegate { Close(); };
                return;
            }
            CargarLista();
            // Closing bumps the generation so a pending remote query discards its result, and
            // drops the cloud token.
            FormClosed += delegate
            {
                _generacion++;
                if (_owner != null) _owner.Token = null;
            };
        }

        private void ConstruirUI()
        {
            Text = "Reportes administrativos";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(980, 640);
            BackColor = Theme.Fondo;
            Font = Theme.Fuente(9.5f);

            var hdr = Theme.Header("Reportes administrativos");
            Controls.Add(hdr);

            var izq = new Panel { Dock = DockStyle.Left, Width = 240, BackColor = Color.White, Padding = new Padding(8) };
            izq.Controls.Add(new Label { Text = "Reportes", Dock = DockStyle.Top, Height = 26, Font = Theme.Fuente(10, FontStyle.Bold), ForeColor = Theme.PrimarioOsc });
            _lista = new ListBox { Dock = DockStyle.Fill, Font = Theme.Fuente(10), BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };
            // Any change of selection, including ones made in code, regenerates the report.
            _lista.SelectedIndexChanged += delegate { Generar(); };
            izq.Controls.Add(_lista);
            // Moving the Fill list box to the front makes it dock after the top label, so the
            // label keeps its strip.
            izq.Controls.SetChildIndex(_lista, 0);
            Controls.Add(izq);

            // Filtros de fecha
            var filtros = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.White, Padding = new Padding(10) };
            filtros.Controls.Add(Theme.Etiqueta("Del:", true).Pos(10, 16));
            _desde = new DateTimePicker { Location = new Point(50, 12), Width = 140, Format = DateTimePickerFormat.Short, Value = DateTime.Today, Font = Theme.Fuente(10) };
            filtros.Controls.Add(_desde);
            filtros.Controls.Add(Theme.Etiqueta("al:", true).Pos(200, 16));
            _hasta = new DateTimePicker { Location = new Point(230, 12), Width = 140, Format = DateTimePickerFormat.Short, Value = DateTime.Today, Font = Theme.Fuente(10) };
            filtros.Controls.Add(_hasta);
            var btnGen = new FlatActionButton { Text = "Generar", Size = new Size(90, 28), Location = new Point(460, 11) };
            btnGen.SetColores(Theme.Verde, Theme.VerdeHover);
            btnGen.Click += delegate { Generar(); };
            filtros.Controls.Add(btnGen);
            var btnHoy = new FlatActionButton { Text = "Hoy", Size = new Size(64, 28), Location = new Point(390, 11) };
            btnHoy.SetColores(Theme.Primario, Theme.PrimarioOsc);
            // Sets a single day, so a remote branch query (which needs Del equal to al) can run,
            // and switches to the earnings report.
            btnHoy.Click += delegate { _desde.Value = _hasta.Value = DateTime.Today; SeleccionarGanancias(); Generar(); };
            filtros.Controls.Add(btnHoy);

            // Botones de vista (tabla / barras / pastel)
            _bTabla = VistaBtn("Tabla", 570, delegate { CambiarVista(0); });
            _bBarras = VistaBtn("Barras", 666, delegate { CambiarVista(1); });
            _bPastel = VistaBtn("Pastel", 762, delegate { CambiarVista(2); });
            filtros.Controls.Add(_bTabla);
            filtros.Controls.Add(_bBarras);
            filtros.Controls.Add(_bPastel);
            Controls.Add(filtros);

            var cuenta = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Color.White };
            cuenta.Controls.Add(Theme.Etiqueta("Sucursal de ganancias", true).Pos(10, 12));
            _sucursal = new ComboBox { Name = "SucursalGanancias", AccessibleName = "Sucursal de ganancias",
                DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(185, 8), Width = 305,
                DropDownWidth = 550 };
            // The first option has no Id, and a null Id means "query local data" throughout the
            // form.
            _sucursal.Items.Add(new SucursalOpcion { Nombre = "Esta sucursal · " + (_app.Nube?.State()?.Branch?.Name ?? "datos locales") });
            _sucursal.SelectedIndex = 0;
            // Choosing a branch forces the earnings report and locks the list for remote options
            // before regenerating.
            _sucursal.SelectedIndexChanged += delegate { SeleccionarGanancias(); Generar(); };
            cuenta.Controls.Add(_sucursal);
            var conectar = new FlatActionButton { Name = "ConectarSucursalesReportes",
                Text = "Sucursales de mi cuenta", Location = new Point(505, 8), Size = new Size(220, 30) };
            conectar.SetColores(Theme.Primario, Theme.PrimarioOsc);
            conectar.Click += async delegate { await CargarSucursales(conectar); };
            // The button is usable only when a cloud service exists and the current user is an
            // active administrator.
            conectar.Enabled = _app.Nube != null && EsAdministrador();
            cuenta.Controls.Add(conectar);
            _estadoSucursal = new Label { Name = "EstadoSucursalGanancias", Location = new Point(10, 44),
                AutoSize = true, MaximumSize = new Size(850, 0), ForeColor = Theme.Texto,
                Text = "Datos locales de esta sucursal. Para consultar otra, verifica el correo administrador de tu cuenta." };
            cuenta.Controls.Add(_estadoSucursal);
            Controls.Add(cuenta);

            _lblResumen = new Label
            {
                Dock = DockStyle.Top, Height = 64, Font = Theme.Fuente(10.5f, FontStyle.Bold), ForeColor = Theme.PrimarioOsc,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 0, 0),
                BackColor = Color.FromArgb(232, 240, 254)
            };
            Controls.Add(_lblResumen);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            Theme.EstilizarGrid(_grid);
            _chart = new ChartPanel { Dock = DockStyle.Fill, Visible = false };
            var centro = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = Theme.Fondo };
            centro.Controls.Add(_chart);
            centro.Controls.Add(_grid);
            Controls.Add(centro);

            // Barra de acciones inferior.
            var acciones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, FlowDirection = FlowDirection.RightToLeft, BackColor = Color.FromArgb(236, 239, 241), Padding = new Padding(10) };
            acciones.Controls.Add(Btn("Cerrar", Theme.Secundario, Color.FromArgb(96, 125, 139), delegate { Close(); }));
            acciones.Controls.Add(Btn("Exportar PDF", Theme.Primario, Theme.PrimarioOsc, delegate { ExportarPdf(); }));
            acciones.Controls.Add(Btn("Exportar CSV", Theme.Primario, Theme.PrimarioOsc, delegate { ExportarCsv(); }));
            acciones.Controls.Add(Btn("Imprimir", Theme.Verde, Theme.VerdeHover, delegate { Imprimir(); }));
            Controls.Add(acciones);

            // WinForms docks controls from the highest child index down, so the header docks first
            // at the very top, then cuenta, filtros and the summary label below it. The bottom bar
            // and left panel follow, and centro fills what is left last.
            Controls.SetChildIndex(hdr, 6);
            Controls.SetChildIndex(cuenta, 5);
            Controls.SetChildIndex(filtros, 4);
            Controls.SetChildIndex(_lblResumen, 3);
            Controls.SetChildIndex(acciones, 2);
            Controls.SetChildIndex(izq, 1);
            Controls.SetChildIndex(centro, 0);

        }

        private FlatActionButton Btn(string t, Color b, Color h, EventHandler onClick)
        {
            var btn = new FlatActionButton { Text = t, Size = new Size(140, 44), Margin = new Padding(6, 0, 6, 0) };
            btn.SetColores(b, h);
            btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// Unlike Btn, no colors are set here; AplicarVista paints these buttons to mark the active
        /// view.
        /// </summary>
        private FlatActionButton VistaBtn(string t, int x, Action onClick)
        {
            var b = new FlatActionButton { Text = t, Size = new Size(90, 28), Location = new Point(x, 11) };
            b.Click += delegate { onClick(); };
            return b;
        }
        private void CambiarVista(int v) { _vista = v; AplicarVista(); }

        /// <summary>
        /// Earnings reports are recognized by title prefix. They only allow the table view: the
        /// chart buttons are disabled and the view is forced back to 0. For any other view the
        /// chart data is rebuilt from _actual on every call.
        /// </summary>
        private void AplicarVista()
        {
            bool gan = _actual != null && _actual.Titulo.StartsWith("Ganancias y cobros", StringComparison.Ordinal);
            _bBarras.Enabled = _bPastel.Enabled = !gan;
            if (gan) _vista = 0;
            _bTabla.SetColores(_vista == 0 ? Theme.Primario : Theme.Secundario, Theme.PrimarioOsc);
            _bBarras.SetColores(_vista == 1 ? Theme.Primario : Theme.Secundario, Theme.PrimarioOsc);
            _bPastel.SetColores(_vista == 2 ? Theme.Primario : Theme.Secundario, Theme.PrimarioOsc);
            bool tabla = _vista == 0;
            _grid.Visible = tabla;
            _chart.Visible = !tabla;
            if (!tabla && _actual != null)
            {
                string titulo;
                var datos = ConstruirDatosGrafica(_actual, out titulo);
                _chart.SetDatos(titulo, datos, _vista == 2 ? ChartPanel.Tipo.Pastel : ChartPanel.Tipo.Barras);
            }
        }

        /// <summary>Prepara datos para graficar sin alterar los datos técnicos del reporte.</summary>
        private List<KeyValuePair<string, decimal>> ConstruirDatosGrafica(ReporteResultado r, out string titulo)
        {
            titulo = r.Titulo;
            // The category column is the first text column, falling back to the first date or
            // date-time column.
            int catIdx = r.Columnas.FindIndex(c => c.Tipo == ColTipo.Texto);
            if (catIdx < 0) catIdx = r.Columnas.FindIndex(c => c.Tipo == ColTipo.Fecha || c.Tipo == ColTipo.DateTime);
            // The value column is preferably a totalized currency column, then any currency
            // column, then any totalized column.
            int valIdx = r.Columnas.FindIndex(c => c.Tipo == ColTipo.Moneda && c.Totalizar);
            if (valIdx < 0) valIdx = r.Columnas.FindIndex(c => c.Tipo == ColTipo.Moneda);
            if (valIdx < 0) valIdx = r.Columnas.FindIndex(c => c.Totalizar);
            if (catIdx < 0 || valIdx < 0 || r.Filas.Count == 0)
            { titulo = r.Titulo + " — este reporte no se puede graficar"; return new List<KeyValuePair<string, decimal>>(); }
            titulo = r.Titulo + "  ·  " + r.Columnas[valIdx].Titulo + " por " + r.Columnas[catIdx].Titulo;

            // Rows are grouped by their displayed category text; orden keeps first-seen order so
            // equal magnitudes stay in that order after the stable sort.
            var acum = new Dictionary<string, decimal>();
            var orden = new List<string>();
            foreach (var fila in r.Filas)
            {
                string k = ReporteFormato.Mostrar(fila[catIdx], r.Columnas[catIdx].Tipo);
                if (string.IsNullOrWhiteSpace(k)) k = "(sin dato)";
                decimal v = ToDecimal(fila[valIdx]);
                if (!acum.ContainsKey(k)) { acum[k] = 0; orden.Add(k); }
                acum[k] += v;
            }
            var lista = orden.Select(k => new KeyValuePair<string, decimal>(k, acum[k]))
                             .OrderByDescending(kv => Math.Abs(kv.Value)).ToList();
            // With more than 12 categories the top 11 are kept and the rest are summed into
            // "Otros". Example: 15 categories give 11 entries plus "Otros" holding the signed sum
            // of the remaining 4.
            if (lista.Count > 12)
            {
                decimal resto = lista.Skip(11).Sum(kv => kv.Value);
                lista = lista.Take(11).ToList();
                lista.Add(new KeyValuePair<string, decimal>("Otros", resto));
            }
            return lista;
        }

        /// <summary>
        /// Converts a cell to decimal with invariant culture, so "12.5" reads as 12.5. Null, DBNull
        /// and values that fail to convert count as 0, so one bad cell does not abort a chart.
        /// </summary>
        private static decimal ToDecimal(object o)
        {
            if (o == null || o is DBNull) return 0;
            try { return Convert.ToDecimal(o, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        private void CargarLista()
        {
            // Without the reportes.utilidad permission, the two earnings reports are left out of
            // the list.
            _descriptores.AddRange(_app.ReporteSrv.Disponibles().Where(d =>
                _app.Sesion.TienePermiso("reportes.utilidad") || (d.Nombre != "Ganancias y cobros" && d.Nombre != "Utilidad estimada")));
            foreach (var d in _descriptores)
                _lista.Items.Add(d.Nombre);
            // Setting the first index raises SelectedIndexChanged, so the first report is
            // generated right away.
            if (_lista.Items.Count > 0) _lista.SelectedIndex = 0;
        }

        private void SeleccionarGanancias()
        {
            // If the earnings report was filtered out, the current selection is left as it is.
            int i = _descriptores.FindIndex(d => d.Nombre == "Ganancias y cobros");
            if (i >= 0) _lista.SelectedIndex = i;
            // The list is locked while a remote option is selected, because remote queries always
            // produce the branch summary whatever report is chosen.
            _lista.Enabled = (_sucursal.SelectedItem as SucursalOpcion)?.Id == null;
        }

        /// <summary>
        /// The user is reloaded by Id instead of trusting the session copy. It must still be active
        /// and its role name must match "Administrador" exactly (ordinal comparison).
        /// </summary>
        private bool EsAdministrador()
        {
            if (_app.UsuarioActual == null) return false;
            var actual = _app.Usuarios.ObtenerPorId(_app.UsuarioActual.Id);
            return actual != null && actual.Activo && string.Equals(actual.RolNombre, "Administrador", StringComparison.Ordinal);
        }

        /// <summary>
        /// Throws on the first failed check. Callers run it again after each await so that a
        /// session change during the wait is caught before results are used.
        /// </summary>
        private void ExigirAdministrador()
        {
            CloudAccountValidation.RequireAdmin(_app, "reportes.utilidad");
            _app.Sesion.ExigirPermiso("config.cambiar");
            _app.Sesion.ExigirPermiso("reportes.ver");
            _app.Sesion.ExigirPermiso("reportes.utilidad");
        }

        /// <summary>
        /// Verifies an account through the login dialog, fetches its branches and rebuilds the
        /// branch combo. candidate holds a token not yet adopted, so the finally block clears it on
        /// every early return or exception.
        /// </summary>
        private async Task CargarSucursales(Button boton)
        {
            if (_app.Nube == null) return;
            boton.Enabled = false;
            CloudReply candidate = null;
            try
            {
                ExigirAdministrador();
                using (var login = new CloudBackupForm(_app, null, true, true, null, null))
                {
                    if (login.ShowDialog(this) != DialogResult.OK) return;
                    var respuesta = candidate = login.VerifiedAccount;
                    if (respuesta == null || string.IsNullOrEmpty(respuesta.Token)) return;
                    // When this installation is bound to an account, only that account's
                    // administrator may be used; the new token is cleared before rejecting.
                    if (!string.IsNullOrEmpty(_app.Nube.BoundAccount) &&
                        respuesta.AccountId != _app.Nube.BoundAccount)
                    { respuesta.Token = null; throw new InvalidOperationException("Usa el correo administrador de la cuenta vinculada a esta sucursal."); }
                    var principal = await new CloudBackupClient(AppServices.RaizNube() + "lavanderia-local-respaldos/api/v1/")
                        .Request("branches", respuesta.Token);
                    // The await may finish after the form closed; the fresh token is then
                    // discarded instead of stored.
                    if (IsDisposed) { respuesta.Token = null; return; }
                    ExigirAdministrador();
                    // The previous owner's token is cleared before it is replaced, so only one
                    // verified token stays live.
                    if (_owner != null) _owner.Token = null;
                    _owner = respuesta;
                    candidate = null;

                    // Rebuilding the items resets the selection to the local option.
                    _sucursal.Items.Clear();
                    _sucursal.Items.Add(new SucursalOpcion { Nombre = "Esta sucursal · " + (_app.Nube?.State()?.Branch?.Name ?? "datos locales") });
                    _cuentaSucursales.Clear();
                    _cuentaSucursales.AddRange(principal.Branches);
                    // The "all branches" option, Id "*", appears only when the account has more
                    // than one branch.
                    if (_cuentaSucursales.Count > 1)
                        _sucursal.Items.Add(new SucursalOpcion { Id = "*", Nombre = "Todas mis sucursales · total del día" });
                    string local = _app.Nube.State()?.Branch?.Id;
                    // The branch matching this installation's own branch Id is left out, since the
                    // first option already covers it with local data.
                    foreach (var branch in principal.Branches.Where(b => b.Id != local))
                        _sucursal.Items.Add(new SucursalOpcion { Id = branch.Id, Nombre = branch.Business + " · " + branch.Name + " · nube" });
                    _sucursal.SelectedIndex = 0;
                    _estadoSucursal.Text = "Cuenta verificada: " + respuesta.Email + ". Las consultas remotas muestran la última actualización enviada por cada principal.";
                }
            }
            catch (Exception ex) { _estadoSucursal.Text = ex.Message; }
            finally
            {
                if (candidate != null) candidate.Token = null;
                // The button is re-enabled only if the user still passes the administrator check.
                if (!IsDisposed) boton.Enabled = EsAdministrador();
            }
        }

        /// <summary>
        /// Validates the dates and produces a result either remotely, for a single day, or locally
        /// for the range; stale or failed runs leave the screen as a newer run set it. The method
        /// is async void because it is called from event handlers, so every exception is handled
        /// inside it.
        /// </summary>
        private async void Generar()
        {
            if (_lista.SelectedIndex < 0 || _lista.SelectedIndex >= _descriptores.Count) return;
            int version = ++_generacion;
            var desc = _descriptores[_lista.SelectedIndex];
            var branch = _sucursal.SelectedItem as SucursalOpcion;
            // Clearing before the query means a failure never leaves an older report exportable.
            _actual = null;
            _grid.Rows.Clear();
            try
            {
                if (_hasta.Value.Date < _desde.Value.Date)
                    throw new InvalidOperationException("La fecha final no puede ser anterior a la inicial.");
                ReporteResultado r;
                // A non-null Id means a remote branch ("*" for all of them); the selected
                // descriptor is not used on this path.
                if (branch?.Id != null)
                {
                    ExigirAdministrador();
                    if (_owner == null || string.IsNullOrEmpty(_owner.Token))
                        throw new InvalidOperationException("Verifica de nuevo el correo administrador para consultar sucursales.");
                    if (_desde.Value.Date != _hasta.Value.Date)
                        throw new InvalidOperationException("Para una sucursal remota, selecciona el mismo día en Del y al, o pulsa Hoy.");
                    _estadoSucursal.Text = "Consultando la última actualización de " + branch.Nombre + "…";
                    var summary = branch.Id == "*" ? await ResumenTodas(_desde.Value.Date)
                                  : await _app.Nube.GetBranchSummary(_owner, branch.Id, _desde.Value.Date);
                    // Dropped if the form closed or another Generar started while waiting.
                    if (IsDisposed || version != _generacion) return;
                    ExigirAdministrador();
                    r = ResumenRemoto(summary);
                    DateTime generado; bool hayFecha = DateTime.TryParse(summary.GeneratedUtc,
                        CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out generado);
                    // Example: on today's date, a summary generated at 10:00 UTC read at 10:07 UTC
                    // is 7 minutes old, over the 5-minute limit, so the "pending update" warning
                    // is shown instead of the generic delay note.
                    _estadoSucursal.Text = "Sucursal: " + branch.Nombre + (branch.Id == "*" ? " · Actualización más antigua: " : " · Última actualización: ") +
                        (hayFecha ? generado.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss") : "no disponible") +
                        (hayFecha && _desde.Value.Date == DateTime.Today && DateTime.UtcNow - generado.ToUniversalTime() > TimeSpan.FromMinutes(5)
                            ? " · Datos pendientes de actualizar; revisa conexión y principal encendida."
                            : " · Los datos remotos pueden tener demora.");
                }
                else
                {
                    // Local reports receive the full picker values for the range.
                    r = desc.Generar(_desde.Value, _hasta.Value);
                    _estadoSucursal.Text = "Esta sucursal · datos locales consultados a las " + DateTime.Now.ToString("HH:mm:ss") + ". El pendiente es el saldo actual, separado de los cobros del periodo.";
                }
                if (IsDisposed || version != _generacion) return;
                _actual = r;
                Mostrar(r);
            }
            catch (Exception ex)
            {
                // Errors from superseded runs are ignored, so they cannot overwrite a newer
                // report.
                if (!IsDisposed && version == _generacion)
                {
                    _actual = null;
                    _grid.Rows.Clear();
                    _lblResumen.Text = "Sin datos para esta consulta.";
                    _estadoSucursal.Text = ex.Message;
                }
            }
        }

        /// <summary>
        /// Asks for every branch's summary in parallel and adds them into one summary. A failed
        /// branch is rethrown with its name, and awaiting WhenAll surfaces one such exception.
        /// </summary>
        private async Task<CloudDailySummary> ResumenTodas(DateTime day)
        {
            if (_cuentaSucursales.Count == 0) throw new InvalidOperationException("Verifica la cuenta para cargar sus sucursales.");
            var tareas = _cuentaSucursales.Select(async b =>
            {
                try { return await _app.Nube.GetBranchSummary(_owner, b.Id, day); }
                catch (Exception ex)
                { throw new InvalidOperationException("No se puede calcular el total: " + b.Name + " no tiene un resumen disponible para este día. " + ex.Message); }
            }).ToArray();
            var resultados = await Task.WhenAll(tareas);
            // A missing summary fails the whole total rather than summing only part of the
            // branches.
            if (resultados.Any(r => r == null))
                throw new InvalidOperationException("No se puede calcular el total: falta el resumen de una sucursal para este día.");
            // GeneratedUtc takes the smallest string among the results, which the status line
            // labels as the oldest update; the money and order fields are plain sums.
            return new CloudDailySummary
            {
                Business = "Todas mis sucursales", Branch = resultados.Length + " sucursales autorizadas",
                Date = day.ToString("yyyy-MM-dd"), GeneratedUtc = resultados.Min(r => r.GeneratedUtc),
                Sales = resultados.Sum(r => r.Sales), Orders = resultados.Sum(r => r.Orders),
                Cash = resultados.Sum(r => r.Cash), Card = resultados.Sum(r => r.Card),
                Expenses = resultados.Sum(r => r.Expenses), Purchases = resultados.Sum(r => r.Purchases),
                Profit = resultados.Sum(r => r.Profit), Outstanding = resultados.Sum(r => r.Outstanding)
            };
        }

        /// <summary>
        /// Turns a daily summary into a two-column concept/amount table. No column is totalized, so
        /// Mostrar adds no total row, and the title prefix keeps the view on the table.
        /// </summary>
        private static ReporteResultado ResumenRemoto(CloudDailySummary s)
        {
            if (s == null) throw new InvalidOperationException("Esta sucursal todavía no ha enviado un resumen para ese día.");
            var r = new ReporteResultado { Titulo = "Ganancias y cobros · " + s.Business + " · " + s.Branch,
                Columnas = new List<ColumnaReporte> { new ColumnaReporte("Concepto", "concepto", ColTipo.Texto, false), new ColumnaReporte("Monto", "monto", ColTipo.Moneda, false) } };
            r.Filas.Add(new object[] { "Ventas del día (órdenes registradas)", s.Sales });
            // The order count goes into the summary strip, not the table, because its column would
            // be currency.
            r.Resumen.Add(new KeyValuePair<string,string>("Órdenes", s.Orders.ToString()));
            r.Filas.Add(new object[] { "Cobrado en efectivo (anticipos + abonos)", s.Cash });
            r.Filas.Add(new object[] { "Cobrado con tarjeta (anticipos + abonos)", s.Card });
            // Total collected is computed here as cash plus card; profit and outstanding balance
            // are taken as sent.
            r.Filas.Add(new object[] { "Total cobrado", s.Cash + s.Card });
            r.Filas.Add(new object[] { "(-) Gastos registrados", s.Expenses });
            r.Filas.Add(new object[] { "(-) Compras registradas", s.Purchases });
            r.Filas.Add(new object[] { "Utilidad estimada del día", s.Profit });
            r.Filas.Add(new object[] { "Saldo pendiente de la sucursal al enviar el resumen", s.Outstanding });
            r.Resumen.Add(new KeyValuePair<string,string>("Cálculo", "Cobros menos gastos y compras registrados. Los pendientes no son cobros. Datos al " + s.GeneratedUtc));
            return r;
        }

        /// <summary>
        /// Rebuilds the grid columns from the report every time, since each report has its own
        /// columns.
        /// </summary>
        private void Mostrar(ReporteResultado r)
        {
            _grid.Columns.Clear(); _grid.Rows.Clear();
            foreach (var col in r.Columnas)
            {
                int ix = _grid.Columns.Add(col.Campo, col.Titulo);
                if (col.Tipo == ColTipo.Moneda || col.Tipo == ColTipo.Numero || col.Tipo == ColTipo.Porcenta)
                    _grid.Columns[ix].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                // Fill weights give text columns 2.2 times the width of numeric ones, date-time
                // 1.5 and date 1.1.
                _grid.Columns[ix].FillWeight = col.Tipo == ColTipo.Texto ? 220 : col.Tipo == ColTipo.DateTime ? 150 : col.Tipo == ColTipo.Fecha ? 110 : 100;
            }
            foreach (var fila in r.Filas)
            {
                var vals = new object[r.Columnas.Count];
                for (int i = 0; i < r.Columnas.Count; i++)
                    vals[i] = ReporteFormato.Mostrar(fila[i], r.Columnas[i].Tipo);
                _grid.Rows.Add(vals);
            }
            // The totals row is added only when there are rows and at least one totalized column.
            // "TOTAL" goes in the first column only if that column is not totalized itself.
            if (r.Filas.Count > 0 && r.Columnas.Any(c => c.Totalizar))
            {
                var totales = new object[r.Columnas.Count];
                for (int i = 0; i < r.Columnas.Count; i++)
                {
                    if (r.Columnas[i].Totalizar)
                        totales[i] = ReporteFormato.Mostrar(ReporteFormato.SumaColumna(r, i), r.Columnas[i].Tipo);
                    else if (i == 0)
                        totales[i] = "TOTAL";
                    else
                        totales[i] = "";
                }
                int ix = _grid.Rows.Add(totales);
                _grid.Rows[ix].DefaultCellStyle.Font = Theme.Fuente(9.5f, FontStyle.Bold);
                _grid.Rows[ix].DefaultCellStyle.BackColor = Color.FromArgb(232, 240, 254);
            }
            // Report summary pairs take priority; otherwise the strip shows the title and row
            // count.
            _lblResumen.Text = r.Resumen.Count > 0
                ? string.Join("    |    ", r.Resumen.Select(kv => kv.Key + ": " + kv.Value))
                : r.Titulo + "  (" + r.Filas.Count + " registros)";
            // Runs last so the view and chart match the new _actual.
            AplicarVista();
        }

        private void ExportarCsv()
        {
            if (_actual == null) { MessageBox.Show("Genere un reporte primero."); return; }
            using (var sfd = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = NombreArchivo() + ".csv" })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try { ReporteExporter.ToCsv(_actual, sfd.FileName); MessageBox.Show("Exportado a:\n" + sfd.FileName); }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
            }
        }

        private void ExportarPdf()
        {
            if (_actual == null) { MessageBox.Show("Genere un reporte primero."); return; }
            // PDF export depends on the Windows printer with this exact name; without it the user
            // is pointed to Imprimir.
            if (!PrinterSettings.InstalledPrinters.Cast<string>().Any(p => p == "Microsoft Print to PDF"))
            { MessageBox.Show("No se encontró la impresora \"Microsoft Print to PDF\".\nUse el botón Imprimir y seleccione una impresora PDF, o instale la función en Windows.", "Exportar PDF", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (var sfd = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = NombreArchivo() + ".pdf" })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                using (var pd = CrearDocumento())
                {
                    pd.PrinterSettings.PrinterName = "Microsoft Print to PDF";
                    // Printing to a file with the chosen name sends the printer's output to that
                    // path instead of asking for one.
                    pd.PrinterSettings.PrintToFile = true;
                    pd.PrinterSettings.PrintFileName = sfd.FileName;
                    try { pd.Print(); MessageBox.Show("PDF generado:\n" + sfd.FileName); }
                    catch (Exception ex) { MessageBox.Show(ex.Message); }
                }
            }
        }

        private void Imprimir()
        {
            if (_actual == null) { MessageBox.Show("Genere un reporte primero."); return; }
            using (var pd = CrearDocumento())
            using (var pdlg = new PrintDialog { Document = pd })
                if (pdlg.ShowDialog(this) == DialogResult.OK)
                    try { pd.Print(); } catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Builds a file name from the report title: invalid file-name characters and spaces both
        /// become "_", so "Ventas por día" gives "Ventas_por_día".
        /// </summary>
        private string NombreArchivo()
        {
            string nombre = _actual?.Titulo ?? "reporte";
            foreach (var c in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(c, '_');
            return nombre.Replace(' ', '_');
        }

        /// <summary>
        /// Landscape is used for more than four columns. BeginPrint resets the paging state, so
        /// every print or PDF job starts at row 0 and recomputes widths for its own page size.
        /// </summary>
        private PrintDocument CrearDocumento()
        {
            var pd = new PrintDocument { DocumentName = _actual.Titulo,
                DefaultPageSettings = { Landscape = _actual.Columnas.Count > 4 } };
            pd.BeginPrint += delegate { _printRow = 0; _printAnchos = null; };
            pd.PrintPage += OnPrintPage;
            return pd;
        }

        /// <summary>
        /// Paging state shared between PrintPage calls of one job: the next row to print and the
        /// column widths fixed on the first page.
        /// </summary>
        private int _printRow;
        private float[] _printAnchos;

        /// <summary>Dibuja el reporte paginado.</summary>
        private void OnPrintPage(object sender, PrintPageEventArgs e)
        {
            var g = e.Graphics;
            // Everything is laid out inside the page margins; y advances downward as lines are
            // drawn.
            float x0 = e.MarginBounds.Left, y = e.MarginBounds.Top, ancho = e.MarginBounds.Width;
            float ybot = e.MarginBounds.Bottom;
            var rep = _actual;
            using (var fTitulo = new Font("Segoe UI", 14, FontStyle.Bold))
            using (var fSubtitulo = new Font("Segoe UI", 8.5f))
            using (var fh = new Font("Segoe UI", 8.5f, FontStyle.Bold))
            using (var fd = new Font("Segoe UI", 8.5f))
            {
                // Title and subtitle are drawn only while no row has been printed yet, that is, on
                // the first page.
                if (_printRow == 0)
                {
                    g.DrawString(rep.Titulo, fTitulo, Brushes.Black, x0, y);
                    y += 26;
                    var d = _app.ConfiguracionSrv.ObtenerNegocio();
                    // The subtitle names the business for local data, or the chosen branch option
                    // for remote data.
                    g.DrawString(((_sucursal.SelectedItem as SucursalOpcion)?.Id == null
                        ? d.Nombre ?? ""
                        : ((SucursalOpcion)_sucursal.SelectedItem).Nombre)
                        + "   Periodo: " + _desde.Value.ToShortDateString() + " a " + _hasta.Value.ToShortDateString() +
                        "   Generado: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"), fSubtitulo, Brushes.DimGray, x0, y);
                    y += 20;
                }
                if (_printAnchos == null)
                {
                    // Proporción por tipo de columna.
                    var pesos = rep.Columnas.Select(c => c.Tipo == ColTipo.Texto ? 2.2f : c.Tipo == ColTipo.DateTime ? 1.5f : c.Tipo == ColTipo.Fecha ? 1.1f : 1.0f).ToArray();
                    float suma = pesos.Sum();
                    _printAnchos = pesos.Select(p => ancho * p / suma).ToArray();
                }
                // Column headers are repeated at the top of every page.
                DibujarFila(g, fh, rep.Columnas.Select(c => c.Titulo).ToArray(), x0, ref y, true);
                using (var pen = new Pen(Color.Black, 0.8f)) g.DrawLine(pen, x0, y, x0 + ancho, y);
                y += 3;
                while (_printRow < rep.Filas.Count)
                {
                    // When fewer than 30 units remain above the bottom margin, another page is
                    // requested and the loop resumes from _printRow there.
                    if (y > ybot - 30) { e.HasMorePages = true; return; }
                    var fila = rep.Filas[_printRow];
                    var vals = new string[rep.Columnas.Count];
                    for (int i = 0; i < rep.Columnas.Count; i++) vals[i] = ReporteFormato.Mostrar(fila[i], rep.Columnas[i].Tipo);
                    DibujarFila(g, fd, vals, x0, ref y, false);
                    _printRow++;
                }
                // Fila de totales al final de cada reporte.
                if (rep.Filas.Count > 0 && rep.Columnas.Any(c => c.Totalizar))
                {
                    using (var pen = new Pen(Color.Black, 0.8f)) g.DrawLine(pen, x0, y, x0 + ancho, y);
                    y += 3;
                    var tot = new string[rep.Columnas.Count];
                    for (int i = 0; i < rep.Columnas.Count; i++)
                        tot[i] = rep.Columnas[i].Totalizar ? ReporteFormato.Mostrar(ReporteFormato.SumaColumna(rep, i), rep.Columnas[i].Tipo)
                                 : (i == 0 ? "TOTAL" : "");
                    DibujarFila(g, fh, tot, x0, ref y, true);
                }
            }
            e.HasMorePages = false;
        }

        /// <summary>
        /// Draws one line of cells at y and moves y down by the font height plus 4. Numeric cells
        /// are right-aligned except in headers, and text that does not fit ends in an ellipsis
        /// without wrapping. Column types come from _actual, so textos must match its column count.
        /// </summary>
        private void DibujarFila(Graphics g, Font font, string[] textos, float x0, ref float y, bool head)
        {
            float x = x0;
            float h = font.GetHeight(g) + 4;
            for (int i = 0; i < textos.Length; i++)
            {
                var col = _actual.Columnas[i];
                bool derecha = !head && (col.Tipo == ColTipo.Moneda || col.Tipo == ColTipo.Numero || col.Tipo == ColTipo.Porcenta);
                using (var sf = new StringFormat { Alignment = derecha ? StringAlignment.Far : StringAlignment.Near, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                    g.DrawString(textos[i] ?? "", font, Brushes.Black, new RectangleF(x + 2, y, _printAnchos[i] - 4, h), sf);
                x += _printAnchos[i];
            }
            y += h;
        }

        /// <summary>
        /// Branch combo option: a null Id means local data, "*" means every account branch, and any
        /// other value is a cloud branch Id. ToString gives the text the ComboBox displays.
        /// </summary>
        private sealed class SucursalOpcion
        {
            public string Id;
            public string Nombre;
            public override string ToString() { return Nombre; }
        }
    }
}
