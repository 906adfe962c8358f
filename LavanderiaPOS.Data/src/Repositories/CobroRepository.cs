/*
 * Records the money movements of an order in SQLite: payments (optionally flagged as advances),
 * partial payments into `abonos`, and courtesy amounts with a reason. It also keeps one receivable
 * row per order in `cuentas_por_cobrar`. Each insert returns the new row id and replaces an unset
 * date with the current time. The enum payment method is stored as its name and parsed back when
 * reading. `UpsertCuentaPorCobrar` writes the balance that `CuentasPendientes` later lists, and
 * only rows not marked settled appear there.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Data.Repositories
{
    public class CobroRepository : BaseRepository, ICobroRepository
    {
        public CobroRepository(SqliteConnectionFactory factory) : base(factory) { }

        public int RegistrarPago(Pago pago)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // The insert and the `last_insert_rowid()` query run as one command on one
                // connection, so the returned id is the row just inserted.
                cmd.CommandText = @"INSERT INTO pagos
                    (orden_id, apertura_caja_id, usuario_id, monto, metodo_pago, es_anticipo, fecha)
                    VALUES (@oid,@aid,@uid,@monto,@metodo,@ant,@fecha);
                    SELECT last_insert_rowid();";
                cmd.Parameters.Add(P("@oid", pago.OrdenId));
                // A null cash-session id is sent as `DBNull` so the column stores SQL NULL. The
                // cast to object lets the `??` mix an int with `DBNull`.
                cmd.Parameters.Add(P("@aid", pago.AperturaCajaId ?? (object)DBNull.Value));
                cmd.Parameters.Add(P("@uid", pago.UsuarioId));
                cmd.Parameters.Add(P("@monto", pago.Monto));
                // Stored as the enum member name, e.g. "Efectivo" rather than its number. Renaming
                // an enum member therefore breaks parsing of rows already saved.
                cmd.Parameters.Add(P("@metodo", pago.MetodoPago.ToString()));
                // Written as 1 or 0 because SQLite has no boolean type. `GetBool` reads it back in
                // `PagosDeOrden`.
                cmd.Parameters.Add(P("@ant", pago.EsAnticipo ? 1 : 0));
                cmd.Parameters.Add(P("@fecha", ToDb(pago.Fecha == default(DateTime)
                    ? DateTime.Now : pago.Fecha)));
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        public int RegistrarAbono(Abono abono)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // Same shape as a payment but without the advance flag.
                cmd.CommandText = @"INSERT INTO abonos
                    (orden_id, apertura_caja_id, usuario_id, monto, metodo_pago, fecha)
                    VALUES (@oid,@aid,@uid,@monto,@metodo,@fecha);
                    SELECT last_insert_rowid();";
                cmd.Parameters.Add(P("@oid", abono.OrdenId));
                cmd.Parameters.Add(P("@aid", abono.AperturaCajaId ?? (object)DBNull.Value));
                cmd.Parameters.Add(P("@uid", abono.UsuarioId));
                cmd.Parameters.Add(P("@monto", abono.Monto));
                cmd.Parameters.Add(P("@metodo", abono.MetodoPago.ToString()));
                cmd.Parameters.Add(P("@fecha", ToDb(abono.Fecha == default(DateTime)
                    ? DateTime.Now : abono.Fecha)));
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        public int RegistrarCortesia(Cortesia cortesia)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // The column order differs from the other inserts, but parameters are bound by
                // name, so the order of the `Add` calls does not matter.
                cmd.CommandText = @"INSERT INTO cortesias (orden_id, usuario_id, apertura_caja_id, monto, motivo, fecha)
                    VALUES (@oid,@uid,@aid,@monto,@motivo,@fecha);
                    SELECT last_insert_rowid();";
                cmd.Parameters.Add(P("@oid", cortesia.OrdenId));
                cmd.Parameters.Add(P("@uid", cortesia.UsuarioId));
                cmd.Parameters.Add(P("@aid", cortesia.AperturaCajaId ?? (object)DBNull.Value));
                cmd.Parameters.Add(P("@monto", cortesia.Monto));
                cmd.Parameters.Add(P("@motivo", cortesia.Motivo));
                cmd.Parameters.Add(P("@fecha", ToDb(cortesia.Fecha == default(DateTime)
                    ? DateTime.Now : cortesia.Fecha)));
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        public void UpsertCuentaPorCobrar(int ordenId, int clienteId, decimal saldo)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // `ON CONFLICT(orden_id)` needs a unique index or constraint on `orden_id` in
                // SQLite. With it, each order has at most one receivable row, and a second call
                // overwrites the balance, the settled flag and the date. `cliente_id` is only
                // written on first insert and is not changed by the update.
                cmd.CommandText = @"INSERT INTO cuentas_por_cobrar
                    (orden_id, cliente_id, saldo, liquidada, fecha_actualizacion)
                    VALUES (@oid,@cid,@saldo,@liq,@fecha)
                    ON CONFLICT(orden_id) DO UPDATE SET
                        saldo=@saldo, liquidada=@liq, fecha_actualizacion=@fecha";
                cmd.Parameters.Add(P("@oid", ordenId));
                cmd.Parameters.Add(P("@cid", clienteId));
                cmd.Parameters.Add(P("@saldo", saldo));
                // The settled flag follows the balance. A saldo of 150.50 gives 0 (open), while 0
                // or a negative value such as -10 gives 1 (settled).
                cmd.Parameters.Add(P("@liq", saldo <= 0 ? 1 : 0));
                cmd.Parameters.Add(P("@fecha", ToDb(DateTime.Now)));
                cmd.ExecuteNonQuery();
            }
        }

        public List<Pago> PagosDeOrden(int ordenId)
        {
            var lista = new List<Pago>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // Oldest first. Rows with the same `fecha` come back in no guaranteed order.
                cmd.CommandText = "SELECT * FROM pagos WHERE orden_id=@id ORDER BY fecha";
                cmd.Parameters.Add(P("@id", ordenId));
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        // If the stored text is not a valid member name, `TryParse` fails and `mp`
                        // keeps the enum's default value instead of throwing.
                        Enum.TryParse(GetString(rd, "metodo_pago"), out MetodoPago mp);
                        lista.Add(new Pago
                        {
                            Id = GetInt(rd, "id"),
                            OrdenId = GetInt(rd, "orden_id"),
                            AperturaCajaId = GetIntNull(rd, "apertura_caja_id"),
                            UsuarioId = GetInt(rd, "usuario_id"),
                            Monto = GetDecimal(rd, "monto"),
                            MetodoPago = mp,
                            EsAnticipo = GetBool(rd, "es_anticipo"),
                            Fecha = GetDate(rd, "fecha")
                        });
                    }
            }
            return lista;
        }

        public List<Abono> AbonosDeOrden(int ordenId)
        {
            var lista = new List<Abono>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM abonos WHERE orden_id=@id ORDER BY fecha";
                cmd.Parameters.Add(P("@id", ordenId));
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        // Same fallback as for payments: an unknown method name becomes the
                        // default `MetodoPago`.
                        Enum.TryParse(GetString(rd, "metodo_pago"), out MetodoPago mp);
                        lista.Add(new Abono
                        {
                            Id = GetInt(rd, "id"),
                            OrdenId = GetInt(rd, "orden_id"),
                            AperturaCajaId = GetIntNull(rd, "apertura_caja_id"),
                            UsuarioId = GetInt(rd, "usuario_id"),
                            Monto = GetDecimal(rd, "monto"),
                            MetodoPago = mp,
                            Fecha = GetDate(rd, "fecha")
                        });
                    }
            }
            return lista;
        }

        public List<CuentaPorCobrar> CuentasPendientes(int? clienteId = null)
        {
            var lista = new List<CuentaPorCobrar>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // Inner joins drop any account whose order or customer row is missing. Only
                // unsettled accounts on orders whose status is not 'Cancelado' are returned.
                // `folio` and `cnombre` are aliased so the customer name does not clash with other
                // columns.
                cmd.CommandText = @"SELECT cpc.*, o.folio AS folio, c.nombre AS cnombre
                                    FROM cuentas_por_cobrar cpc
                                    JOIN ordenes o ON o.id=cpc.orden_id
                                    JOIN clientes c ON c.id=cpc.cliente_id
                                    WHERE cpc.liquidada=0 AND o.estatus<>'Cancelado'";
                // The optional customer filter is appended before `ORDER BY`. It must stay ahead
                // of that clause for the SQL to be valid.
                if (clienteId.HasValue)
                {
                    cmd.CommandText += " AND cpc.cliente_id=@cid";
                    cmd.Parameters.Add(P("@cid", clienteId.Value));
                }
                // Most recently updated accounts come first.
                cmd.CommandText += " ORDER BY cpc.fecha_actualizacion DESC";
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        lista.Add(new CuentaPorCobrar
                        {
                            Id = GetInt(rd, "id"),
                            OrdenId = GetInt(rd, "orden_id"),
                            ClienteId = GetInt(rd, "cliente_id"),
                            Saldo = GetDecimal(rd, "saldo"),
                            Liquidada = GetBool(rd, "liquidada"),
                            FechaActualizacion = GetDate(rd, "fecha_actualizacion"),
                            Folio = GetString(rd, "folio"),
                            ClienteNombre = GetString(rd, "cnombre")
                        });
                    }
            }
            return lista;
        }
    }
}
