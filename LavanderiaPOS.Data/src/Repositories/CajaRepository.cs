/*
 * Reads and writes the cash-drawer records in SQLite: drawer openings per workstation, manual cash
 * movements, the shift tally and the closing record. The usual cycle is Abrir, then
 * RegistrarMovimiento during the shift, then CalcularArqueo to build a CajaCorte from the sales
 * tables, and finally GuardarCorteYCerrar to store it and mark the opening closed. Every public
 * method opens its own connection through the base class. CalcularArqueo reuses one connection for
 * all its sums through Escalar. The opening id links movements, payments, abonos, orders,
 * cortesías and cortes.
 */
using System;
using System.Collections.Generic;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using System.Data.SQLite;

namespace LavanderiaPOS.Data.Repositories
{
    /// <summary>
    /// Each method runs its SQL through the BaseRepository helpers Open, P, ToDb and the Get
    /// readers.
    /// </summary>
    public class CajaRepository : BaseRepository, ICajaRepository
    {
        public CajaRepository(SqliteConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Maps only the caja_aperturas columns; UsuarioNombre is left unset here and filled by
        /// callers that join usuarios.
        /// </summary>
        private static CajaApertura MapApertura(System.Data.IDataRecord r) => new CajaApertura
        {
            Id = GetInt(r, "id"), UsuarioId = GetInt(r, "usuario_id"),
            FondoInicial = GetDecimal(r, "fondo_inicial"), FechaApertura = GetDate(r, "fecha_apertura"),
            Observaciones = GetString(r, "observaciones"), Abierta = GetBool(r, "abierta"),
            Equipo = GetString(r, "equipo")
        };

        /// <summary>
        /// Apertura activa de un equipo. equipo == null → la primera abierta (compat. instalaciones viejas).
        /// </summary>
        public CajaApertura AperturaAbierta(string equipo)
        {
            // The filter matches the given equipo, any open row stored with a NULL equipo, or
            // every open row when equipo is null (then @e IS NULL holds). ORDER BY id DESC picks
            // the newest match, so with two open rows for one equipo the higher id wins. The inner
            // JOIN drops openings whose usuario_id has no usuarios row.
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT a.*, u.nombre AS unombre FROM caja_aperturas a " +
                                    "JOIN usuarios u ON u.id=a.usuario_id " +
                                    "WHERE a.abierta=1 AND (a.equipo=@e OR a.equipo IS NULL OR @e IS NULL) " +
                                    "ORDER BY a.id DESC LIMIT 1";
                // A null equipo is sent as DBNull so the SQL "@e IS NULL" test can match.
                cmd.Parameters.Add(P("@e", equipo ?? (object)DBNull.Value));
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    var a = MapApertura(r);
                    a.UsuarioNombre = GetString(r, "unombre");
                    return a;
                }
            }
        }

