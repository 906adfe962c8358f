using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace LavanderiaPOS.Data
{
    /// <summary>
    /// Capa de Datos: fábrica de conexiones SQLite en
    /// MODO LOCAL (archivo dentro de la carpeta del negocio):
    /// WAL (lecturas y escrituras concurrentes) + SYNCHRONOUS=NORMAL
    /// + espera por bloqueos (busy_timeout) para evitar "database
    /// is locked" en ráfagas.
    /// </summary>
    public class SqliteConnectionFactory
    {
        private readonly string _connectionString;

        /// <summary>Ruta del archivo de la base local.</summary>
        public string DatabasePath { get; }

        /// <summary>Crea una fábrica de conexiones apuntando a la ruta física del fichero local.</summary>
        public SqliteConnectionFactory(string databasePath)
        {
            // A null, empty or whitespace path is rejected.
            if (string.IsNullOrWhiteSpace(databasePath))
                throw new ArgumentNullException(nameof(databasePath));
            DatabasePath = databasePath;
            // A bare file name has no directory part, so nothing is created and the file lands in
            // the current directory.
            string dirCarpeta = Path.GetDirectoryName(databasePath);
            if (!string.IsNullOrEmpty(dirCarpeta) && !Directory.Exists(dirCarpeta))
                Directory.CreateDirectory(dirCarpeta);

            // These settings apply to every connection from OpenConnection.
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = databasePath,
                Version = 3,                                   // SQLite 3
                ForeignKeys = true,                            // integridad referencial activa
                JournalMode = SQLiteJournalModeEnum.Wal,       // WAL: concurrencia lectura+escritura
                SyncMode = SynchronizationModes.Normal,        // sincronización normal
                BusyTimeout = 5000,                            // reintenta 5 s si está bloqueada
                FailIfMissing = false
            };
            _connectionString = builder.ToString();
        }

        /// <summary>Abre y retorna una conexión a la BD.</summary>
        public SQLiteConnection OpenConnection()
        {
            // The caller owns the open connection and must dispose it.
            var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Abre una conexión temporal a OTRO archivo (p. ej., al cambiar la
        /// ruta), con el diario clásico de SQLite y sin la configuración de
        /// la base principal.
        /// </summary>
        public SQLiteConnection OpenConnectionTo(string path)
        {
            // No foreign keys or busy timeout here. Delete mode keeps -wal and -shm side files
            // from appearing next to the other file.
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = path,
                Version = 3,
                JournalMode = SQLiteJournalModeEnum.Delete,   // diario clásico, sin WAL
                FailIfMissing = false
            };
            var conn = new SQLiteConnection(builder.ToString());
            conn.Open();
            return conn;
        }

        /// <summary>Abre y devuelve una conexión SQLite debidamente configurada.</summary>
        public IDbConnection CreateOpenConnection() => OpenConnection();

        /// <summary>¿Ya existe el archivo de BD?</summary>
        public bool DatabaseExists() => File.Exists(DatabasePath);
    }
}
