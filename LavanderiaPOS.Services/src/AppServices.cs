/*
 * Builds every repository and service the point of sale uses, in one of three network modes. In
 * terminal mode the repositories are proxies that forward calls through a `RemoteInvoker`.
 * Otherwise they run over a local SQLite file, and server mode also publishes them over TCP. The
 * business services are then built on those repositories, so they work the same way in every mode.
 * Only when a local database exists does it wire the online services together and start a
 * 30-second timer that runs their periodic work in sequence.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dalrarel.Access;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data;
using LavanderiaPOS.Data.Repositories;
using LavanderiaPOS.Services.Red;

namespace LavanderiaPOS.Services
{
    /// <summary>
    /// Composition root acotado. Construye los repositorios lógicos del modo indicado y los servicios
    /// sobre ellos; las reglas y la interfaz comparten la misma forma de llamarlas en red o en local.
    /// </summary>
    public class AppServices
    {
        public OnlineLocalConfig OnlineConfig { get; private set; }
        public EmailAccessService CorreoAcceso { get; private set; }
        public AccountServicesService CuentaCompartida { get; private set; }
        public OwnerAccountSession CuentaNube { get; private set; }
        public CloudBackupService Nube { get; private set; }
        public TransferService Traspasos { get; private set; }
        public EmailReportService Informes { get; private set; }
        /// <summary>
        /// Fires `CloudTickAsync` every 30 seconds, with the first tick 30 seconds after
        /// `InicializarNube`.
        /// </summary>
        private Timer _cloudTimer;
        /// <summary>
        /// Reentrancy flag for `CloudTickAsync`: 1 while a tick runs, 0 otherwise, switched with
        /// `Interlocked`.
        /// </summary>
        private int _cloudTick;
        private bool _cloudStopping;
        /// <summary>
        /// Day and branch of the last completed seven-day summary backfill;
        /// `PublishRecentSummaries` compares against them to backfill once per branch per day.
        /// </summary>
        private DateTime _summaryBackfillDate;
        private string _summaryBackfillBranch;
        private BranchInventoryService inventoryCloud;
        /// <summary>
        /// Runs at the end of the constructor. It does nothing in terminal mode, where `Factory` is
        /// null, so every online property stays null there.
        /// </summary>
        private void InicializarNube()
        {
            if (Factory == null) return;
            // `INSERT OR IGNORE` writes the product key only when it is absent, so an existing
            // value is kept on later starts.
            using (var c = Factory.OpenConnection())
                c.Execute("INSERT OR IGNORE INTO app_estado(clave,valor) VALUES('sistema.producto','mi-lavanderia-pos')");
            // Backups are handed the folder that holds the database file, resolved to an absolute
            // path.
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Factory.DatabasePath));
            var app = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(AppServices).Assembly;
            Nube = new CloudBackupService(Factory, dir, app.GetName().Version.ToString(3), true, null, null, this);
            Informes = new EmailReportService(this);
            // Reports and backups each need the other, so both are created first and then
            // cross-linked through these delegates.
            Nube.ReportProof = Informes.CloudProof;
            Nube.AfterPrimaryReplacement = Informes.RetireForCloudTransfer;
            Informes.EnsureCloudPrimary = Nube.EnsureReportPrimary;
            Informes.AfterVerified = Nube.EnsureReportPrimary;
            Traspasos = new TransferService(Factory,
                new TransferClient(null, RaizNube() + "lavanderia-local-traspasos/api/v1/"),
                () => {
                    // Runs on each call, so transfers always use the current cloud state. It
                    // returns null while no branch is bound.
                    var st = Nube.State();
                    if (st?.Branch == null) return null;
                    return new TransferConnection{
                        DeviceToken = st.DeviceToken,
                        Context = new Dalrarel.Access.Transfers.TransferContext{
                            AccountId = st.AccountId,
                            BusinessId = st.Branch.BusinessId,
                            BusinessName = st.Branch.Business,
                            BranchId = st.Branch.Id,
                            BranchName = st.Branch.Name,
                            DatabaseId = st.Branch.DatabaseId,
                            DeviceId = st.DeviceId,
                            Generation = st.Branch.Generation}};
                }, true, this);
            OnlineConfig = new OnlineLocalConfig(this);
            var session = new OnlineLocalSession(this);
            var authority = new OnlineLocalAuth(this);
            CorreoAcceso = new EmailAccessService(Factory, authority, session, OnlineConfig, new EmailAccessClient(
                RaizNube() + "lavanderia-local-acceso/api/v1/"),
                Environment.MachineName,
                LavanderiaPOS.Core.LlaveNube.ModuloFabricante,
                "AQAB", "lavanderia-access-20261112");
            // The bound account is read from `Nube` when it is needed, not copied at construction.
            CuentaNube = new OwnerAccountSession(session, () => Nube.BoundAccount, null);
            CuentaCompartida = new AccountServicesService(Factory, session, authority, OnlineConfig,
                CorreoAcceso, Informes, Nube, null, null);
            CuentaCompartida.AccountVerified = (owner, mask) => CuentaNube.Remember(owner, mask);
            CuentaCompartida.ConfigureTransfers((owner, authorization) => Traspasos.HabilitarDesdeCuentaAsync(owner, authorization));
            // Started last, so every object a tick touches already exists when it first fires.
            _cloudTimer = new Timer(_ => _ = CloudTickAsync(), null,
                TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }
        /// <summary>
        /// Each step runs through `RunOnline`, so a failing step is swallowed and the next step
        /// still runs in the same tick.
        /// </summary>
        private async Task CloudTickAsync()
        {
            // Checked first so that callbacks arriving after `DetenerNube` return at once.
            if (_cloudStopping) return;
            // If a previous tick is still awaiting (for example, a slow upload longer than 30
            // seconds), this tick returns at once instead of overlapping it.
            if (Interlocked.Exchange(ref _cloudTick, 1) != 0) return;
            try {
                await RunOnline(() => CorreoAcceso.FlushNotifications());
                await RunOnline(() => Nube.Tick(false)).ConfigureAwait(false);
                await RunOnline(() => Informes.Tick(DateTime.Now)).ConfigureAwait(false);
                await RunOnline(() => Traspasos.TickAsync()).ConfigureAwait(false);
                // Summaries and branch inventory are published only when the cloud service has a
                // state.
                if (Nube.State() != null)
                {
                    await RunOnline(PublishRecentSummaries).ConfigureAwait(false);
                    await RunOnline(() => InventarioSucursales.PublicarAsync()).ConfigureAwait(false);
                }
            } finally {
                // Reset in `finally`, so the next tick can run even when a step throws outside
                // `RunOnline`.
                Interlocked.Exchange(ref _cloudTick, 0);
            }
        }
        /// <summary>
        /// Swallows every exception from `operation`, so background failures never reach the timer
        /// thread.
        /// </summary>
        private static async Task RunOnline(Func<Task> operation)
        {
            try { await operation().ConfigureAwait(false); } catch { }
        }
        /// <summary>
        /// The first call for a branch on a given day publishes the seven previous days, then
        /// today. On the 10th, it publishes the 3rd through the 9th and then the 10th, and later
        /// ticks that day publish only the 10th.
        /// </summary>
        private async Task PublishRecentSummaries()
        {
            var branch = Nube.State()?.Branch?.Id;
            if (branch == null) return;
            var today = DateTime.Today;
            // A branch change, or the first tick after midnight, triggers the backfill again.
            if (_summaryBackfillBranch != branch || _summaryBackfillDate != today) {
                for (var days = 7; days >= 1; days--)
                    await Nube.PublishDailySummary(Informes.DailySummary(today.AddDays(-days))).ConfigureAwait(false);
                // Set only after all seven publishes succeed. If one throws, the markers stay old
                // and the next tick repeats the whole backfill.
                _summaryBackfillBranch = branch;
                _summaryBackfillDate = today;
            }
            await Nube.PublishDailySummary(Informes.DailySummary(today)).ConfigureAwait(false);
        }
        private void DetenerNube()
        {
            // Set before the timer is disposed, so a callback already queued still returns without
            // work.
            _cloudStopping = true;
            _cloudTimer?.Dispose();
            // Takes the same lock as `InventarioSucursales`, so disposal cannot interleave with
            // lazy creation.
            lock (inventoryCloudGate) inventoryCloud?.Dispose();
        }
        /// <summary>
        /// Null in terminal mode. Code that needs local SQLite checks it before use.
        /// </summary>
        public SqliteConnectionFactory Factory { get; private set; }
        public RedConfig Red { get; }
        public string Equipo { get; }

        public IUsuarioRepository Usuarios { get; private set; }
        public IClienteRepository Clientes { get; private set; }
        public ICatalogoRepository Catalogo { get; private set; }
        public IOrdenRepository Ordenes { get; private set; }
        public ICajaRepository Caja { get; private set; }
        public ICobroRepository Cobros { get; private set; }
        public IConfiguracionRepository Configuracion { get; private set; }
        public IBitacoraRepository Bitacora { get; private set; }
        public IProveedorRepository Proveedores { get; private set; }
        public IGastoRepository Gastos { get; private set; }
        public ICompraRepository Compras { get; private set; }
        public IInventarioRepository Inventario { get; private set; }
        public IReporteRepository Reportes { get; private set; }
        public IMaquilaRepository Maquila { get; private set; }

        public SesionService Sesion { get; }
        public RecuperacionService RecuperacionSrv { get; }
        public BitacoraService BitacoraSrv { get; }
        public CajaService CajaSrv { get; }
        public OrdenService OrdenSrv { get; }
        public CobroService CobroSrv { get; }
        public ClienteService ClienteSrv { get; }
        public CatalogoService CatalogoSrv { get; }
        public ConfiguracionService ConfiguracionSrv { get; }
        public InventarioService InventarioSrv { get; }
        public GastoService GastoSrv { get; }
        public CompraService CompraSrv { get; }
        public ProveedorService ProveedorSrv { get; }
        public ReporteService ReporteSrv { get; }
        public MaquilaService MaquilaSrv { get; }
        public BackupService BackupSrv { get; }

        /// <summary>Solo en modo servidor en red.</summary>
        public LavanderiaPOS.Services.Red.ServidorMulticaja Servidor { get { return _servidor; } }
        /// <summary>
        /// Created only when the mode is `Servidor`.
        /// </summary>
        private LavanderiaPOS.Services.Red.ServidorMulticaja _servidor;
        private LavanderiaPOS.Services.Red.RemoteInvoker _invoker;

        public AppServices(RedConfig red)
        {
            // A null configuration becomes a default `RedConfig`, so `Red` is never null after
            // this.
            Red = red ?? new RedConfig();
            // The station name falls back to the machine name. It is also the key for looking up
            // this station's open register.
            Equipo = string.IsNullOrWhiteSpace(Red.EquipoNombre) ? Environment.MachineName : Red.EquipoNombre;

            // The mode is chosen once here. Every service below receives the repositories chosen
            // by this branch.
            if (Red.Modo == ModoRed.Terminal)
                ConstruirRepositoriosRemotos();
            else
                ConstruirRepositoriosLocales();

            // `BitacoraSrv` is built first because most of the services after it take it.
            BitacoraSrv = new BitacoraService(Bitacora, this);
            Sesion = new SesionService(Usuarios, this);
            RecuperacionSrv = new RecuperacionService(Usuarios, Configuracion, BitacoraSrv);
            CajaSrv = new CajaService(Caja, BitacoraSrv, this);
            CobroSrv = new CobroService(Ordenes, Cobros, BitacoraSrv, this);
            OrdenSrv = new OrdenService(Ordenes, Cobros, BitacoraSrv, this);
            ClienteSrv = new ClienteService(Clientes);
            CatalogoSrv = new CatalogoService(Catalogo);
            ConfiguracionSrv = new ConfiguracionService(Configuracion);
            InventarioSrv = new InventarioService(Inventario, Catalogo, BitacoraSrv, this);
            GastoSrv = new GastoService(Gastos, BitacoraSrv, this);
            CompraSrv = new CompraService(Compras, Catalogo, BitacoraSrv, this);
            ProveedorSrv = new ProveedorService(Proveedores);
            ReporteSrv = new ReporteService(Reportes);
            MaquilaSrv = new MaquilaService(Maquila, BitacoraSrv, this);
            // `BackupSrv` stays null in terminal mode.
            if (Factory != null)
                BackupSrv = new BackupService(Factory, Configuracion, BitacoraSrv, this);

            // La caja actual se consulta una vez al arrancar (en la estación del equipo correspondiente).
            CajaActual = Caja.AperturaAbierta(Equipo);
            InicializarNube();
        }

        /// <summary>
        /// The database is created or brought up to date before any repository uses it.
        /// </summary>
        private void ConstruirRepositoriosLocales()
        {
            Factory = new SqliteConnectionFactory(RutaBaseDatosPredeterminada());
            new DatabaseInitializer(Factory).EnsureCreated();

            Usuarios = new UsuarioRepository(Factory);
            Clientes = new ClienteRepository(Factory);
            Catalogo = new CatalogoRepository(Factory);
            Ordenes = new OrdenRepository(Factory);
            Caja = new CajaRepository(Factory);
            Cobros = new CobroRepository(Factory);
            Configuracion = new ConfiguracionRepository(Factory);
            Bitacora = new BitacoraRepository(Factory);
            Proveedores = new ProveedorRepository(Factory);
            Gastos = new GastoRepository(Factory);
            Compras = new CompraRepository(Factory);
            Inventario = new InventarioRepository(Factory);
            Reportes = new ReporteRepository(Factory);
            Maquila = new MaquilaRepository(Factory);

            // Server mode uses the same local repositories and also publishes them to terminals on
            // `Red.PuertoTcp`.
            if (Red.Modo == ModoRed.Servidor)
            {
                _servidor = new LavanderiaPOS.Services.Red.ServidorMulticaja(Red.PuertoTcp, RepositoriosParaServidor());
                _servidor.Iniciar();
            }
        }

        /// <summary>
        /// Pairs each repository interface with its local instance. The list must name the same 14
        /// interfaces that `ConstruirRepositoriosRemotos` turns into proxies.
        /// </summary>
        private System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<Type, object>> RepositoriosParaServidor()
        {
            return new System.Collections.Generic.KeyValuePair<Type, object>[]
            {
                new System.Collections.Generic.KeyValuePair<Type, object>(typeof(IUsuarioRepository), Usuarios),
                new System.Collections.Generic.KeyValuePair<Type, object>(typeof(IClienteRepository), Clientes),
                new System.Collections.Generic.KeyValuePair<Type, object>(typeof(ICatalogoRepository), Catalogo),
                new System.Collections.Generic.KeyValuePair<Type, object>(typeof(IOrdenRepository), Ordenes),
                new System.Collections.Generic.KeyValuePair<Type, object>(typeof(ICajaRepository), Caja),
                new System.Collections.Generic.KeyValuePair<Type, object>(typeof(ICobroRepository), Cobros),
                new System.Collections.Generic.KeyValuePair<Type, object>(typeof(IConfiguracionRepository), Configuracion),
                new System.Collections.Generic.KeyValuePair<Type, object>(typeof(IBitacoraRepository), Bitacora),
                new System.Collections.Generic.KeyValuePair<Type, object>(typeof(IProveedorRepository), Proveedores),
                new System.Collections.Generic.KeyValuePair<Type, object>(typeof(IGastoRepository), Gastos),
                new System.Collections.Generic.KeyValuePair<Type, object>(typeof(ICompraRepository), Compras),
                new System.Collections.Generic.KeyValuePair<Type, object>(typeof(IInventarioRepository), Inventario),
                new System.Collections.Generic.KeyValuePair<Type, object>(typeof(IReporteRepository), Reportes),
                new System.Collections.Generic.KeyValuePair<Type, object>(typeof(IMaquilaRepository), Maquila)
            };
        }

        /// <summary>
        /// `Probar` runs before any proxy is created. Every repository call on this station then
        /// goes through `_invoker`.
        /// </summary>
        private void ConstruirRepositoriosRemotos()
        {
            _invoker = new LavanderiaPOS.Services.Red.RemoteInvoker(Red);
            _invoker.Probar();
            Usuarios = LavanderiaPOS.Services.Red.RepositoryProxy.Crear<IUsuarioRepository>(_invoker);
            Clientes = LavanderiaPOS.Services.Red.RepositoryProxy.Crear<IClienteRepository>(_invoker);
            Catalogo = LavanderiaPOS.Services.Red.RepositoryProxy.Crear<ICatalogoRepository>(_invoker);
            Ordenes = LavanderiaPOS.Services.Red.RepositoryProxy.Crear<IOrdenRepository>(_invoker);
            Caja = LavanderiaPOS.Services.Red.RepositoryProxy.Crear<ICajaRepository>(_invoker);
            Cobros = LavanderiaPOS.Services.Red.RepositoryProxy.Crear<ICobroRepository>(_invoker);
            Configuracion = LavanderiaPOS.Services.Red.RepositoryProxy.Crear<IConfiguracionRepository>(_invoker);
            Bitacora = LavanderiaPOS.Services.Red.RepositoryProxy.Crear<IBitacoraRepository>(_invoker);
            Proveedores = LavanderiaPOS.Services.Red.RepositoryProxy.Crear<IProveedorRepository>(_invoker);
            Gastos = LavanderiaPOS.Services.Red.RepositoryProxy.Crear<IGastoRepository>(_invoker);
            Compras = LavanderiaPOS.Services.Red.RepositoryProxy.Crear<ICompraRepository>(_invoker);
            Inventario = LavanderiaPOS.Services.Red.RepositoryProxy.Crear<IInventarioRepository>(_invoker);
            Reportes = LavanderiaPOS.Services.Red.RepositoryProxy.Crear<IReporteRepository>(_invoker);
            Maquila = LavanderiaPOS.Services.Red.RepositoryProxy.Crear<IMaquilaRepository>(_invoker);
        }

        /// <summary>
        /// Stops network reception, then the online work, then the TCP server, then the remote
        /// link. Failures from the last two are ignored, so shutdown always reaches the end.
        /// </summary>
        public void Detener()
        {
            ServidorRecepcion?.Dispose();
            DetenerNube();
            if (_servidor != null) { try { _servidor.Detener(); } catch { } }
            if (_invoker != null) { try { _invoker.Dispose(); } catch { } }
        }

        /// <summary>
        /// A non-blank `LAVANDERIAPOS_DB` value is trimmed and used as the path. Otherwise the path
        /// is `LavanderiaPOS\lavanderia.db` under the user's local application data.
        /// </summary>
        public static string RutaBaseDatosPredeterminada()
        {
            var ambiente = Environment.GetEnvironmentVariable("LAVANDERIAPOS_DB");
            if (!string.IsNullOrWhiteSpace(ambiente)) return ambiente.Trim();

            var carpeta = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return System.IO.Path.Combine(System.IO.Path.Combine(carpeta, "LavanderiaPOS"), "lavanderia.db");
        }

        public static string RaizNube()
        {
            // A non-blank LAVANDERIAPOS_NUBE value is used as the root of the online services,
            // trimmed. Otherwise the root is the maker's.
            var ambiente = Environment.GetEnvironmentVariable("LAVANDERIAPOS_NUBE");
            // Callers append service paths directly to this root, so an override needs a trailing
            // slash for those paths to join.
            if (!string.IsNullOrWhiteSpace(ambiente)) return ambiente.Trim();
            return "https://pos-nube.example/";
        }

        /// <summary>
        /// Goes up by one on each assignment to `UsuarioActual`, even when the same user is set
        /// again, so holders can tell that the session changed.
        /// </summary>
        public long RevisionSesion { get; private set; }
        private Core.Models.Usuario usuarioActual;
        public Core.Models.Usuario UsuarioActual
        {
            get { return usuarioActual; }
            // Clears the remembered cloud account on every user change. The null check covers
            // terminal mode, where `CuentaNube` does not exist.
            set { RevisionSesion++; usuarioActual = value; CuentaNube?.Clear(); }
        }
        /// <summary>
        /// Filled once by the constructor and then reassigned by whatever opens or closes the
        /// register.
        /// </summary>
        public Core.Models.CajaApertura CajaActual { get; set; }

        /// <summary>
        /// Requires both an opening record and its `Abierta` flag.
        /// </summary>
        public bool HayCajaAbierta { get { return CajaActual != null && CajaActual.Abierta; } }
        public bool EsTerminal { get { return Red != null && Red.Modo == ModoRed.Terminal; } }
        public bool EsServidor { get { return Red != null && Red.Modo == ModoRed.Servidor; } }

        public string ServidorInfo
        {
            // Null unless this station is a terminal whose invoker has a current server.
            get { return _invoker != null && _invoker.ServidorActual != null ? _invoker.ServidorActual.ToString() : null; }
        }

        public Services.RecepcionRed.ServidorRecepcion ServidorRecepcion { get; private set; }
        public string ErrorRecepcionRed { get; private set; }
        /// <summary>
        /// Starts reception only if the saved configuration says it is active. It does nothing
        /// without a local database. A failure is recorded in `ErrorRecepcionRed` instead of being
        /// thrown.
        /// </summary>
        public void IniciarRecepcionRed()
        {
            if (Factory == null) return;
            try
            {
                var configuracion = LavanderiaPOS.Services.RecepcionRed.EstadoRecepcion.Read<ConfiguracionRecepcion>("recepcion-config.json");
                if (configuracion != null && configuracion.Activa)
                    ServidorRecepcion = new LavanderiaPOS.Services.RecepcionRed.ServidorRecepcion(this, null);
            }
            catch (Exception) { ErrorRecepcionRed = "No se pudo iniciar la recepción en red."; }
        }

        public void ConfigurarRecepcionEnRed(bool activa)
        {
            // The permission is checked on a fresh copy of the user loaded by id. With no user
            // logged in, id 0 is looked up, and a missing user is refused.
            if (Factory == null || (Usuarios.ObtenerPorId(UsuarioActual?.Id ?? 0)?.TienePermiso("config.cambiar") != true))
                throw new InvalidOperationException("Tu usuario no puede configurar la recepción en red.");
            // The server is created before the configuration is saved. If saving fails, the new
            // server is disposed and the error is rethrown, so the file and the running state do
            // not disagree.
            if (activa && ServidorRecepcion == null)
            {
                var servidor = new LavanderiaPOS.Services.RecepcionRed.ServidorRecepcion(this, null);
                try { LavanderiaPOS.Services.RecepcionRed.EstadoRecepcion.Save("recepcion-config.json", new ConfiguracionRecepcion { Activa = true }); }
                catch { servidor.Dispose(); throw; }
                ServidorRecepcion = servidor;
            }
            // A default `ConfiguracionRecepcion` has `Activa` false, so saving it records
            // reception as off before the server is disposed.
            if (!activa)
            {
                LavanderiaPOS.Services.RecepcionRed.EstadoRecepcion.Save("recepcion-config.json", new ConfiguracionRecepcion());
                ServidorRecepcion?.Dispose();
                ServidorRecepcion = null;
            }
            // Any earlier start-up error is cleared after a successful change. Activating while a
            // server already runs changes nothing else.
            ErrorRecepcionRed = null;
        }
        private readonly object inventoryCloudGate = new object();
        /// <summary>
        /// Created on first access under the lock and reused afterwards. It returns null in
        /// terminal mode.
        /// </summary>
        public BranchInventoryService InventarioSucursales { get { lock (inventoryCloudGate) return Factory != null ? inventoryCloud ?? (inventoryCloud = new BranchInventoryService(this, null, RaizNube() + "lavanderia-local-respaldos/api/v1/")) : null; } }
    }

    /// <summary>Configuración local de la recepción en red. No incluye URL ni token.</summary>
    public sealed class ConfiguracionRecepcion
    {
        /// <summary>
        /// False by default, which is how a fresh configuration means reception is off.
        /// </summary>
        public bool Activa { get; set; }
    }
}
