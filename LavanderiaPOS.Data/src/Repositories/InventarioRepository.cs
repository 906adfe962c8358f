/*
 * Tracks stock for inventoried services. The stock figure lives in servicios.stock, and every
 * change is logged in inventario_movimientos together with the stock that resulted. Every stock
 * change flows through the static AplicarMovimiento, which reads the stock, writes the new value
 * and logs the movement inside one transaction supplied by the caller. The public methods open a
 * connection, start that transaction and commit it, so a failed step leaves stock and log
 * unchanged. The remaining methods list inventoried services, those at or below their minimum, and
 * the movement history.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Data.Repositories
{
    public class InventarioRepository : BaseRepository, IInventarioRepository
    {
        public InventarioRepository(SqliteConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Wraps the static overload in its own transaction. If any step throws, the transaction is
        /// disposed without Commit and the changes roll back.
        /// </summary>
        public decimal AplicarMovimiento(int servicioId, string tipo, decimal delta, string motivo, string referencia, int? usuarioId)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                var nueva = AplicarMovimiento(conn, tx, servicioId, tipo, delta, motivo, referencia, usuarioId);
                tx.Commit();
                return nueva;
            }
        }

        /// <summary>
        /// Callers that already hold a connection and transaction can use this overload to include
        /// a stock change in their own unit of work. It does not commit, so the caller owns the
        /// commit.
        /// </summary>
        internal static decimal AplicarMovimiento(SQLiteConnection conn, SQLiteTransaction tx, int servicioId, string tipo, decimal delta, string motivo, string referencia, int? usuarioId)
        {
            decimal existenciaActual;
            using (var c = conn.CreateCommand())
            {
                c.Transaction = tx;
                c.CommandText = "SELECT stock FROM servicios WHERE id=@id";
                c.Parameters.Add(P("@id", servicioId));
                var stock = c.ExecuteScalar();
                // A missing service or NULL stock is treated as 0.
                existenciaActual = stock == null || stock == DBNull.Value ? 0 : Convert.ToDecimal(stock);
            }
            // No lower bound is enforced. For example, stock 1 with a delta of -3 becomes -2.
            var nueva = existenciaActual + delta;
            using (var u = conn.CreateCommand())
            {
                u.Transaction = tx;
                u.CommandText = "UPDATE servicios SET stock=@s WHERE id=@id";
                u.Parameters.Add(P("@s", nueva));
                u.Parameters.Add(P("@id", servicioId));
                u.ExecuteNonQuery();
            }
            using (var m = conn.CreateCommand())
            {
                m.Transaction = tx;
                m.CommandText = @"INSERT INTO inventario_movimientos
                    (servicio_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                    VALUES (@sid,@tipo,@cant,@exist,@motivo,@ref,@uid,@fecha)";
                m.Parameters.Add(P("@sid", servicioId));
                m.Parameters.Add(P("@tipo", tipo));
                // The signed delta is logged alongside the resulting stock. For example, stock 5
                // with a delta of -2 logs cantidad -2 and existencia_resultante 3.
                m.Parameters.Add(P("@cant", delta));
                m.Parameters.Add(P("@exist", nueva));
                m.Parameters.Add(P("@motivo", motivo));
                m.Parameters.Add(P("@ref", referencia));
                m.Parameters.Add(P("@uid", usuarioId ?? (object)DBNull.Value));
                m.Parameters.Add(P("@fecha", ToDb(DateTime.Now)));
                m.ExecuteNonQuery();
            }
            return nueva;
        }

        /// <summary>
        /// Turns a target count into a delta: stock 12 with target 9 logs an "ajuste" of -3 with no
        /// referencia. The current stock is read in the same transaction as the adjustment.
        /// </summary>
        public decimal AjustarExistencia(int servicioId, decimal nuevaExistencia, string motivo, int? usuarioId)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            using (var c = conn.CreateCommand())
            {
                c.Transaction = tx;
                c.CommandText = "SELECT stock FROM servicios WHERE id=@id";
                c.Parameters.Add(P("@id", servicioId));
                var stock = c.ExecuteScalar();
                decimal actual = stock == null || stock == DBNull.Value ? 0 : Convert.ToDecimal(stock);
                // The stock is read here to compute the delta, and AplicarMovimiento reads it
                // again under the same transaction, so both reads see the same value.
                var nueva = AplicarMovimiento(conn, tx, servicioId, "ajuste", nuevaExistencia - actual, motivo, null, usuarioId);
                tx.Commit();
                return nueva;
            }
        }

        /// <summary>
        /// filtroExtra is appended directly after the fixed condition, so it must start with AND or
        /// be empty.
        /// </summary>
        private List<Servicio> ConsultarServicios(string filtroExtra)
        {
            var lista = new List<Servicio>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT s.*, c.nombre AS cat_nombre FROM servicios s
                    JOIN categorias c ON c.id=s.categoria_id
                    WHERE s.es_inventariable=1 " + filtroExtra + " ORDER BY s.nombre";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        lista.Add(new Servicio
                        {
                            Id = GetInt(r, "id"),
                            CategoriaId = GetInt(r, "categoria_id"),
                            Nombre = GetString(r, "nombre"),
                            Precio = GetDecimal(r, "precio"),
                            Unidad = GetString(r, "unidad"),
                            EsInventariable = true,
                            Stock = GetDecimal(r, "stock"),
                            StockMinimo = GetDecimal(r, "stock_minimo"),
                            CodigoBarras = GetString(r, "codigo_barras"),
                            Activo = GetBool(r, "activo"),
                            CategoriaNombre = GetString(r, "cat_nombre")
                        });
            }
            return lista;
        }

        public List<Servicio> Inventariables() { return ConsultarServicios(""); }

        /// <summary>
        /// The comparison uses &lt;=, so a service at exactly its minimum counts as low. For
        /// example, stock 3 with a minimum of 3 is included.
        /// </summary>
        public List<Servicio> Bajos() { return ConsultarServicios("AND s.stock <= s.stock_minimo"); }

        /// <summary>
        /// A null servicioId returns movements for every service. Both date bounds are inclusive,
        /// and results are ordered newest first.
        /// </summary>
        public List<InventarioMovimiento> Movimientos(int? servicioId, DateTime desde, DateTime hasta)
        {
            var lista = new List<InventarioMovimiento>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT m.*, s.nombre AS s_nombre FROM inventario_movimientos m
                    JOIN servicios s ON s.id=m.servicio_id
                    WHERE m.fecha BETWEEN @d AND @h";
                if (servicioId.HasValue)
                {
                    // The optional filter is appended before ORDER BY. Because parameters are
                    // named, their order of addition does not matter.
                    cmd.CommandText += " AND m.servicio_id=@sid";
                    cmd.Parameters.Add(P("@sid", servicioId.Value));
                }
                cmd.CommandText += " ORDER BY m.fecha DESC";
                cmd.Parameters.Add(P("@d", ToDb(desde)));
                cmd.Parameters.Add(P("@h", ToDb(hasta)));
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        lista.Add(new InventarioMovimiento
                        {
                            Id = GetInt(r, "id"),
                            ServicioId = GetInt(r, "servicio_id"),
                            Tipo = GetString(r, "tipo"),
                            Cantidad = GetDecimal(r, "cantidad"),
                            ExistenciaResultante = GetDecimal(r, "existencia_resultante"),
                            Motivo = GetString(r, "motivo"),
                            Referencia = GetString(r, "referencia"),
                            UsuarioId = GetIntNull(r, "usuario_id"),
                            Fecha = GetDate(r, "fecha"),
                            ServicioNombre = GetString(r, "s_nombre")
                        });
            }
            return lista;
        }
    }
}
