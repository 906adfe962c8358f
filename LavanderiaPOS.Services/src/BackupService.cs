/*
 * Copies the SQLite database to and from backup files with SQLite's online backup API, keeping
 * backup settings in the configuration repository. Respaldar writes a timestamped copy to the
 * given or configured folder, saves that folder and the time, and logs the action.
 * VerificarAutoDiario calls it at startup when the daily option is on and no backup is recorded
 * for today. Restaurar first checks the candidate with ValidarRestauracion, then saves the current
 * database with RespaldarParaActualizacion, and then copies the backup over the live file. On any
 * failure it copies the safety copy back and rethrows.
 */
using System;
using System.IO;
using Dapper;
using LavanderiaPOS.Data;
using LavanderiaPOS.Data.Repositories;

namespace LavanderiaPOS.Services
{
    /// <summary>Respaldos y restauraciones de la base de datos SQLite.</summary>
    public class BackupService
    {
        private readonly SqliteConnectionFactory _factory;
        private readonly IConfiguracionRepository _config;
        private readonly BitacoraService _bitacora;
        private readonly AppServices _app;

        public BackupService(SqliteConnectionFactory factory, IConfiguracionRepository config,
            BitacoraService bitacora, AppServices app)
        { _factory = factory; _config = config; _bitacora = bitacora; _app = app; }

        public LavanderiaPOS.Core.Models.ConfiguracionRespaldo Configuracion() => _config.ObtenerRespaldo();

        public void GuardarConfiguracion(string carpeta, bool autoDiario)
        {
            // Reads the whole stored record first, so fields not set here, such as the last-backup
            // time, survive the save.
            var c = _config.ObtenerRespaldo();
            c.Carpeta = carpeta; c.AutoDiario = autoDiario;
            _config.GuardarRespaldo(c);
        }

        /// <summary>
        /// Crea un respaldo consistente usando el mecanismo nativo de SQLite
        /// (copia en caliente); evita corrupción por copiar un archivo en uso.
        /// </summary>
        public string Respaldar(string carpetaDestino = null)
        {
            var cfg = _config.ObtenerRespaldo();
            // An explicit folder wins; a null, empty or whitespace argument falls back to the
            // configured folder.
            var carpeta = string.IsNullOrWhiteSpace(carpetaDestino) ? cfg.Carpeta : carpetaDestino;
            if (string.IsNullOrWhiteSpace(carpeta))
                throw new InvalidOperationException("No se ha configurado una carpeta de respaldo.");
            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(carpeta)) Directory.CreateDirectory(carpeta);

            // The local timestamp has one-second resolution, and names sort in time order because
            // the year comes first.
            var nombre = "lavanderia_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".db";
            var destino = Path.Combine(carpeta, nombre);

            using (var origen = _factory.OpenConnection())
            using (var copia = _factory.OpenConnectionTo(destino))
            {
                // Copies from the open live connection while it stays in use; -1 copies every page
                // in one step, with no progress callback and no retry wait.
                origen.BackupDatabase(copia, "main", "main", -1, null, 0);
            }

            // Whatever folder was used is stored as the configured folder, so an explicit
            // destination becomes the new default.
            cfg.Carpeta = carpeta;
            cfg.UltimoRespaldo = DateTime.Now;
            _config.GuardarRespaldo(cfg);
            _bitacora.Registrar("Respaldo de base de datos", "respaldo", null, destino);
            return destino;
        }

        /// <summary>
        /// Unlike Respaldar, this uses the fixed name lavanderia.db, touches no settings and writes
        /// no log entry; the backup replaces the contents of any file already there.
        /// </summary>
        public string RespaldarParaActualizacion(string carpetaDestino)
        {
            if (string.IsNullOrWhiteSpace(carpetaDestino)) throw new ArgumentException("Indica una carpeta de respaldo.");
            Directory.CreateDirectory(carpetaDestino);
            var destino = Path.Combine(carpetaDestino, "lavanderia.db");
            using (var origen = _factory.OpenConnection())
            using (var copia = _factory.OpenConnectionTo(destino))
                origen.BackupDatabase(copia, "main", "main", -1, null, 0);
            return destino;
        }

