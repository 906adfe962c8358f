/*
 * Records expenses and reads them back for a date range. The reads return the expenses joined with
 * category and user names, the matching sum, and the active expense categories. Crear inserts a
 * row and returns its new id in the same command. Listar and Total use the same inclusive date
 * filter on fecha, so a range's total matches the Monto values that Listar returns for it. The
 * payment method is stored as its enum name and parsed back on read.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Data.Repositories
{
    public class GastoRepository : BaseRepository, IGastoRepository
    {
        public GastoRepository(SqliteConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Returns the rowid that SQLite assigned to the inserted expense.
        /// </summary>
        public int Crear(Gasto g)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // The INSERT and the SELECT run as one command. ExecuteScalar returns the first
                // column of the last statement's row, which is the new id.
                cmd.CommandText = @"INSERT INTO gastos
                    (categoria_gasto_id, proveedor_id, concepto, monto, metodo_pago, fecha,
                     usuario_id, apertura_caja_id, observaciones, nota_path)
                    VALUES (@cat,@prov,@con,@monto,@met,@fecha,@uid,@caja,@obs,@nota);
                    SELECT last_insert_rowid();";
                // The cast to object lets the nullable id and DBNull.Value share one type, so a
                // missing category is stored as NULL.
                cmd.Parameters.Add(P("@cat", g.CategoriaGastoId ?? (object)DBNull.Value));
                cmd.Parameters.Add(P("@prov", g.ProveedorId ?? (object)DBNull.Value));
                cmd.Parameters.Add(P("@con", g.Concepto));
                cmd.Parameters.Add(P("@monto", g.Monto));
                // The enum name is stored as text. Listar converts it back with Enum.TryParse, so
                // renaming an enum member breaks the mapping for old rows.
                cmd.Parameters.Add(P("@met", g.MetodoPago.ToString()));
                // An unset Fecha (DateTime.MinValue) is replaced with the current local time.
                cmd.Parameters.Add(P("@fecha", ToDb(g.Fecha == default(DateTime) ? DateTime.Now : g.Fecha)));
                cmd.Parameters.Add(P("@uid", g.UsuarioId));
                cmd.Parameters.Add(P("@caja", g.AperturaCajaId ?? (object)DBNull.Value));
                cmd.Parameters.Add(P("@obs", g.Observaciones));
                cmd.Parameters.Add(P("@nota", g.NotaPath));
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        public List<Gasto> Listar(DateTime desde, DateTime hasta)
        {
            var lista = new List<Gasto>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // LEFT JOINs keep expenses that have no category or no matching user. Their
                // cat_nombre and u_nombre then come back empty.
                cmd.CommandText = @"SELECT g.*, cg.nombre AS cat_nombre, u.nombre AS u_nombre
                    FROM gastos g
                    LEFT JOIN categorias_gasto cg ON cg.id=g.categoria_gasto_id
                    LEFT JOIN usuarios u ON u.id=g.usuario_id
                    WHERE g.fecha BETWEEN @d AND @h ORDER BY g.fecha DESC";
                cmd.Parameters.Add(P("@d", ToDb(desde)));
                cmd.Parameters.Add(P("@h", ToDb(hasta)));
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        lista.Add(new Gasto
                        {
                            Id = GetInt(r, "id"),
                            CategoriaGastoId = GetIntNull(r, "categoria_gasto_id"),
                            ProveedorId = GetIntNull(r, "proveedor_id"),
                            Concepto = GetString(r, "concepto"),
                            Monto = GetDecimal(r, "monto"),
                            MetodoPago = Enum.TryParse<MetodoPago>(GetString(r, "metodo_pago"), out var mp) ? mp : default(MetodoPago),
                            Fecha = GetDate(r, "fecha"),
                            UsuarioId = GetInt(r, "usuario_id"),
                            AperturaCajaId = GetIntNull(r, "apertura_caja_id"),
                            Observaciones = GetString(r, "observaciones"),
                            NotaPath = GetString(r, "nota_path"),
                            CategoriaNombre = GetString(r, "cat_nombre"),
                            UsuarioNombre = GetString(r, "u_nombre")
                        });
            }
            return lista;
        }

        /// <summary>
        /// Inactive categories are excluded, so an expense can reference a category that is missing
        /// from this list.
        /// </summary>
        public List<CategoriaGasto> Categorias()
        {
            var lista = new List<CategoriaGasto>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM categorias_gasto WHERE activo=1 ORDER BY nombre";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        lista.Add(new CategoriaGasto
                        {
                            Id = GetInt(r, "id"),
                            Nombre = GetString(r, "nombre"),
                            Activo = GetBool(r, "activo")
                        });
            }
            return lista;
        }

        public decimal Total(DateTime desde, DateTime hasta)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // COALESCE turns an empty range's NULL sum into 0. Without it, Convert.ToDecimal
                // would receive DBNull and throw.
                cmd.CommandText = "SELECT COALESCE(SUM(monto),0) FROM gastos WHERE fecha BETWEEN @d AND @h";
                cmd.Parameters.Add(P("@d", ToDb(desde)));
                cmd.Parameters.Add(P("@h", ToDb(hasta)));
                return Convert.ToDecimal(cmd.ExecuteScalar());
            }
        }
    }
}
