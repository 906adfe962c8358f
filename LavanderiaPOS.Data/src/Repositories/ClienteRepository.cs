/*
 * Stores and reads customer records in the SQLite `clientes` table, and sums what a customer still
 * owes from `cuentas_por_cobrar`. Each method opens its own connection from the base class and
 * disposes it before returning, so no state is kept between calls. Reads turn each row into a
 * `Cliente` through one mapper. `Crear` and `Actualizar` fill their shared column parameters
 * through one helper, so the two SQL texts must use the same parameter names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Data.Repositories
{
    public class ClienteRepository : BaseRepository, IClienteRepository
    {
        public ClienteRepository(SqliteConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Turns the current reader row into a `Cliente` by column name, so the query may return
        /// its columns in any order as long as every name read here exists.
        /// </summary>
        private static Cliente Map(IDataRecord r) => new Cliente
        {
            Id = GetInt(r, "id"),
            Nombre = GetString(r, "nombre"),
            Telefono = GetString(r, "telefono"),
            Correo = GetString(r, "correo"),
            Direccion = GetString(r, "direccion"),
            Observaciones = GetString(r, "observaciones"),
            Rfc = GetString(r, "rfc"),
            RazonSocial = GetString(r, "razon_social"),
            RegimenFiscal = GetString(r, "regimen_fiscal"),
            CpFiscal = GetString(r, "cp_fiscal"),
            UsoCfdi = GetString(r, "uso_cfdi"),
            FechaCreacion = GetDate(r, "fecha_creacion")
        };

        public Cliente ObtenerPorId(int id)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // `LIMIT 1` stops at the first match. When no row matches, `Read` returns false
                // and the caller gets null instead of an exception.
                cmd.CommandText = "SELECT * FROM clientes WHERE id=@id LIMIT 1";
                cmd.Parameters.Add(P("@id", id));
                using (var rd = cmd.ExecuteReader())
                    return rd.Read() ? Map(rd) : null;
            }
        }

        public List<Cliente> Buscar(string texto, int limite = 50)
        {
            var lista = new List<Cliente>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // Null, empty or whitespace-only text lists customers alphabetically instead of
                // filtering. Trimmed text is wrapped for a substring match, so " 55 " becomes
                // "%55%" and matches any name or phone containing 55.
                if (string.IsNullOrWhiteSpace(texto))
                {
                    cmd.CommandText = "SELECT * FROM clientes ORDER BY nombre LIMIT @lim";
                }
                else
                {
                    // `@q` appears twice but is bound once. Both the name test and the phone test
                    // use the same pattern.
                    cmd.CommandText = @"SELECT * FROM clientes
                        WHERE nombre LIKE @q OR telefono LIKE @q
                        ORDER BY nombre LIMIT @lim";
                    cmd.Parameters.Add(P("@q", "%" + texto.Trim() + "%"));
                }
                // Added in both branches because both SQL texts end with `LIMIT @lim`. In SQLite a
                // negative limit means no upper bound.
                cmd.Parameters.Add(P("@lim", limite));
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read()) lista.Add(Map(rd));
            }
            return lista;
        }

        public int Crear(Cliente c)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // The trailing `SELECT last_insert_rowid()` runs on the same connection right
                // after the insert. `ExecuteScalar` then returns the new customer id.
                cmd.CommandText = @"INSERT INTO clientes
                    (nombre, telefono, correo, direccion, observaciones, rfc, razon_social,
                     regimen_fiscal, cp_fiscal, uso_cfdi, fecha_creacion)
                    VALUES (@nombre,@tel,@correo,@dir,@obs,@rfc,@rs,@reg,@cp,@uso,@fecha);
                    SELECT last_insert_rowid();";
                AgregarParametros(cmd, c);
                // A `FechaCreacion` left at `default(DateTime)` means it was never set, so the
                // current local time is stored instead.
                cmd.Parameters.Add(P("@fecha", ToDb(c.FechaCreacion == default(DateTime)
                    ? DateTime.Now : c.FechaCreacion)));
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        public void Actualizar(Cliente c)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // `fecha_creacion` is left out, so the creation date never changes. An `Id` that
                // matches no row updates nothing and raises no error.
                cmd.CommandText = @"UPDATE clientes SET nombre=@nombre, telefono=@tel, correo=@correo,
                    direccion=@dir, observaciones=@obs, rfc=@rfc, razon_social=@rs,
                    regimen_fiscal=@reg, cp_fiscal=@cp, uso_cfdi=@uso WHERE id=@id";
                AgregarParametros(cmd, c);
                cmd.Parameters.Add(P("@id", c.Id));
                cmd.ExecuteNonQuery();
            }
        }

        private static void AgregarParametros(SQLiteCommand cmd, Cliente c)
        {
            cmd.Parameters.Add(P("@nombre", c.Nombre));
            cmd.Parameters.Add(P("@tel", c.Telefono));
            cmd.Parameters.Add(P("@correo", c.Correo));
            cmd.Parameters.Add(P("@dir", c.Direccion));
            cmd.Parameters.Add(P("@obs", c.Observaciones));
            cmd.Parameters.Add(P("@rfc", c.Rfc));
            cmd.Parameters.Add(P("@rs", c.RazonSocial));
            cmd.Parameters.Add(P("@reg", c.RegimenFiscal));
            cmd.Parameters.Add(P("@cp", c.CpFiscal));
            cmd.Parameters.Add(P("@uso", c.UsoCfdi));
        }

        public decimal SaldoCliente(int clienteId)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // `SUM` over zero rows yields NULL, and `COALESCE` turns that into 0, so a
                // customer with no open accounts gets 0 rather than a conversion error.
                cmd.CommandText = @"SELECT COALESCE(SUM(saldo),0) FROM cuentas_por_cobrar
                                    WHERE cliente_id=@id AND liquidada=0";
                cmd.Parameters.Add(P("@id", clienteId));
                return Convert.ToDecimal(cmd.ExecuteScalar());
            }
        }
    }
}