        /// <summary>Restaura la base con protección ante daño empleando validación e integridad.</summary>
        public void Restaurar(string rutaBackup)
        {
            if (!File.Exists(rutaBackup))
                throw new InvalidOperationException("No se encontró el archivo de respaldo.");
            ValidarRestauracion(rutaBackup);
            // Each restore puts its safety copy in a new GUID-named folder beside the live
            // database, so earlier safety copies are kept and never overwritten.
            var previo = RespaldarParaActualizacion(Path.Combine(Path.GetDirectoryName(_factory.DatabasePath), "antes-de-restaurar-" + Guid.NewGuid().ToString("N")));

            try
            {
                // The direction is reversed here: the backup file is the source and the live
                // database is the destination.
                using (var origen = _factory.OpenConnectionTo(rutaBackup))
                using (var destino = _factory.OpenConnection())
                    origen.BackupDatabase(destino, "main", "main", -1, null, 0);

                using (var conexion = _factory.OpenConnection())
                {
                    // integrity_check returns the single value "ok" only when it finds no
                    // problems; any other first value means damage.
                    if (conexion.ExecuteScalar<string>("PRAGMA integrity_check") != "ok")
                        throw new InvalidDataException("La copia restaurada no pasó la comprobación de integridad.");
                }
                // The initializer runs inside the try, so a failure there also triggers the
                // rollback below.
                new DatabaseInitializer(_factory).EnsureCreated();
            }
            catch
            {
                // Rollback copies the safety copy back over the live database and rethrows the
                // original exception; the safety copy stays on disk.
                using (var anterior = _factory.OpenConnectionTo(previo))
                using (var actual = _factory.OpenConnection())
                    anterior.BackupDatabase(actual, "main", "main", -1, null, 0);
                throw;
            }
            // Logged only after the restore and the checks have succeeded.
            _bitacora.Registrar("Restauración de base de datos", "respaldo", null, rutaBackup);
        }

        /// <summary>
        /// The candidate must pass integrity_check and contain all six expected tables. A product
        /// marker that is present must match; a missing or empty one is accepted. When this
        /// installation is linked to a cloud account, all four cloud identifiers must be equal. A
        /// null on one side and a value on the other counts as a mismatch.
        /// </summary>
        public void ValidarRestauracion(string path)
        {
            using (var prueba = _factory.OpenConnectionTo(path))
            using (var actual = _factory.OpenConnection())
            {
                // The count reaches 6 only when every one of the six named tables exists.
                if (prueba.ExecuteScalar<string>("PRAGMA integrity_check") != "ok" ||
                    prueba.ExecuteScalar<int>("SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN ('usuarios','servicios','ordenes','app_estado','pagos','inventario_movimientos')") != 6)
                    throw new InvalidDataException("El archivo no es un respaldo íntegro de Mi Lavandería.");
                var producto = prueba.ExecuteScalar<string>("SELECT valor FROM app_estado WHERE clave='sistema.producto'");
                if (!string.IsNullOrEmpty(producto) && producto != "mi-lavanderia-pos") throw new InvalidDataException("El respaldo pertenece a otro producto.");
                if (!string.IsNullOrEmpty(actual.ExecuteScalar<string>("SELECT valor FROM app_estado WHERE clave='nube.cuenta-id'")))
                    foreach (var key in new[] { "nube.cuenta-id", "nube.negocio-id", "nube.sucursal-id", "nube.base-id" })
                        if (actual.ExecuteScalar<string>("SELECT valor FROM app_estado WHERE clave=@key", new { key }) !=
                            prueba.ExecuteScalar<string>("SELECT valor FROM app_estado WHERE clave=@key", new { key }))
                            throw new InvalidDataException(
                                "El respaldo corresponde a otra cuenta o sucursal. Recupera sus datos en una instalación nueva; no se mezclan con esta sucursal.");
            }
        }

        /// <summary>Respaldo automático al iniciar (si se habilitó y no se ha respaldado hoy).</summary>
        public void VerificarAutoDiario()
        {
            try
            {
                var cfg = _config.ObtenerRespaldo();
                if (!cfg.AutoDiario || string.IsNullOrWhiteSpace(cfg.Carpeta)) return;
                // Compares calendar dates in local time. A recorded time later than today, for
                // example after the clock is moved back, also skips the backup.
                if (cfg.UltimoRespaldo.HasValue && cfg.UltimoRespaldo.Value.Date >= DateTime.Today) return;
                Respaldar(cfg.Carpeta);
            }
            catch { /* un fallo de respaldo no debe impedir operar */ }
        }
    }
}
