using System;
using System.Data.SQLite;
using System.IO;
using System.Reflection;

namespace LavanderiaPOS.Data
{
    /// <summary>
    /// Capa de Datos: inicialización reproducible de la
    /// BD. Si el archivo no existe lo crea; ejecuta el esquema y la semilla,
    /// aplica las migraciones aditivas y el esquema de la cuenta en línea.
    /// Los scripts se leen como recursos embebidos del ensamblado.
    /// </summary>
    public class DatabaseInitializer
    {
        private const string SchemaResource = "LavanderiaPOS.Data.schema.sql";
        private const string SeedResource = "LavanderiaPOS.Data.seed.sql";

        private readonly SqliteConnectionFactory _factory;

        public DatabaseInitializer(SqliteConnectionFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>
        /// Crea la base de datos y su estructura. Devuelve true si el archivo
        /// es NUEVO (instalación limpia).
        /// </summary>
        public bool EnsureCreated()
        {
            // This must run before OpenConnection, because opening with FailIfMissing=false
            // creates the file.
            bool databaseIsNew = !_factory.DatabaseExists();

            using (SQLiteConnection conn = _factory.OpenConnection())
            {
                // ¿El archivo NO era ya una base de Mi Lavandería? SQLite
                // crea archivos vacíos al abrirlos, así que lo detectamos por
                // el contenido ANTES de inicializar: si tenía tablas de otra
                // app, NO debe ganar las tablas usuarios,
                // servicios, ordenes y app_estado de
                // este producto; eso podría alterar los datos que ya tenía.
                using (SQLiteCommand comprobar = conn.CreateCommand())
                {
                    comprobar.CommandText =
                        "SELECT count(*) FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
                    // A file with no user tables is treated as empty and gets initialized.
                    if (Convert.ToInt32(comprobar.ExecuteScalar()) > 0)
                    {
                        comprobar.CommandText =
                            "SELECT count(*) FROM sqlite_master WHERE type='table' " +
                            "AND name IN ('usuarios','servicios','ordenes','app_estado')";
                        int pertenece = Convert.ToInt32(comprobar.ExecuteScalar());
                        // All four marker tables must be present. A partial match is rejected
                        // before any script writes to the file.
                        if (pertenece != 4)
                            throw new InvalidDataException(
                                "Esta base no pertenece a Mi Lavandería. " +
                                "Sus datos se conservaron sin modificar.");
                    }
                }

                // Schema goes before seed, and seed before migrations, so each step finds the
                // tables it uses. Everything here runs on every call, so the scripts must tolerate
                // objects that already exist.
                EjecutarScript(conn, LeerRecurso(SchemaResource));
                EjecutarScript(conn, LeerRecurso(SeedResource));
                Migrar(conn);
                // Esquema de la cuenta en línea.
                EjecutarScript(conn, LeerRecurso("LavanderiaPOS.Data.online-account-schema.sql"));
            }
            // This opens its own connection after the first one has been disposed.
            TransferSchema.Ensure(_factory);
            return databaseIsNew;
        }

        /// <summary>
        /// Migraciones ADITIVAS de bases ya existentes: añaden columnas si
        /// no están (ALTER falla con "duplicate column" cuando ya existen → se
        /// ignora). Las bases nuevas ya traen estas columnas en el schema;
        /// esto completa las viejas.
        /// </summary>
        private static void Migrar(SQLiteConnection conn)
        {
            // Conserva las columnas añadidas en migraciones anteriores.
            TryEjecutar(conn, "ALTER TABLE caja_aperturas ADD COLUMN equipo TEXT");
            // SQLite refuses to add a NOT NULL column without a DEFAULT, because existing rows
            // need a value.
            TryEjecutar(conn, "ALTER TABLE configuracion_ticket ADD COLUMN cajon_pin INTEGER NOT NULL DEFAULT 0");
            TryEjecutar(conn, "ALTER TABLE servicios ADD COLUMN codigo_barras TEXT");
            TryEjecutar(conn, "ALTER TABLE cortesias ADD COLUMN apertura_caja_id INTEGER");
            TryEjecutar(conn, "ALTER TABLE configuracion_ticket ADD COLUMN whatsapp_lada TEXT NOT NULL DEFAULT '52'");
            TryEjecutar(conn, "ALTER TABLE configuracion_ticket ADD COLUMN whatsapp_plantilla TEXT");
            TryEjecutar(conn, "ALTER TABLE configuracion_ticket ADD COLUMN ticket_accion TEXT NOT NULL DEFAULT 'preguntar'");
            TryEjecutar(conn, "ALTER TABLE configuracion_ticket ADD COLUMN whatsapp_copiar_imagen INTEGER NOT NULL DEFAULT 1");
            TryEjecutar(conn, "ALTER TABLE categorias ADD COLUMN maquila INTEGER NOT NULL DEFAULT 0");
            // Las categorías de tintorería se marcan como maquila una sola vez:
            // una categoría corregida después no vuelve a marcarse por el
            // nombre heredado.
            TryEjecutar(conn,
                "UPDATE categorias SET maquila=1 WHERE nombre LIKE 'Tintor%'\n" +
                "                                AND NOT EXISTS (SELECT 1 FROM app_estado WHERE clave='maquila.categoria_inicial')");
            // The marker is written after the UPDATE, so the first run still finds it missing and
            // marks the categories. Later runs skip the UPDATE.
            TryEjecutar(conn, "INSERT OR IGNORE INTO app_estado (clave, valor) VALUES ('maquila.categoria_inicial', '1')");

            TryEjecutar(conn, "ALTER TABLE orden_detalle ADD COLUMN color TEXT");
            // Envíos a maquila: el detalle ahora conserva un snapshot (color y
            // categoría).
            TryEjecutar(conn, "ALTER TABLE envio_maquila_detalle ADD COLUMN color TEXT");
            TryEjecutar(conn, "ALTER TABLE envio_maquila_detalle ADD COLUMN categoria TEXT");
            // This runs after the ALTERs above, which add columns to the same table.
            MigrarCantidadesMaquila(conn);
        }

        /// <summary>
        /// Una maquiladora puede devolver una prenda completa y enviar después
        /// el resto. Si existe <c>regresado=1</c>, esa cantidad entera compone
        /// el retorno actual. Se migra de forma idempotente: solo agrega la
        /// columna cuando falta y rellena los retornos ya aprobados.
        /// </summary>
        private static void MigrarCantidadesMaquila(SQLiteConnection conn)
        {
            // Adding the column and backfilling it share one transaction. Otherwise a failed
            // backfill would leave the column in place, and the existence check would skip it for
            // good.
            using (SQLiteTransaction tx = conn.BeginTransaction())
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "PRAGMA table_info(envio_maquila_detalle)";
                bool existe = false;
                using (SQLiteDataReader rd = cmd.ExecuteReader())
                    while (rd.Read())
                        if (Convert.ToString(rd["name"]) == "cantidad_regresada") existe = true;

                // Existence is checked explicitly rather than by catching an error, so the
                // backfill runs only when the column is first created and never overwrites later
                // quantities.
                if (!existe)
                {
                    cmd.CommandText = "ALTER TABLE envio_maquila_detalle ADD COLUMN " +
                                      "cantidad_regresada REAL NOT NULL DEFAULT 0";
                    cmd.ExecuteNonQuery();
                    // For example, a row with cantidad 3 and regresado=1 gets cantidad_regresada
                    // 3. Rows with regresado=0 keep 0.
                    cmd.CommandText = "UPDATE envio_maquila_detalle " +
                                      "SET cantidad_regresada=cantidad WHERE regresado=1";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>Ejecuta una sentencia; ignora "duplicate column" (columna ya existe).</summary>
        private static void TryEjecutar(SQLiteConnection conn, string sql)
        {
            // Every exception is discarded here, not only duplicate column, and the next statement
            // still runs.
            try
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // Columna ya existe u otra diferencia de esquema: se ignora, es seguro en bases vivas.
            }
        }

        /// <summary>Ejecuta el script completo dentro de una transacción.</summary>
        private static void EjecutarScript(SQLiteConnection conn, string script)
        {
            // An empty or whitespace script is a no-op, and no transaction is opened.
            if (string.IsNullOrWhiteSpace(script))
                return;
            using (SQLiteTransaction tx = conn.BeginTransaction())
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = script;   // el proveedor divide las sentencias por ';'
                cmd.ExecuteNonQuery();
                // The whole script commits, or none of it does.
                tx.Commit();
            }
        }

        private static string LeerRecurso(string nombre)
        {
            // Los .sql se incrustan como recursos del ensamblado DATOS; así no
            // dependemos de la ruta de bin/.
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream stream = asm.GetManifestResourceStream(nombre))
            {
                // Resource names are namespace-qualified file names. A null stream means the name
                // did not match.
                if (stream == null)
                    throw new InvalidOperationException("No se encontró el recurso embebido: " + nombre);
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }
    }
}