        /// <summary>
        /// Plain lookup by id with no join, so the result has no UsuarioNombre; returns null when
        /// the id does not exist.
        /// </summary>
        public CajaApertura ObtenerApertura(int id)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM caja_aperturas WHERE id=@id LIMIT 1";
                cmd.Parameters.Add(P("@id", id));
                using (var r = cmd.ExecuteReader())
                    return r.Read() ? MapApertura(r) : null;
            }
        }

        /// <summary>
        /// Inserts a new opening and returns its id from last_insert_rowid in the same command
        /// text. abierta is always written as 1, whatever the object's Abierta holds. Nothing here
        /// checks for an opening already open on the same equipo; in that case AperturaAbierta
        /// returns the one with the higher id.
        /// </summary>
        public int Abrir(CajaApertura apertura)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"INSERT INTO caja_aperturas
                    (usuario_id, fondo_inicial, fecha_apertura, observaciones, abierta, equipo)
                    VALUES (@uid,@fondo,@fecha,@obs,1,@equipo);
                    SELECT last_insert_rowid();";
                cmd.Parameters.Add(P("@uid", apertura.UsuarioId));
                cmd.Parameters.Add(P("@fondo", apertura.FondoInicial));
                // An unset FechaApertura (default DateTime) is replaced by the current local time.
                cmd.Parameters.Add(P("@fecha", ToDb(apertura.FechaApertura == default(DateTime) ? DateTime.Now : apertura.FechaApertura)));
                cmd.Parameters.Add(P("@obs", apertura.Observaciones));
                cmd.Parameters.Add(P("@equipo", (object)apertura.Equipo ?? DBNull.Value));
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Stores one manual cash movement tied to an opening; CalcularArqueo later sums these rows
        /// by the tipo text written here.
        /// </summary>
        public void RegistrarMovimiento(CajaMovimiento mov)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"INSERT INTO caja_movimientos
                    (apertura_id, usuario_id, tipo, concepto, monto, referencia, fecha)
                    VALUES (@aid,@uid,@tipo,@concepto,@monto,@ref,@fecha)";
                cmd.Parameters.Add(P("@aid", mov.AperturaId));
                cmd.Parameters.Add(P("@uid", mov.UsuarioId));
                // Any Tipo other than Ingreso is stored as "egreso", and the arqueo counts it as a
                // gasto.
                cmd.Parameters.Add(P("@tipo", mov.Tipo == TipoMovimientoCaja.Ingreso ? "ingreso" : "egreso"));
                cmd.Parameters.Add(P("@concepto", mov.Concepto));
                cmd.Parameters.Add(P("@monto", mov.Monto));
                cmd.Parameters.Add(P("@ref", mov.Referencia));
                cmd.Parameters.Add(P("@fecha", ToDb(mov.Fecha == default(DateTime) ? DateTime.Now : mov.Fecha)));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the opening's movements ordered by the stored fecha value, or an empty list when
        /// there are none.
        /// </summary>
        public List<CajaMovimiento> ListarMovimientos(int aperturaId)
        {
            var lista = new List<CajaMovimiento>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM caja_movimientos WHERE apertura_id=@id ORDER BY fecha";
                cmd.Parameters.Add(P("@id", aperturaId));
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        lista.Add(new CajaMovimiento
                        {
                            Id = GetInt(r, "id"), AperturaId = GetInt(r, "apertura_id"),
                            UsuarioId = GetInt(r, "usuario_id"),
                            Tipo = GetString(r, "tipo") == "ingreso" ? TipoMovimientoCaja.Ingreso : TipoMovimientoCaja.Salida,
                            Concepto = GetString(r, "concepto"), Monto = GetDecimal(r, "monto"),
                            Referencia = GetString(r, "referencia"), Fecha = GetDate(r, "fecha")
                        });
            }
            return lista;
        }

        /// <summary>
        /// Runs one scalar query on the caller's connection and turns a null or DBNull result into
        /// 0, so an empty sum reads as zero. The queries below also wrap their sums in COALESCE.
        /// </summary>
        private decimal Escalar(SQLiteConnection conn, string sql, params SQLiteParameter[] ps)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Parameters.AddRange(ps);
                var v = cmd.ExecuteScalar();
                return (v == null || v == DBNull.Value) ? 0m : Convert.ToDecimal(v);
            }
        }

        /// <summary>
        /// Calcula el arqueo del turno: ventas cobradas al momento por método, créditos
        /// (saldos de órdenes del turno), cobranzas de abonos, gastos y cortesías.
        /// </summary>
        public CajaCorte CalcularArqueo(int aperturaId)
        {
            // A missing opening returns null before any sums are run. ObtenerApertura opens its
            // own short-lived connection first, and the sums then share the one opened below.
            var ap = ObtenerApertura(aperturaId);
            if (ap == null) return null;

            var c = new CajaCorte { AperturaId = aperturaId, FondoInicial = ap.FondoInicial };

            using (var conn = Open())
            {
                c.VentasEfectivo = Escalar(conn,
                    "SELECT COALESCE(SUM(monto),0) FROM pagos WHERE apertura_caja_id=@a AND metodo_pago='Efectivo'",
                    P("@a", aperturaId));

                // Card payments and card abonos are summed but do not reach TotalEsperado, since
                // they put no cash in the drawer.
                var tarPago = Escalar(conn,
                    "SELECT COALESCE(SUM(monto),0) FROM pagos WHERE apertura_caja_id=@a AND metodo_pago='Tarjeta'",
                    P("@a", aperturaId));
                var efAbono = Escalar(conn,
                    "SELECT COALESCE(SUM(monto),0) FROM abonos WHERE apertura_caja_id=@a AND metodo_pago='Efectivo'",
                    P("@a", aperturaId));
                var tarAbono = Escalar(conn,
                    "SELECT COALESCE(SUM(monto),0) FROM abonos WHERE apertura_caja_id=@a AND metodo_pago='Tarjeta'",
                    P("@a", aperturaId));

                c.VentasTarjeta = tarPago;
                // Abonos holds cash plus card; only the cash part is added to the expected cash
                // below.
                c.Abonos        = efAbono + tarAbono;
                c.AbonosEfectivo = efAbono;
                c.AbonosTarjeta  = tarAbono;

                // VentasCredito is the sum of the outstanding saldo of orders opened in this turn.
                // It is reported but adds nothing to the expected cash.
                c.VentasCredito = Escalar(conn,
                    "SELECT COALESCE(SUM(saldo),0) FROM ordenes WHERE apertura_caja_id=@a",
                    P("@a", aperturaId));

                // Descuentos and Cortesias are informational totals and are not subtracted from
                // TotalEsperado.
                c.Descuentos = Escalar(conn,
                    "SELECT COALESCE(SUM(descuento),0) FROM ordenes WHERE apertura_caja_id=@a",
                    P("@a", aperturaId));

                // Gastos are all movements stored with tipo 'egreso', so every non-Ingreso
                // movement lowers the expected cash.
                c.Gastos = Escalar(conn,
                    "SELECT COALESCE(SUM(monto),0) FROM caja_movimientos WHERE apertura_id=@a AND tipo='egreso'",
                    P("@a", aperturaId));
                // INGRESOS manuales (cambio de fondo, ajuste): entran al efectivo esperado.
                var ingresos = Escalar(conn,
                    "SELECT COALESCE(SUM(monto),0) FROM caja_movimientos WHERE apertura_id=@a AND tipo='ingreso'",
                    P("@a", aperturaId));

                // Cortesías que cayeron en este turno (hasta su corte, si ya se cerró).
                c.Cortesias = Escalar(conn,
                    @"SELECT COALESCE(SUM(monto),0) FROM cortesias
                      WHERE apertura_caja_id=@a
                         OR (apertura_caja_id IS NULL AND fecha>=@f
                             AND fecha<=COALESCE((SELECT MAX(fecha_cierre) FROM caja_cortes WHERE apertura_id=@a), fecha))",
                    P("@a", aperturaId), P("@f", ToDb(ap.FechaApertura)));

                // El cobro a crédito no mete efectivo a la caja. El abono en efectivo SÍ.
                c.TotalEsperado = c.FondoInicial + c.VentasEfectivo + efAbono + ingresos - c.Gastos;
            }
            return c;
        }

        /// <summary>
        /// Inserts the corte and sets the opening's abierta to 0 in one transaction, so both
        /// changes are saved or neither is. The values are stored as given in the CajaCorte, so
        /// TotalEsperado and Diferencia must already be filled in by the caller. Returns the new
        /// corte id.
        /// </summary>
        public int GuardarCorteYCerrar(CajaCorte corte)
        {
            using (var conn = Open())
            using (var tran = conn.BeginTransaction())
            {
                int id;
                using (var cmd = conn.CreateCommand())
                {
                    // Each command must be enlisted in the transaction explicitly, because SQLite
                    // allows only one active transaction per connection.
                    cmd.Transaction = tran;
                    cmd.CommandText = @"INSERT INTO caja_cortes
                        (apertura_id, usuario_id, fondo_inicial, ventas_efectivo, ventas_tarjeta,
                         ventas_credito, abonos, gastos, cortesias, descuentos, total_esperado,
                         efectivo_contado, diferencia, fecha_cierre, observaciones)
                        VALUES (@aid,@uid,@fondo,@vef,@vtar,@vcre,@abo,@gas,@cor,@desc,@esp,
                                @cont,@dif,@fecha,@obs);
                        SELECT last_insert_rowid();";
                    cmd.Parameters.Add(P("@aid", corte.AperturaId));
                    cmd.Parameters.Add(P("@uid", corte.UsuarioId));
                    cmd.Parameters.Add(P("@fondo", corte.FondoInicial));
                    cmd.Parameters.Add(P("@vef", corte.VentasEfectivo));
                    cmd.Parameters.Add(P("@vtar", corte.VentasTarjeta));
                    cmd.Parameters.Add(P("@vcre", corte.VentasCredito));
                    cmd.Parameters.Add(P("@abo", corte.Abonos));
                    cmd.Parameters.Add(P("@gas", corte.Gastos));
                    cmd.Parameters.Add(P("@cor", corte.Cortesias));
                    cmd.Parameters.Add(P("@desc", corte.Descuentos));
                    cmd.Parameters.Add(P("@esp", corte.TotalEsperado));
                    cmd.Parameters.Add(P("@cont", corte.EfectivoContado));
                    cmd.Parameters.Add(P("@dif", corte.Diferencia));
                    // An unset FechaCierre becomes the current time. This stored value later
                    // bounds which untied cortesías CalcularArqueo assigns to the turn.
                    cmd.Parameters.Add(P("@fecha", ToDb(corte.FechaCierre == default(DateTime) ? DateTime.Now : corte.FechaCierre)));
                    cmd.Parameters.Add(P("@obs", corte.Observaciones));
                    id = Convert.ToInt32(cmd.ExecuteScalar());
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tran;
                    // Once abierta is 0, AperturaAbierta no longer returns this opening.
                    cmd.CommandText = "UPDATE caja_aperturas SET abierta=0 WHERE id=@id";
                    cmd.Parameters.Add(P("@id", corte.AperturaId));
                    cmd.ExecuteNonQuery();
                }

                // If anything above throws, the transaction is disposed without Commit and neither
                // the corte nor the close persists.
                tran.Commit();
                return id;
            }
        }

        /// <summary>
        /// Returns the first corte row for the opening (no ORDER BY), or null when the opening was
        /// never closed.
        /// </summary>
        public CajaCorte ObtenerCorte(int aperturaId)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM caja_cortes WHERE apertura_id=@id LIMIT 1";
                cmd.Parameters.Add(P("@id", aperturaId));
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    // Only the combined abonos column is stored, so AbonosEfectivo and
                    // AbonosTarjeta stay unset on a corte read back from the database.
                    return new CajaCorte
                    {
                        Id = GetInt(r, "id"), AperturaId = GetInt(r, "apertura_id"),
                        UsuarioId = GetInt(r, "usuario_id"),
                        FondoInicial = GetDecimal(r, "fondo_inicial"),
                        VentasEfectivo = GetDecimal(r, "ventas_efectivo"),
                        VentasTarjeta = GetDecimal(r, "ventas_tarjeta"),
                        VentasCredito = GetDecimal(r, "ventas_credito"),
                        Abonos = GetDecimal(r, "abonos"),
                        Gastos = GetDecimal(r, "gastos"),
                        Cortesias = GetDecimal(r, "cortesias"),
                        Descuentos = GetDecimal(r, "descuentos"),
                        TotalEsperado = GetDecimal(r, "total_esperado"),
                        EfectivoContado = GetDecimal(r, "efectivo_contado"),
                        Diferencia = GetDecimal(r, "diferencia"),
                        FechaCierre = GetDate(r, "fecha_cierre"),
                        Observaciones = GetString(r, "observaciones")
                    };
                }
            }
        }
    }
}
