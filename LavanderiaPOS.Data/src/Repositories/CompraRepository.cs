/*
 * Saves and reads supplier purchases: one `compras` header row plus its line items in
 * `compra_detalle`. Inserting the header and its lines happens inside one transaction, so either
 * all rows are stored or none are. The internal static overload takes a connection and transaction
 * from the caller so a purchase can join a larger unit of work. Readers build `Compra` objects
 * with the supplier name joined in, and fetching a single purchase loads its lines with a second
 * query.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Data.Repositories
{
    public class CompraRepository : BaseRepository, ICompraRepository
    {
        public CompraRepository(SqliteConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Owns its transaction. If `Crear` throws before `Commit`, disposing the uncommitted
        /// transaction rolls back the header and every line written so far.
        /// </summary>
        public int Crear(Compra compra)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                int id = Crear(conn, tx, compra);
                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// The caller must have opened `conn`, started `tx`, and must commit or roll back itself.
        /// Every command here is bound to `tx`, which SQLite requires while a transaction is open
        /// on the connection.
        /// </summary>
        internal static int Crear(SQLiteConnection conn, SQLiteTransaction tx, Compra compra)
        {
            int id;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO compras
                    (proveedor_id, fecha, total, metodo_pago, usuario_id, apertura_caja_id, observaciones)
                    VALUES (@prov,@fecha,@total,@met,@uid,@caja,@obs); SELECT last_insert_rowid();";
                // A purchase without a supplier stores NULL, which is why the queries below use a
                // `LEFT JOIN` on suppliers.
                cmd.Parameters.Add(P("@prov", compra.ProveedorId ?? (object)DBNull.Value));
                cmd.Parameters.Add(P("@fecha", ToDb(compra.Fecha == default(DateTime) ? DateTime.Now : compra.Fecha)));
                // `Total` is stored as given. It is not recomputed from the line amounts, so the
                // caller must keep the two consistent.
                cmd.Parameters.Add(P("@total", compra.Total));
                cmd.Parameters.Add(P("@met", compra.MetodoPago.ToString()));
                cmd.Parameters.Add(P("@uid", compra.UsuarioId));
                cmd.Parameters.Add(P("@caja", compra.AperturaCajaId ?? (object)DBNull.Value));
                cmd.Parameters.Add(P("@obs", compra.Observaciones));
                // The header id is read first because each line below needs it as `compra_id`.
                id = Convert.ToInt32(cmd.ExecuteScalar());
            }
            // `Detalle` is enumerated directly, so it must not be null. An empty list stores a
            // header with no lines.
            foreach (var d in compra.Detalle)
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO compra_detalle
                        (compra_id, servicio_id, descripcion, cantidad, costo_unitario, importe)
                        VALUES (@cid,@sid,@desc,@cant,@costo,@imp)";
                    cmd.Parameters.Add(P("@cid", id));
                    // A line need not reference a service; a null `ServicioId` is stored as NULL.
                    cmd.Parameters.Add(P("@sid", d.ServicioId ?? (object)DBNull.Value));
                    cmd.Parameters.Add(P("@desc", d.Descripcion));
                    cmd.Parameters.Add(P("@cant", d.Cantidad));
                    cmd.Parameters.Add(P("@costo", d.CostoUnitario));
                    cmd.Parameters.Add(P("@imp", d.Importe));
                    cmd.ExecuteNonQuery();
                }
            }
            return id;
        }

        public List<Compra> Listar(DateTime desde, DateTime hasta)
        {
            var lista = new List<Compra>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // `BETWEEN` includes both ends and compares values in the form `ToDb` produces, so
                // both bounds must go through `ToDb` just as the stored dates did. The `LEFT JOIN`
                // keeps purchases that have no supplier.
                cmd.CommandText = @"SELECT c.*, p.nombre AS prov_nombre FROM compras c
                    LEFT JOIN proveedores p ON p.id=c.proveedor_id
                    WHERE c.fecha BETWEEN @d AND @h ORDER BY c.fecha DESC";
                cmd.Parameters.Add(P("@d", ToDb(desde)));
                cmd.Parameters.Add(P("@h", ToDb(hasta)));
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        // An unknown stored method name leaves `mp` at the enum's default instead
                        // of failing the whole list.
                        Enum.TryParse(GetString(rd, "metodo_pago"), out MetodoPago mp);
                        lista.Add(new Compra
                        {
                            Id = GetInt(rd, "id"),
                            ProveedorId = GetIntNull(rd, "proveedor_id"),
                            Fecha = GetDate(rd, "fecha"),
                            Total = GetDecimal(rd, "total"),
                            MetodoPago = mp,
                            UsuarioId = GetInt(rd, "usuario_id"),
                            AperturaCajaId = GetIntNull(rd, "apertura_caja_id"),
                            Observaciones = GetString(rd, "observaciones"),
                            ProveedorNombre = GetString(rd, "prov_nombre")
                        });
                    }
            }
            return lista;
        }

        public Compra ObtenerConDetalle(int id)
        {
            // Stays null until the header row is found, which lets the method return early without
            // querying lines.
            Compra c = null;
            using (var conn = Open())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"SELECT c.*, p.nombre AS prov_nombre FROM compras c
                        LEFT JOIN proveedores p ON p.id=c.proveedor_id WHERE c.id=@id LIMIT 1";
                    cmd.Parameters.Add(P("@id", id));
                    // The header reader is disposed at the end of this block, before the second
                    // command runs on the same connection.
                    using (var rd = cmd.ExecuteReader())
                        if (rd.Read())
                        {
                            Enum.TryParse(GetString(rd, "metodo_pago"), out MetodoPago mp);
                            c = new Compra
                            {
                                Id = GetInt(rd, "id"),
                                ProveedorId = GetIntNull(rd, "proveedor_id"),
                                Fecha = GetDate(rd, "fecha"),
                                Total = GetDecimal(rd, "total"),
                                MetodoPago = mp,
                                UsuarioId = GetInt(rd, "usuario_id"),
                                AperturaCajaId = GetIntNull(rd, "apertura_caja_id"),
                                Observaciones = GetString(rd, "observaciones"),
                                ProveedorNombre = GetString(rd, "prov_nombre")
                            };
                        }
                }
                // A missing purchase returns null, and the line query is skipped.
                if (c == null) return null;

                using (var cmd = conn.CreateCommand())
                {
                    // Ordered by id so the lines come back in a stable order.
                    cmd.CommandText = "SELECT * FROM compra_detalle WHERE compra_id=@id ORDER BY id";
                    cmd.Parameters.Add(P("@id", id));
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                        {
                            c.Detalle.Add(new CompraDetalle
                            {
                                Id = GetInt(rd, "id"),
                                CompraId = GetInt(rd, "compra_id"),
                                ServicioId = GetIntNull(rd, "servicio_id"),
                                Descripcion = GetString(rd, "descripcion"),
                                Cantidad = GetDecimal(rd, "cantidad"),
                                CostoUnitario = GetDecimal(rd, "costo_unitario"),
                                Importe = GetDecimal(rd, "importe")
                            });
                        }
                }
            }
            return c;
        }
    }
}
