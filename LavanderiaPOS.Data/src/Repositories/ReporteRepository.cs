/*
 * Builds reports for the laundry point of sale from SQLite, each returned as a ReporteResultado
 * holding a title, typed display columns, row arrays and optional summary pairs. Most public
 * methods pair one aggregate SELECT with a hand-written column list and pass both to Ejecutar,
 * which binds the optional date bounds, runs the query and copies each row in column-list order.
 * The two profit summaries instead run several scalar sums, through a local lambda inside a
 * transaction or through Escalar on one connection, and write concept/amount rows themselves. Each
 * report opens and disposes its own connection, so no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Data.Repositories
{
    /// <summary>
    /// Every public report takes a start and end date, but several of them pass null to Ejecutar
    /// and ignore the range, listing current state instead.
    /// </summary>
    public class ReporteRepository : BaseRepository, IReporteRepository
    {
        public ReporteRepository(SqliteConnectionFactory factory) : base(factory) { }

        // ------------------------------------------------------------------
        // Núcleo genérico: ejecuta una consulta agregada y arma el resultado
        // mostrable. La lista de columnas (con su tipo) la escribe cada método
        // de abajo a mano.
        // ------------------------------------------------------------------
        private ReporteResultado Ejecutar(string titulo, string sql,
            List<ColumnaReporte> cols, DateTime? d, DateTime? h)
        {
            // The column list object is stored as given, and each row array below is filled in the
            // same order, so display position always comes from the list rather than the SELECT.
            var r = new ReporteResultado { Titulo = titulo, Columnas = cols };
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                // A null bound adds no parameter; the methods that pass null use SQL that
                // references neither @d nor @h.
                if (d.HasValue) cmd.Parameters.Add(P("@d", ToDb(d.Value.Date)));
                // The end bound is stretched to the last second of the end day, so an end of 10:15
                // becomes 23:59:59 of that day and BETWEEN includes the whole day.
                if (h.HasValue) cmd.Parameters.Add(P("@h", ToDb(h.Value.Date.AddDays(1).AddSeconds(-1))));
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The array has exactly one slot per listed column, so any selected column
                        // without a matching Campo is read but dropped.
                        var fila = new object[cols.Count];
                        for (int i = 0; i < cols.Count; i++)
                        {
                            // Lookup is by the SQL alias, so each Campo must match an AS name in
                            // the SELECT. For VentasPorMetodo the SELECT yields metodo, total,
                            // movimientos, but the row becomes metodo, movimientos, total because
                            // that is the list order.
                            int o = reader.GetOrdinal(cols[i].Campo);
                            // Database NULL becomes a C# null so the display layer sees a missing
                            // value instead of DBNull.
                            fila[i] = reader.IsDBNull(o) ? null : reader.GetValue(o);
                        }
                        r.Filas.Add(fila);
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Runs one scalar query on a caller-owned connection with the same whole-day bounds as
        /// Ejecutar, so several sums can share a connection without reopening it.
        /// </summary>
        private decimal Escalar(SQLiteConnection conn, string sql, DateTime d, DateTime h)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Parameters.Add(P("@d", ToDb(d.Date)));
                cmd.Parameters.Add(P("@h", ToDb(h.Date.AddDays(1).AddSeconds(-1))));
                object v = cmd.ExecuteScalar();
                // An empty or NULL result reads as zero; the queries passed here already wrap SUM
                // in COALESCE, so this mainly guards a query that returns no row.
                return v == null || v is DBNull ? 0m : Convert.ToDecimal(v);
            }
        }

        /// <summary>
        /// One row per calendar day of fecha_recepcion, skipping cancelled orders. Cobrado sums
        /// only the anticipo stored on each order, so later abonos are not in it; saldo is each
        /// order's stored remaining balance.
        /// </summary>
        public ReporteResultado VentasPorDia(DateTime d, DateTime h)
        {
            return Ejecutar("Ventas por día",
                @"SELECT date(fecha_recepcion) AS dia, COUNT(*) AS ordenes, SUM(total) AS total,
                     SUM(anticipo) AS cobrado, SUM(saldo) AS saldo
              FROM ordenes WHERE estatus<>'Cancelado' AND fecha_recepcion BETWEEN @d AND @h
              GROUP BY dia ORDER BY dia",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Día", "dia"),
                    new ColumnaReporte("Órdenes", "ordenes", ColTipo.Entero, true),
                    new ColumnaReporte("Total", "total", ColTipo.Dinero, true),
                    new ColumnaReporte("Cobrado", "cobrado", ColTipo.Dinero, true),
                    new ColumnaReporte("Saldo", "saldo", ColTipo.Dinero, true) }, d, h);
        }

        /// <summary>
        /// Inner join on usuario_registro_id, so orders whose registering user is missing from
        /// usuarios are left out; grouping by u.id keeps two users with the same name apart.
        /// </summary>
        public ReporteResultado VentasPorUsuario(DateTime d, DateTime h)
        {
            return Ejecutar("Ventas por usuario",
                @"SELECT u.nombre AS usuario, COUNT(o.id) AS ordenes, SUM(o.total) AS total
              FROM ordenes o JOIN usuarios u ON u.id=o.usuario_registro_id
              WHERE o.estatus<>'Cancelado' AND o.fecha_recepcion BETWEEN @d AND @h
              GROUP BY u.id ORDER BY total DESC",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Usuario", "usuario"),
                    new ColumnaReporte("Órdenes", "ordenes", ColTipo.Entero, true),
                    new ColumnaReporte("Total", "total", ColTipo.Dinero, true) }, d, h);
        }

        /// <summary>
        /// Merges pagos and abonos with UNION ALL so a method's total covers both tables and
        /// Movimientos counts rows from both. No join to ordenes is made, so payments are counted
        /// whatever the order's status.
        /// </summary>
        public ReporteResultado VentasPorMetodo(DateTime d, DateTime h)
        {
            return Ejecutar("Ventas por método de pago",
                @"SELECT metodo_pago AS metodo, SUM(monto) AS total, COUNT(*) AS movimientos FROM (
                  SELECT metodo_pago, monto FROM pagos WHERE fecha BETWEEN @d AND @h
                  UNION ALL
                  SELECT metodo_pago, monto FROM abonos WHERE fecha BETWEEN @d AND @h
              ) GROUP BY metodo ORDER BY total DESC",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Método", "metodo"),
                    new ColumnaReporte("Movimientos", "movimientos", ColTipo.Entero, true),
                    new ColumnaReporte("Total", "total", ColTipo.Dinero, true) }, d, h);
        }

        /// <summary>
        /// Groups by the description text, so lines with identical descriptions merge even if they
        /// came from different services, and any difference in spelling splits them.
        /// </summary>
        public ReporteResultado ServiciosMasVendidos(DateTime d, DateTime h)
        {
            return Ejecutar("Servicios más vendidos",
                @"SELECT od.descripcion AS servicio, SUM(od.cantidad) AS cantidad, SUM(od.importe) AS importe
              FROM orden_detalle od JOIN ordenes o ON o.id=od.orden_id
              WHERE o.estatus<>'Cancelado' AND o.fecha_recepcion BETWEEN @d AND @h
              GROUP BY od.descripcion ORDER BY importe DESC",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Servicio / producto", "servicio"),
                    new ColumnaReporte("Cantidad", "cantidad", ColTipo.Cantidad, true),
                    new ColumnaReporte("Importe", "importe", ColTipo.Dinero, true) }, d, h);
        }

        /// <summary>
        /// Ranked by number of orders and cut to the first 100 clients; the total column is summed
        /// but does not affect the ranking.
        /// </summary>
        public ReporteResultado ClientesFrecuentes(DateTime d, DateTime h)
        {
            return Ejecutar("Clientes frecuentes",
                @"SELECT c.nombre AS cliente, c.telefono AS telefono, COUNT(o.id) AS ordenes, SUM(o.total) AS total
              FROM ordenes o JOIN clientes c ON c.id=o.cliente_id
              WHERE o.estatus<>'Cancelado' AND o.fecha_recepcion BETWEEN @d AND @h
              GROUP BY c.id ORDER BY ordenes DESC LIMIT 100",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Cliente", "cliente"),
                    new ColumnaReporte("Teléfono", "telefono"),
                    new ColumnaReporte("Órdenes", "ordenes", ColTipo.Entero, true),
                    new ColumnaReporte("Total", "total", ColTipo.Dinero, true) }, d, h);
        }

        /// <summary>
        /// Ignores the date range: lists every receivable not marked liquidada, with its current
        /// balance, largest first.
        /// </summary>
        public ReporteResultado CuentasPorCobrar(DateTime d, DateTime h)
        {
            return Ejecutar("Cuentas por cobrar (pendientes)",
                @"SELECT o.folio AS folio, c.nombre AS cliente, c.telefono AS telefono, cpc.saldo AS saldo
              FROM cuentas_por_cobrar cpc JOIN ordenes o ON o.id=cpc.orden_id
              JOIN clientes c ON c.id=cpc.cliente_id
              WHERE cpc.liquidada=0 ORDER BY cpc.saldo DESC",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Folio", "folio"),
                    new ColumnaReporte("Cliente", "cliente"),
                    new ColumnaReporte("Teléfono", "telefono"),
                    new ColumnaReporte("Saldo", "saldo", ColTipo.Dinero, true) }, null, null);
        }

        /// <summary>
        /// Ignores the date range: any order not delivered and not cancelled appears, soonest
        /// promised delivery first.
        /// </summary>
        public ReporteResultado OrdenesPendientes(DateTime d, DateTime h)
        {
            return Ejecutar("Órdenes pendientes",
                @"SELECT o.folio AS folio, c.nombre AS cliente, o.fecha_estimada_entrega AS entrega,
                     o.estatus AS estatus, o.saldo AS saldo
              FROM ordenes o JOIN clientes c ON c.id=o.cliente_id
              WHERE o.entregada=0 AND o.estatus<>'Cancelado' ORDER BY o.fecha_estimada_entrega",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Folio", "folio"),
                    new ColumnaReporte("Cliente", "cliente"),
                    new ColumnaReporte("Entrega", "entrega", ColTipo.Fecha),
                    new ColumnaReporte("Estatus", "estatus"),
                    new ColumnaReporte("Saldo", "saldo", ColTipo.Dinero, true) }, null, null);
        }

        /// <summary>
        /// Groups by shipment and unit, so a shipment holding both pieces and another unit yields
        /// one row per unit. Inner join to the detail means shipments without lines do not appear;
        /// missing destination or user shows as an empty string.
        /// </summary>
        public ReporteResultado EnviosMaquila(DateTime d, DateTime h)
        {
            // For regresadas, a line flagged regresado counts its full cantidad, otherwise only
            // cantidad_regresada: a line of 5 with 2 returned adds 2, and adds 5 once flagged.
            return Ejecutar("Envíos a maquila",
                @"SELECT e.folio AS folio, e.fecha_envio AS fecha, COALESCE(dm.nombre,'') AS destino,
                     COALESCE(u.nombre,'') AS usuario, COUNT(x.id) AS renglones, x.unidad AS unidad,
                     SUM(x.cantidad) AS piezas,
                     SUM(CASE WHEN x.regresado=1 THEN x.cantidad ELSE x.cantidad_regresada END) AS regresadas,
                     e.estatus AS estatus, e.fecha_regreso AS regreso
              FROM envios_maquila e
              JOIN envio_maquila_detalle x ON x.envio_id=e.id
              LEFT JOIN destinos_maquila dm ON dm.id=e.destino_id
              LEFT JOIN usuarios u ON u.id=e.usuario_id
              WHERE e.fecha_envio BETWEEN @d AND @h GROUP BY e.id,x.unidad ORDER BY e.fecha_envio DESC",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Relación", "folio"),
                    new ColumnaReporte("Fecha", "fecha", ColTipo.Fecha),
                    new ColumnaReporte("Destino", "destino"),
                    new ColumnaReporte("Envió", "usuario"),
                    new ColumnaReporte("Renglones", "renglones", ColTipo.Entero, true),
                    new ColumnaReporte("Unidad", "unidad"),
                    new ColumnaReporte("Enviadas", "piezas", ColTipo.Cantidad),
                    new ColumnaReporte("Regresadas", "regresadas", ColTipo.Cantidad),
                    new ColumnaReporte("Estatus", "estatus"),
                    new ColumnaReporte("Regreso", "regreso", ColTipo.Fecha) }, d, h);
        }

        /// <summary>
        /// Ignores the date range: lists active detail lines not flagged returned whose shipment
        /// status is Enviado or Parcial, oldest shipment first and then by order folio.
        /// </summary>
        public ReporteResultado PrendasEnMaquila(DateTime d, DateTime h)
        {
            // Pendiente is sent minus returned, rounded to three decimals so fractional units like
            // 2.5 − 1.2 show as 1.3 instead of floating-point noise.
            return Ejecutar("Prendas en maquila sin regresar",
                @"SELECT e.folio AS envio, e.fecha_envio AS fecha, COALESCE(dm.nombre,'') AS destino,
                     o.folio AS orden, c.nombre AS cliente, COALESCE(x.categoria,'') AS tipo,
                     x.descripcion AS prenda, COALESCE(x.color,'') AS color, ROUND(x.cantidad-x.cantidad_regresada,3) AS cantidad, x.unidad AS unidad,
                     o.fecha_estimada_entrega AS prometida
              FROM envio_maquila_detalle x
              JOIN envios_maquila e ON e.id=x.envio_id
              JOIN ordenes o ON o.id=x.orden_id
              JOIN clientes c ON c.id=o.cliente_id
              LEFT JOIN destinos_maquila dm ON dm.id=e.destino_id
              WHERE x.activo=1 AND x.regresado=0 AND e.estatus IN ('Enviado','Parcial')
              ORDER BY e.fecha_envio, o.folio",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Relación", "envio"),
                    new ColumnaReporte("Enviada", "fecha", ColTipo.Fecha),
                    new ColumnaReporte("Destino", "destino"),
                    new ColumnaReporte("Orden", "orden"),
                    new ColumnaReporte("Cliente", "cliente"),
                    new ColumnaReporte("Tipo", "tipo"),
                    new ColumnaReporte("Prenda", "prenda"),
                    new ColumnaReporte("Color", "color"),
                    new ColumnaReporte("Unidad", "unidad"),
                    new ColumnaReporte("Pendiente", "cantidad", ColTipo.Cantidad),
                    new ColumnaReporte("Prometida", "prometida", ColTipo.Fecha) }, null, null);
        }

        /// <summary>
        /// Filters on the actual delivery date, not the reception date, and requires entregada=1,
        /// so an undelivered order with a delivery date set is still excluded.
        /// </summary>
        public ReporteResultado OrdenesEntregadas(DateTime d, DateTime h)
        {
            return Ejecutar("Órdenes entregadas",
                @"SELECT o.folio AS folio, c.nombre AS cliente, o.fecha_real_entrega AS entregada,
                     o.total AS total
              FROM ordenes o JOIN clientes c ON c.id=o.cliente_id
              WHERE o.entregada=1 AND o.fecha_real_entrega BETWEEN @d AND @h
              ORDER BY o.fecha_real_entrega DESC",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Folio", "folio"),
                    new ColumnaReporte("Cliente", "cliente"),
                    new ColumnaReporte("Entregada", "entregada", ColTipo.Fecha),
                    new ColumnaReporte("Total", "total", ColTipo.Dinero, true) }, d, h);
        }

        /// <summary>
        /// LEFT JOIN keeps expenses without a category, shown with an empty category name.
        /// </summary>
        public ReporteResultado Gastos(DateTime d, DateTime h)
        {
            return Ejecutar("Gastos",
                @"SELECT g.fecha AS fecha, COALESCE(cg.nombre,'') AS categoria, g.concepto AS concepto,
                     g.metodo_pago AS metodo, g.monto AS monto
              FROM gastos g LEFT JOIN categorias_gasto cg ON cg.id=g.categoria_gasto_id
              WHERE g.fecha BETWEEN @d AND @h ORDER BY g.fecha DESC",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Fecha", "fecha", ColTipo.Fecha),
                    new ColumnaReporte("Categoría", "categoria"),
                    new ColumnaReporte("Concepto", "concepto"),
                    new ColumnaReporte("Método", "metodo"),
                    new ColumnaReporte("Monto", "monto", ColTipo.Dinero, true) }, d, h);
        }

        /// <summary>
        /// Ignores the date range. Stock equal to the minimum already counts as low; only
        /// inventoriable services with a matching category row are listed.
        /// </summary>
        public ReporteResultado InventarioBajo(DateTime d, DateTime h)
        {
            return Ejecutar("Inventario bajo",
                @"SELECT s.nombre AS producto, c.nombre AS categoria, s.stock AS existencia, s.stock_minimo AS minimo
              FROM servicios s JOIN categorias c ON c.id=s.categoria_id
              WHERE s.es_inventariable=1 AND s.stock<=s.stock_minimo ORDER BY s.nombre",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Producto", "producto"),
                    new ColumnaReporte("Categoría", "categoria"),
                    new ColumnaReporte("Existencia", "existencia", ColTipo.Cantidad),
                    new ColumnaReporte("Mínimo", "minimo", ColTipo.Cantidad) }, null, null);
        }

        /// <summary>
        /// Each row is one recorded movement with the stock level stored after it; nothing is
        /// recalculated here.
        /// </summary>
        public ReporteResultado MovimientosInventario(DateTime d, DateTime h)
        {
            return Ejecutar("Movimientos de inventario",
                @"SELECT m.fecha AS fecha, s.nombre AS producto, m.tipo AS tipo, m.cantidad AS cantidad,
                     m.existencia_resultante AS existencia
              FROM inventario_movimientos m JOIN servicios s ON s.id=m.servicio_id
              WHERE m.fecha BETWEEN @d AND @h ORDER BY m.fecha DESC",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Fecha", "fecha", ColTipo.Fecha),
                    new ColumnaReporte("Producto", "producto"),
                    new ColumnaReporte("Tipo", "tipo"),
                    new ColumnaReporte("Cantidad", "cantidad", ColTipo.Cantidad),
                    new ColumnaReporte("Existencia", "existencia", ColTipo.Cantidad) }, d, h);
        }

        /// <summary>
        /// Filtered and ordered by closing time, so a cash cut belongs to the day it was closed.
        /// </summary>
        public ReporteResultado CortesDeCaja(DateTime d, DateTime h)
        {
            return Ejecutar("Cortes de caja",
                @"SELECT cc.fecha_cierre AS fecha, u.nombre AS cajero, cc.total_esperado AS esperado,
                     cc.efectivo_contado AS contado, cc.diferencia AS diferencia
              FROM caja_cortes cc JOIN usuarios u ON u.id=cc.usuario_id
              WHERE cc.fecha_cierre BETWEEN @d AND @h ORDER BY cc.fecha_cierre DESC",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Fecha", "fecha", ColTipo.Fecha),
                    new ColumnaReporte("Cajero", "cajero"),
                    new ColumnaReporte("Esperado", "esperado", ColTipo.Dinero, true),
                    new ColumnaReporte("Contado", "contado", ColTipo.Dinero, true),
                    new ColumnaReporte("Diferencia", "diferencia", ColTipo.Dinero, true) }, d, h);
        }

        /// <summary>
        /// Only orders with a positive discount, of any status, including cancelled ones.
        /// </summary>
        public ReporteResultado Descuentos(DateTime d, DateTime h)
        {
            return Ejecutar("Descuentos aplicados",
                @"SELECT o.folio AS folio, c.nombre AS cliente, o.fecha_recepcion AS fecha, o.descuento AS descuento
              FROM ordenes o JOIN clientes c ON c.id=o.cliente_id
              WHERE o.descuento>0 AND o.fecha_recepcion BETWEEN @d AND @h ORDER BY o.fecha_recepcion DESC",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Folio", "folio"),
                    new ColumnaReporte("Cliente", "cliente"),
                    new ColumnaReporte("Fecha", "fecha", ColTipo.Fecha),
                    new ColumnaReporte("Descuento", "descuento", ColTipo.Dinero, true) }, d, h);
        }

        /// <summary>
        /// Inner joins to orders and users, so a courtesy whose order or user row is gone is not
        /// listed.
        /// </summary>
        public ReporteResultado Cortesias(DateTime d, DateTime h)
        {
            return Ejecutar("Cortesías",
                @"SELECT ct.fecha AS fecha, o.folio AS folio, u.nombre AS usuario, ct.monto AS monto, ct.motivo AS motivo
              FROM cortesias ct JOIN ordenes o ON o.id=ct.orden_id JOIN usuarios u ON u.id=ct.usuario_id
              WHERE ct.fecha BETWEEN @d AND @h ORDER BY ct.fecha DESC",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Fecha", "fecha", ColTipo.Fecha),
                    new ColumnaReporte("Folio", "folio"),
                    new ColumnaReporte("Usuario", "usuario"),
                    new ColumnaReporte("Monto", "monto", ColTipo.Dinero, true),
                    new ColumnaReporte("Motivo", "motivo") }, d, h);
        }

        /// <summary>
        /// Same shape as Descuentos but over comision_estancia; cancelled orders are not filtered
        /// out.
        /// </summary>
        public ReporteResultado ComisionesEstancia(DateTime d, DateTime h)
        {
            return Ejecutar("Comisiones por estancia",
                @"SELECT o.folio AS folio, c.nombre AS cliente, o.fecha_recepcion AS fecha, o.comision_estancia AS comision
              FROM ordenes o JOIN clientes c ON c.id=o.cliente_id
              WHERE o.comision_estancia>0 AND o.fecha_recepcion BETWEEN @d AND @h ORDER BY o.fecha_recepcion DESC",
                new List<ColumnaReporte> {
                    new ColumnaReporte("Folio", "folio"),
                    new ColumnaReporte("Cliente", "cliente"),
                    new ColumnaReporte("Fecha", "fecha", ColTipo.Fecha),
                    new ColumnaReporte("Comisión", "comision", ColTipo.Dinero, true) }, d, h);
        }

        // Resumen ejecutivo del periodo, etiquetado con honestidad: cada línea
        // indica de dónde sale el número. "Ventas" se calcula sobre órdenes
        // registradas (sin cancelar); "cobrado" sobre anticipos, abonos y pagos
        // efectivamente registrados — no son la misma cosa y no se mezclan.
        public ReporteResultado ResumenGanancias(DateTime d, DateTime h)
        {
            // An end day before the start day is rejected; equal days are allowed and cover that
            // single day.
            if (h.Date < d.Date)
                throw new ArgumentException("La fecha final no puede ser anterior a la inicial.");

            // The Monto column is created without the true flag used by the other money columns.
            var r = new ReporteResultado
            {
                Titulo = "Ganancias y cobros",
                Columnas = new List<ColumnaReporte> {
                    new ColumnaReporte("Concepto", "concepto"),
                    new ColumnaReporte("Monto", "monto", ColTipo.Dinero) }
            };

            // The transaction is never committed; it only groups the SELECTs, and disposing it
            // ends the transaction without writes.
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                // Todas las consultas comparten la transacción y el mismo rango de fechas
                Func<string, decimal> q = sql =>
                {
                    // Every call binds both parameters, even for the pending-balance query that
                    // uses neither.
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = sql;
                        cmd.Parameters.Add(P("@d", ToDb(d.Date)));
                        // Unlike Ejecutar and Escalar, the end bound is the midnight after h and
                        // the queries use fecha<@h, a half-open range: start and end on the same
                        // day cover from 00:00 of that day up to, but not including, 00:00 of the
                        // next.
                        cmd.Parameters.Add(P("@h", ToDb(h.Date.AddDays(1))));
                        // Each query is wrapped in COALESCE or is a COUNT, so ExecuteScalar always
                        // returns a number here and Convert.ToDecimal receives no NULL.
                        return Convert.ToDecimal(cmd.ExecuteScalar());
                    }
                };

                // The outer WHERE appended for efe and tar filters this subquery, so both branches
                // must keep metodo_pago. Only 'Efectivo' and 'Tarjeta' are summed, so collections
                // under any other method never reach "Total cobrado".
                string cobrosU = @"SELECT COALESCE(SUM(monto),0) FROM (SELECT monto,metodo_pago FROM pagos WHERE fecha>=@d AND fecha<@h UNION ALL SELECT monto,metodo_pago FROM abonos WHERE fecha>=@d AND fecha<@h)";
                decimal efe = q(cobrosU + " WHERE metodo_pago='Efectivo'");
                decimal tar = q(cobrosU + " WHERE metodo_pago='Tarjeta'");
                decimal gas = q(@"SELECT COALESCE(SUM(monto),0) FROM gastos WHERE fecha>=@d AND fecha<@h");
                decimal comp = q(@"SELECT COALESCE(SUM(total),0) FROM compras WHERE fecha>=@d AND fecha<@h");
                // Not limited by date: this is the balance still owed across all non-cancelled
                // orders right now.
                decimal pend = q(@"SELECT COALESCE(SUM(saldo),0) FROM ordenes WHERE estatus<>'Cancelado'");
                // Ventas is the billed total of orders received in the period, regardless of how
                // much of it was paid.
                decimal ventas = q(@"SELECT COALESCE(SUM(total),0) FROM ordenes WHERE estatus<>'Cancelado' AND fecha_recepcion>=@d AND fecha_recepcion<@h");
                // COUNT comes back as a number converted to decimal and is printed below with
                // format "0" as a whole count.
                decimal ordenes = q(@"SELECT COUNT(*) FROM ordenes WHERE estatus<>'Cancelado' AND fecha_recepcion>=@d AND fecha_recepcion<@h");

                // Row order here is the display order; Órdenes goes into Resumen instead of Filas
                // because it is a count, not money.
                r.Filas.Add(new object[] { "Ventas del periodo (órdenes registradas)", ventas });
                r.Resumen.Add(new KeyValuePair<string, string>("Órdenes", ordenes.ToString("0")));
                r.Filas.Add(new object[] { "Cobrado en efectivo (anticipos + abonos)", efe });
                r.Filas.Add(new object[] { "Cobrado con tarjeta (anticipos + abonos)", tar });
                r.Filas.Add(new object[] { "Total cobrado", efe + tar });
                r.Filas.Add(new object[] { "(-) Gastos registrados", gas });
                r.Filas.Add(new object[] { "(-) Compras registradas", comp });
                // Profit uses only cash plus card collections: with 1000 in cash, 500 by card, 200
                // in expenses and 300 in purchases it shows 1000. Ventas and the pending balance
                // are shown but never enter this result.
                r.Filas.Add(new object[] { "Utilidad estimada del periodo", (efe + tar) - gas - comp });
                r.Filas.Add(new object[] { "Saldo pendiente actual de la sucursal (separado de los cobros)", pend });
                r.Resumen.Add(new KeyValuePair<string, string>("Cálculo", "Cobros menos gastos y compras registrados. El pendiente es actual; no es dinero cobrado."));
            }
            return r;
        }

        // Utilidad estimada: ingresos cobrados (pagos + abonos) menos gastos menos compras.
        public ReporteResultado UtilidadEstimada(DateTime d, DateTime h)
        {
            // No check that the end date follows the start; a reversed range just makes every
            // BETWEEN match nothing and all amounts come out zero.
            var r = new ReporteResultado
            {
                Titulo = "Utilidad estimada",
                Columnas = new List<ColumnaReporte> {
                    new ColumnaReporte("Concepto", "concepto"),
                    new ColumnaReporte("Monto", "monto", ColTipo.Dinero) }
            };
            // The three sums run on one connection without a transaction, each with the end-of-day
            // bounds from Escalar.
            using (var conn = Open())
            {
                // Ingreso = dinero realmente cobrado en el rango (anticipos + abonos)
                decimal ingresos = Escalar(conn,
                    @"SELECT COALESCE(SUM(monto),0) FROM (
                          SELECT monto FROM pagos WHERE fecha BETWEEN @d AND @h
                          UNION ALL SELECT monto FROM abonos WHERE fecha BETWEEN @d AND @h)",
                    d, h);
                // Expenses are taken in full for the range, with no category or method filter.
                decimal gastos = Escalar(conn,
                    @"SELECT COALESCE(SUM(monto),0) FROM gastos WHERE fecha BETWEEN @d AND @h",
                    d, h);
                decimal compras = Escalar(conn,
                    @"SELECT COALESCE(SUM(total),0) FROM compras WHERE fecha BETWEEN @d AND @h",
                    d, h);
                // With 1500 collected, 200 in expenses and 300 in purchases this gives 1000.
                // Ingresos here include every payment method, so it can exceed the total collected
                // in ResumenGanancias, which sums only Efectivo and Tarjeta.
                decimal utilidad = ingresos - gastos - compras;

                // Rows are added in the order they should be read, ending with the result line.
                r.Filas.Add(new object[] { "Ingresos cobrados (pagos + abonos)", ingresos });
                r.Filas.Add(new object[] { "(-) Gastos", gastos });
                r.Filas.Add(new object[] { "(-) Compras de insumos", compras });
                r.Filas.Add(new object[] { "= Utilidad estimada", utilidad });
                r.Resumen.Add(new KeyValuePair<string, string>("Nota",
                    "Utilidad estimada = ingresos cobrados − gastos − compras del periodo."));
            }
            return r;
        }
    }
}
