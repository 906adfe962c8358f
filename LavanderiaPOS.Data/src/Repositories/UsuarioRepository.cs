/*
 * Stores and reads user accounts, roles and role permission keys in SQLite through the
 * BaseRepository helpers Open, P, ToDb and the Get readers. Reads open their own connection, and
 * profile loads combine a users-roles join with a separate PermisosDeRol query to fill
 * PermisosClaves. Each write runs in a Serializable transaction that first reloads every user row
 * through LeerUsuarios, so user-name availability, active state and the administrator checks are
 * judged on data read in the same transaction as the update. Actualizar handles password-only
 * changes, while ActualizarAdministrado handles full edits and also writes a bitacora row before
 * committing.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Data.Repositories
{
    public class UsuarioRepository : BaseRepository, IUsuarioRepository
    {
        public UsuarioRepository(SqliteConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Builds a Usuario from one usuarios row; RolNombre and PermisosClaves are not set here,
        /// so callers that need them fill them after mapping.
        /// </summary>
        private static Usuario Map(System.Data.IDataRecord r) => new Usuario
        {
            Id = GetInt(r, "id"),
            Nombre = GetString(r, "nombre"),
            NombreUsuario = GetString(r, "usuario"),
            PasswordHash = GetString(r, "password_hash"),
            Salt = GetString(r, "salt"),
            RolId = GetInt(r, "rol_id"),
            Activo = GetBool(r, "activo"),
            FechaCreacion = GetDate(r, "fecha_creacion")
        };

        /// <summary>
        /// Loads every user through Listar, which carries role names, and hands the list to
        /// NombreUsuario.Buscar. Permission keys are fetched only when a user is found, and a null
        /// result is returned unchanged. A match costs one connection for the list and another for
        /// the permissions.
        /// </summary>
        public Usuario ObtenerPorUsuario(string nombreUsuario)
        {
            var usuario = NombreUsuario.Buscar(Listar(), nombreUsuario);
            if (usuario != null) usuario.PermisosClaves = PermisosDeRol(usuario.RolId);
            return usuario;
        }

        public Usuario ObtenerPorId(int id)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // The inner join drops a user whose rol_id has no roles row, so such an id returns
                // null just like a missing one.
                cmd.CommandText = @"SELECT u.*, r.nombre AS rol_nombre
                                    FROM usuarios u JOIN roles r ON r.id = u.rol_id
                                    WHERE u.id = @id LIMIT 1";
                cmd.Parameters.Add(P("@id", id));
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    var u = Map(r);
                    u.RolNombre = GetString(r, "rol_nombre");
                    // PermisosDeRol opens its own connection while this reader is still open.
                    u.PermisosClaves = PermisosDeRol(u.RolId);
                    return u;
                }
            }
        }

        public List<Usuario> Listar()
        {
            var lista = new List<Usuario>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // Same inner join as ObtenerPorId, so users without a matching role are not
                // listed; PermisosClaves is not filled here, only by ObtenerPorId and
                // ObtenerPorUsuario.
                cmd.CommandText = @"SELECT u.*, r.nombre AS rol_nombre
                                    FROM usuarios u JOIN roles r ON r.id = u.rol_id
                                    ORDER BY u.nombre";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var u = Map(r);
                        u.RolNombre = GetString(r, "rol_nombre");
                        lista.Add(u);
                    }
            }
            return lista;
        }

        public int Crear(Usuario u)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable))
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Availability is checked against all rows read inside this transaction, with 0 as
                // the excluded id because the new account has none yet. If the check throws,
                // disposing the uncommitted transaction rolls it back and nothing is inserted.
                NombreUsuario.ValidarDisponible(LeerUsuarios(conn, tx), u.NombreUsuario, 0);
                // The cleaned name is written back onto u, so the caller's object ends up holding
                // the stored form.
                u.NombreUsuario = NombreUsuario.Limpiar(u.NombreUsuario);
                cmd.CommandText = @"INSERT INTO usuarios
                    (nombre, usuario, password_hash, salt, rol_id, activo, fecha_creacion)
                    VALUES (@nombre, @usuario, @hash, @salt, @rol, @activo, @fecha);
                    SELECT last_insert_rowid();";
                cmd.Parameters.Add(P("@nombre", u.Nombre));
                cmd.Parameters.Add(P("@usuario", u.NombreUsuario));
                cmd.Parameters.Add(P("@hash", u.PasswordHash));
                cmd.Parameters.Add(P("@salt", u.Salt));
                cmd.Parameters.Add(P("@rol", u.RolId));
                cmd.Parameters.Add(P("@activo", u.Activo ? 1 : 0));
                // An unset FechaCreacion, default(DateTime), is replaced by the current local
                // time.
                cmd.Parameters.Add(P("@fecha", ToDb(u.FechaCreacion == default(DateTime) ? DateTime.Now : u.FechaCreacion)));
                // ExecuteScalar yields the result of the trailing last_insert_rowid(), which is
                // the id of the row just inserted.
                int id = Convert.ToInt32(cmd.ExecuteScalar());
                tx.Commit(); return id;
            }
        }

        /// <summary>
        /// Updates only hash and salt of an account that still exists and is active, inside one
        /// Serializable transaction.
        /// </summary>
        public void Actualizar(Usuario u)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable))
            using (var cmd = conn.CreateCommand())
            {
                // Reads the stored row inside the transaction so the checks and the update see the
                // same state; a missing or deactivated account is refused before anything is
                // written.
                var actual = LeerUsuarios(conn, tx).SingleOrDefault(x => x.Id == u.Id);
                if (actual == null || !actual.Activo)
                    throw new InvalidOperationException("El usuario ya no existe o está desactivado.");
                // Everything but the password must equal the stored row, with strings compared
                // ordinally. For example, a RolId changed from 2 to 3 throws here, so this path
                // can only replace hash and salt.
                if (u.Activo != actual.Activo || u.RolId != actual.RolId ||
                    u.NombreUsuario != actual.NombreUsuario || u.Nombre != actual.Nombre)
                    throw new InvalidOperationException("Use la administración de usuarios actualizada para editar la cuenta. Actualice también las terminales.");
                cmd.Transaction = tx;
                cmd.CommandText = @"UPDATE usuarios SET password_hash=@hash, salt=@salt WHERE id=@id";
                cmd.Parameters.Add(P("@hash", u.PasswordHash));
                cmd.Parameters.Add(P("@salt", u.Salt));
                cmd.Parameters.Add(P("@id", u.Id));
                cmd.ExecuteNonQuery();
                tx.Commit();
            }
        }

        /// <summary>
        /// Reads every usuarios row without the roles join, so unlike Listar it includes users
        /// whose role row is missing, and it leaves RolNombre and permissions unset. It runs on the
        /// caller's connection and transaction.
        /// </summary>
        static List<Usuario> LeerUsuarios(SQLiteConnection conn, SQLiteTransaction tx)
        {
            var lista = new List<Usuario>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT * FROM usuarios";
                using (var r = cmd.ExecuteReader()) while (r.Read()) lista.Add(Map(r));
            }
            return lista;
        }

        /// <summary>
        /// Full account edit by an administrator, all in one Serializable transaction: it validates
        /// actor and target, updates the row and writes an audit entry. Any exception leaves the
        /// transaction uncommitted, so neither the update nor the audit row is kept.
        /// </summary>
        public void ActualizarAdministrado(Usuario u, int actorId, bool cambiarPassword, bool cambiarEstado = false)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                var usuarios = LeerUsuarios(conn, tx);
                var actor = usuarios.SingleOrDefault(x => x.Id == actorId);
                var actual = usuarios.SingleOrDefault(x => x.Id == u.Id);
                // The actor must exist, be active and hold a role with the 'usuarios.crear'
                // permission, judged on the rows just read in this transaction.
                if (actor == null || !actor.Activo || !PuedeAdministrar(conn, tx, actor.RolId))
                    throw new UnauthorizedAccessException("Solo una cuenta activa con permiso de administrar usuarios puede hacer este cambio.");
                if (actual == null) throw new InvalidOperationException("El usuario ya no existe. Actualice la lista.");
                // Without cambiarEstado the stored flag overrides u.Activo, so an ordinary edit
                // can neither activate nor deactivate an account.
                if (!cambiarEstado) u.Activo = actual.Activo;
                if (u.Id == actorId && !u.Activo) throw new InvalidOperationException("No puede desactivar la cuenta con la que está trabajando.");
                if (string.IsNullOrWhiteSpace(u.Nombre)) throw new ArgumentException("Capture el nombre completo.");
                // Availability is checked only when the cleaned new name differs from the stored
                // one, so saving an unchanged name does not collide with the account itself;
                // passing u.Id leaves that row out of the check.
                if (!string.Equals(actual.NombreUsuario, NombreUsuario.Limpiar(u.NombreUsuario), StringComparison.Ordinal))
                    NombreUsuario.ValidarDisponible(usuarios, u.NombreUsuario, u.Id);
                // Guards the last administrator: it throws only when the target is now an active
                // administrator, the edit would deactivate it or move it to a role without
                // 'usuarios.crear', and no other active account has that permission. Example: with
                // A the only active admin and B a cashier, demoting A throws; once B is promoted,
                // demoting A succeeds. Each candidate in Any runs its own PuedeAdministrar query.
                if (actual.Activo && PuedeAdministrar(conn, tx, actual.RolId) &&
                    (!u.Activo || !PuedeAdministrar(conn, tx, u.RolId)) &&
                    !usuarios.Any(x => x.Id != u.Id && x.Activo && PuedeAdministrar(conn, tx, x.RolId)))
                    throw new InvalidOperationException("Debe conservar al menos una cuenta activa con permiso de administrar usuarios.");
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"UPDATE usuarios SET nombre=@nombre, usuario=@usuario,
                        rol_id=@rol, activo=@activo, password_hash=@hash, salt=@salt WHERE id=@id";
                    // The name is trimmed on save; the blank check above already rejects names
                    // made only of spaces.
                    cmd.Parameters.Add(P("@nombre", u.Nombre.Trim()));
                    cmd.Parameters.Add(P("@usuario", NombreUsuario.Limpiar(u.NombreUsuario)));
                    cmd.Parameters.Add(P("@rol", u.RolId));
                    cmd.Parameters.Add(P("@activo", u.Activo ? 1 : 0));
                    // When cambiarPassword is false the stored hash and salt are written back, so
                    // u's password fields are ignored.
                    cmd.Parameters.Add(P("@hash", cambiarPassword ? u.PasswordHash : actual.PasswordHash));
                    cmd.Parameters.Add(P("@salt", cambiarPassword ? u.Salt : actual.Salt));
                    cmd.Parameters.Add(P("@id", u.Id));
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The audit row is written in the same transaction, so it commits or rolls
                    // back together with the update.
                    cmd.CommandText = @"INSERT INTO bitacora (usuario_id, accion, entidad, entidad_id, motivo, fecha)
                        VALUES (@actor, @accion, 'usuarios', @id, @motivo, @fecha)";
                    cmd.Parameters.Add(P("@actor", actorId));
                    // The action text comes from comparing the stored and new flags: true to false
                    // gives 'Usuario desactivado', false to true gives 'Usuario reactivado', and
                    // no change gives 'Usuario actualizado'.
                    cmd.Parameters.Add(P("@accion", actual.Activo == u.Activo ? "Usuario actualizado" : u.Activo ? "Usuario reactivado" : "Usuario desactivado"));
                    cmd.Parameters.Add(P("@id", u.Id));
                    cmd.Parameters.Add(P("@motivo", "Cuenta: " + NombreUsuario.Limpiar(u.NombreUsuario) +
                        ". Estado anterior: " + (actual.Activo ? "Activa" : "Desactivada") +
                        ". Estado nuevo: " + (u.Activo ? "Activa" : "Desactivada") + "."));
                    cmd.Parameters.Add(P("@fecha", ToDb(DateTime.Now)));
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// True when the role has at least one rol_permisos link to the permission keyed
        /// 'usuarios.crear'; throughout this class that key is what counts as able to administer
        /// users.
        /// </summary>
        static bool PuedeAdministrar(SQLiteConnection conn, SQLiteTransaction tx, int rolId)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"SELECT COUNT(*) FROM rol_permisos rp JOIN permisos p ON p.id=rp.permiso_id
                    WHERE rp.rol_id=@rol AND p.clave='usuarios.crear'";
                cmd.Parameters.Add(P("@rol", rolId));
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        public bool ExisteAlgunUsuario()
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(1) FROM usuarios";
                // Counts every row, inactive accounts included; COUNT yields a 64-bit integer,
                // hence ToInt64.
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        public List<Rol> ListarRoles()
        {
            var lista = new List<Rol>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM roles ORDER BY id";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        lista.Add(new Rol { Id = GetInt(r, "id"), Nombre = GetString(r, "nombre"), Descripcion = GetString(r, "descripcion"), EsSistema = GetBool(r, "es_sistema") });
            }
            return lista;
        }

        /// <summary>
        /// Returns the role's permission keys; a role with no links, or an id with no role, yields
        /// an empty list rather than null.
        /// </summary>
        public List<string> PermisosDeRol(int rolId)
        {
            var lista = new List<string>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT p.clave FROM rol_permisos rp
                                    JOIN permisos p ON p.id = rp.permiso_id
                                    WHERE rp.rol_id = @rol";
                cmd.Parameters.Add(P("@rol", rolId));
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) lista.Add(r.GetString(0));
            }
            return lista;
        }
    }
}
