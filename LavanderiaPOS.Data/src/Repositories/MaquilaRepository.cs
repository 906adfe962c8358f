/*
 * Stores and queries outside-processing shipments of laundry items in SQLite, where each shipment
 * row copies one order line, so a line is pending to send while it has no active shipment row.
 * Creating a shipment, registering returns and cancelling run inside serializable transactions.
 * Each of them first checks the current rows and then writes. Returns update each row's returned
 * amount, add a history record and recompute the shipment status from its active rows. Cancelling
 * deactivates the rows, so their order lines show up again in the pending list. The two shared
 * SELECT texts end open so that callers can append their own filters and ordering.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using Dapper;

namespace LavanderiaPOS.Data.Repositories
{
    /// <summary>
    /// Maquila externa: envíos de ropa a lavar/tintar fuera por lote. La unidad del control es el RENGLÓN de la
    /// nota (<see cref="EnvioMaquilaDetalle"/>): una prenda "pendiente de enviar" es un renglón sin envío activo.
    /// Sólo las categorías marcadas como MAQUILA entran a las listas (configuración en Categorías), así que
    /// planchado o prendas de entrega no se mezclan. Para excepciones puntuales hay parámetros <c>todasLasCategorias</c>.
    ///
    /// El folio de la orden NO está unido al envío: aparece, deja de salir de la lista y, si el envío se cancela,
    /// regresa sola. El folio del envío es <c>M-</c> + número consecutivo.
    /// </summary>
    public class MaquilaRepository : BaseRepository, IMaquilaRepository
    {
        // -------------------------------------------------- Consultas compartidas
        private const string SqlEnvios = @"
            SELECT e.*, dm.nombre AS destino, dm.telefono AS destino_tel, u.nombre AS usuario,
                   (SELECT COUNT(*) FROM envio_maquila_detalle x WHERE x.envio_id = e.id) AS renglones,
                   (SELECT COUNT(*) FROM envio_maquila_detalle x WHERE x.envio_id = e.id AND x.regresado=1) AS renglones_reg,
                   (SELECT COALESCE(SUM(x.cantidad), 0) FROM envio_maquila_detalle x WHERE x.envio_id = e.id) AS piezas,
                   (SELECT COALESCE(SUM(CASE WHEN x.regresado=1 THEN x.cantidad ELSE x.cantidad_regresada END), 0) FROM envio_maquila_detalle x WHERE x.envio_id = e.id) AS piezas_reg
            FROM envios_maquila e
            LEFT JOIN destinos_maquila dm ON dm.id = e.destino_id
            LEFT JOIN usuarios u ON u.id = e.usuario_id
            WHERE 1=1 ";

        /// <summary>
        /// Shipment row joined to its order, customer, shipment and destination, with no WHERE so
        /// that callers add one. tipo prefers the category name copied onto the row at send time
        /// and falls back to the service's current category only when that copy is null.
        /// </summary>
        private const string SqlDetalle = @"
            SELECT d.*, o.folio AS orden_folio, c.nombre AS cliente, o.fecha_estimada_entrega AS prometida,
                   e.folio AS envio_folio, e.fecha_envio AS fecha_envio, dm.nombre AS destino,
                   COALESCE(d.categoria, cat.nombre) AS tipo
            FROM envio_maquila_detalle d
            JOIN envios_maquila e ON e.id = d.envio_id
            JOIN ordenes o  ON o.id = d.orden_id
            JOIN clientes c ON c.id = o.cliente_id
            LEFT JOIN destinos_maquila dm ON dm.id = e.destino_id
            LEFT JOIN orden_detalle od ON od.id = d.orden_detalle_id
            LEFT JOIN servicios s ON s.id = od.servicio_id
            LEFT JOIN categorias cat ON cat.id = s.categoria_id";

        public MaquilaRepository(SqliteConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Keeps the maquila category filter on; only lines of categories flagged for outside
        /// processing are listed.
        /// </summary>
        public List<PrendaPorEnviar> PendientesPorEnviar(string texto)
            => PendientesPorEnviar(texto, false);

        /// <summary>
        /// Creates a shipment and its rows from order line ids in one serializable transaction,
        /// then rereads it through ObtenerEnvio after the commit. Any exception thrown inside
        /// leaves the transaction uncommitted, so neither the header nor any row is kept.
        /// </summary>
        public EnvioMaquila CrearEnvio(EnvioMaquila envio, List<int> ordenDetalleIds)
        {
            if (envio == null) throw new ArgumentNullException(nameof(envio));
            // Duplicated ids are collapsed so that the inserted-row count can be compared with the
            // number of distinct ids further down.
            var ids = (ordenDetalleIds ?? new List<int>()).Distinct().ToList();
            if (ids.Count == 0) throw new InvalidOperationException("Seleccione al menos una prenda para la relación.");

            int envioId;
            using (var conn = Open())
            using (var tx = conn.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    // Un renglón entregado no debe poder viajar por un envío desfasado.
                    if (envio.DestinoId.HasValue)
                    {
                        // The destination is optional, but when one is given it must exist and
                        // still be active at the moment of saving.
                        using var ch = conn.CreateCommand();
                        ch.Transaction = tx; ch.CommandText = "SELECT COUNT(*) FROM destinos_maquila WHERE id=@id AND activo=1";
                        ch.Parameters.Add(P("@id", envio.DestinoId.Value));
                        if (Convert.ToInt32(ch.ExecuteScalar()) != 1)
                            throw new InvalidOperationException("El destino de maquila ya no existe o está desactivado. Actualice la lista y elija otro destino.");
                    }
                    // Rejects the batch if any selected line already has an active row in another
                    // shipment, and reports that shipment's folio. Rows of cancelled shipments
                    // have activo = 0, so they do not block a new send.
                    using (var chk = conn.CreateCommand())
                    {
                        chk.Transaction = tx;
                        chk.CommandText = @"SELECT e.folio FROM envio_maquila_detalle d
                                            JOIN envios_maquila e ON e.id = d.envio_id
                                            WHERE d.activo = 1 AND d.orden_detalle_id IN (" + Lista(chk, ids) + ") LIMIT 1";
                        // ExecuteScalar yields null when no row matches, so the pattern only
                        // succeeds when a conflicting folio is found.
                        if (chk.ExecuteScalar() is string ya)
                            throw new InvalidOperationException("Una de las prendas ya está en la relación " + ya + ". Actualice la lista.");
                    }
                    string folio;
                    using (var fc = conn.CreateCommand())
                    {
                        fc.Transaction = tx;
                        // Takes the numeric part after the two-character "M-" prefix (SUBSTR is
                        // 1-based), uses the highest value found plus one, and starts at 1 on an
                        // empty table. A highest folio of M-000041 gives M-000042.
                        fc.CommandText = "SELECT COALESCE(MAX(CAST(SUBSTR(folio, 3) AS INTEGER)), 0) + 1 FROM envios_maquila";
                        folio = "M-" + Convert.ToInt32(fc.ExecuteScalar()).ToString("000000");
                    }
                    using (var c = conn.CreateCommand())
                    {
                        c.Transaction = tx;
                        c.CommandText = @"INSERT INTO envios_maquila
                            (folio, fecha_envio, destino_id, usuario_id, observaciones, estatus, equipo)
                            VALUES (@folio, @fecha, @destino, @usuario, @obs, 'Enviado', @equipo);
                            SELECT last_insert_rowid();";
                        c.Parameters.Add(P("@folio", folio));
                        // An unset date (DateTime default) is replaced with the current local
                        // time.
                        c.Parameters.Add(P("@fecha", ToDb(envio.FechaEnvio == default(DateTime) ? DateTime.Now : envio.FechaEnvio)));
                        c.Parameters.Add(P("@destino", (object)envio.DestinoId ?? DBNull.Value));
                        c.Parameters.Add(P("@usuario", (object)envio.UsuarioId ?? DBNull.Value));
                        // Blank observations are stored as NULL, and other text is trimmed.
                        c.Parameters.Add(P("@obs", string.IsNullOrWhiteSpace(envio.Observaciones) ? null : envio.Observaciones.Trim()));
                        c.Parameters.Add(P("@equipo", envio.Equipo));
                        // The trailing SELECT last_insert_rowid() returns the new header id, and
                        // each row insert below references it.
                        envioId = Convert.ToInt32(c.ExecuteScalar());
                    }
                    using (var c = conn.CreateCommand())
                    {
                        c.Transaction = tx;
                        // Doble candado contra órdenes ya entregadas o canceladas aunque la pantalla esté desfasada.
                        c.CommandText = @"INSERT INTO envio_maquila_detalle
                            (envio_id, orden_id, orden_detalle_id, descripcion, cantidad, unidad, observacion, color, categoria)
                            SELECT @e, d.orden_id, d.id, d.descripcion, d.cantidad, d.unidad, d.observacion, d.color, cat.nombre
                            FROM orden_detalle d JOIN ordenes o ON o.id = d.orden_id
                            LEFT JOIN servicios s ON s.id = d.servicio_id
                            LEFT JOIN categorias cat ON cat.id = s.categoria_id
                            WHERE d.id IN (" + Lista(c, ids) + @")
                              AND o.entregada = 0 AND o.estatus NOT IN ('Cancelado','Entregado')";
                        c.Parameters.Add(P("@e", envioId));
                        // Any id that was filtered out or does not exist makes the count fall
                        // short, and the whole batch is rejected instead of sending only part of
                        // it.
                        if (c.ExecuteNonQuery() != ids.Count)
                            throw new InvalidOperationException("Alguna prenda ya no está disponible (su orden fue entregada o cancelada). Actualice la lista.");
                    }
                    tx.Commit();
                }
                catch (SQLiteException ex) when (ex.Message.Contains("UNIQUE constraint failed: envio_maquila_detalle.orden_detalle_id"))
                {
                    // A concurrent insert of the same order line trips the unique constraint on
                    // orden_detalle_id. It is turned into the same kind of user-facing message as
                    // the earlier check.
                    throw new InvalidOperationException("Una de las prendas acaba de salir en otra relación. Actualice la lista.");
                }
            }
            return ObtenerEnvio(envioId);
        }

        /// <summary>
        /// Lists shipment headers newest first (by id), with optional open-only and date-range
        /// filters, capped at limite rows.
        /// </summary>
        public List<EnvioMaquila> ListarEnvios(DateTime? desde, DateTime? hasta, bool soloAbiertos, int limite = 300)
        {
            var lista = new List<EnvioMaquila>();
            using var conn = Open();
            using var c = conn.CreateCommand();
            c.CommandText = SqlEnvios;
            if (soloAbiertos) c.CommandText += " AND e.estatus IN ('Enviado','Parcial')";
            if (desde.HasValue) { c.CommandText += " AND e.fecha_envio >= @d"; c.Parameters.Add(P("@d", ToDb(desde.Value.Date))); }
            // The end date is made inclusive by moving it to one second before the next midnight,
            // so a shipment sent late on the hasta day still matches.
            if (hasta.HasValue) { c.CommandText += " AND e.fecha_envio <= @h"; c.Parameters.Add(P("@h", ToDb(hasta.Value.Date.AddDays(1).AddSeconds(-1)))); }
            c.CommandText += " ORDER BY e.id DESC LIMIT @lim";
            c.Parameters.Add(P("@lim", limite));
            using var r = c.ExecuteReader();
            while (r.Read()) lista.Add(MapEnvio(r));
            return lista;
        }

        /// <summary>
        /// Returns null when the id does not exist. Its rows are loaded on the same connection
        /// after the header reader is disposed, including inactive rows of a cancelled shipment,
        /// ordered by order folio and then row id.
        /// </summary>
        public EnvioMaquila ObtenerEnvio(int id)
        {
            using var conn = Open();
            EnvioMaquila envio;
            using (var c = conn.CreateCommand())
            {
                c.CommandText = SqlEnvios + " AND e.id = @id LIMIT 1";
                c.Parameters.Add(P("@id", id));
                using var r = c.ExecuteReader();
                if (!r.Read()) return null;
                envio = MapEnvio(r);
            }
            using (var c = conn.CreateCommand())
            {
                c.CommandText = SqlDetalle + " WHERE d.envio_id = @id ORDER BY o.folio, d.id";
                c.Parameters.Add(P("@id", id));
                using var r = c.ExecuteReader();
                while (r.Read()) envio.Detalle.Add(MapDetalle(r));
            }
            return envio;
        }

        /// <summary>
        /// Rows still out for processing: active, not fully returned and in a shipment that is
        /// Enviado or Parcial. Partially returned rows are included, and an order id narrows the
        /// list to one order.
        /// </summary>
        public List<EnvioMaquilaDetalle> PrendasEnMaquila(int? ordenId)
        {
            var lista = new List<EnvioMaquilaDetalle>();
            using var conn = Open();
            using var c = conn.CreateCommand();
            c.CommandText = SqlDetalle + @" WHERE d.activo = 1 AND d.regresado = 0
                                                   AND e.estatus IN ('Enviado','Parcial')";
            if (ordenId.HasValue) { c.CommandText += " AND d.orden_id = @o"; c.Parameters.Add(P("@o", ordenId.Value)); }
            c.CommandText += " ORDER BY e.id, o.folio, d.id";
            using var r = c.ExecuteReader();
            while (r.Read()) lista.Add(MapDetalle(r));
            return lista;
        }

        /// <summary>
        /// Returns whole rows: each selected pending row gets its full remaining quantity. Ids that
        /// are not pending in this shipment are skipped instead of rejected, and a null or empty
        /// list returns every pending row.
        /// </summary>
        public int MarcarRegreso(int envioId, List<int> detalleIds, int? usuarioId, DateTime fecha)
            => RegistrarRegresos(envioId, detalleIds, null, usuarioId, fecha);

        public int RegistrarCantidades(int envioId, List<RegresoMaquilaCantidad> cantidades, int? usuarioId, DateTime fecha)
        {
            // Quantity returns need at least one entry, no null entry and no DetalleId repeated.
            // Two entries for the same row would both be checked against the same starting
            // returned amount.
            if (cantidades == null || cantidades.Count == 0 || cantidades.Any(x => x == null)
                || cantidades.Select(x => x.DetalleId).Distinct().Count() != cantidades.Count)
                throw new InvalidOperationException("Seleccione cantidades válidas, sin renglones repetidos.");
            return RegistrarRegresos(envioId, null, cantidades, usuarioId, fecha);
        }

        /// <summary>
        /// Shared return path. It loads the shipment's pending rows, checks each entry against
        /// them, then adds each quantity to the row and writes one maquila_regresos record per
        /// entry. Returns the number of entries applied, which is 0 when nothing matched; in that
        /// case the status is left untouched.
        /// </summary>
        private int RegistrarRegresos(int envioId, List<int> ids, List<RegresoMaquilaCantidad> cantidades,
                                      int? usuarioId, DateTime fecha)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            var pendientes = new List<EnvioMaquilaDetalle>();
            using (var c = conn.CreateCommand())
            {
                // Only active, not fully returned rows of an open (Enviado or Parcial) shipment
                // qualify. A cancelled or fully returned shipment therefore yields no pending
                // rows.
                c.Transaction = tx; c.CommandText = @"SELECT d.id,d.cantidad,d.cantidad_regresada,d.unidad
                        FROM envio_maquila_detalle d JOIN envios_maquila e ON e.id=d.envio_id
                        WHERE d.envio_id=@e AND d.activo=1 AND d.regresado=0 AND e.estatus IN ('Enviado','Parcial')";
                c.Parameters.Add(P("@e", envioId));
                using var r = c.ExecuteReader();
                while (r.Read()) pendientes.Add(new EnvioMaquilaDetalle {
                    Id=GetInt(r,"id"), Cantidad=GetDecimal(r,"cantidad"),
                    CantidadRegresada=GetDecimal(r,"cantidad_regresada"), Unidad=GetString(r,"unidad") });
            }
            // The whole-row path builds its own entries, setting RegresadaEsperada to the value
            // just read so that the stale-data check below passes for them.
            if (cantidades == null) cantidades = pendientes.Where(x => ids == null || ids.Count == 0 || ids.Contains(x.Id))
                .Select(x => new RegresoMaquilaCantidad { DetalleId = x.Id, Cantidad = x.CantidadPendiente, RegresadaEsperada = x.CantidadRegresada }).ToList();
            foreach (var entrada in cantidades)
            {
                // RegresadaEsperada is the returned amount the caller last saw. If another return
                // was saved since then, the values differ and the whole call is rejected.
                var d = pendientes.SingleOrDefault(x => x.Id == entrada.DetalleId);
                if (d == null || d.CantidadRegresada != entrada.RegresadaEsperada)
                    throw new InvalidOperationException("La relación cambió o el renglón no está pendiente. Actualice antes de registrar el regreso.");
                // Amounts must be positive, no larger than what is still pending and have at most
                // three decimals. Rows in "pieza" units also need whole numbers, so 2.5 is
                // rejected for pieces but accepted for other units.
                if (entrada.Cantidad <= 0 || entrada.Cantidad > d.CantidadPendiente
                    || decimal.Round(entrada.Cantidad,3) != entrada.Cantidad || (d.Unidad=="pieza" && decimal.Truncate(entrada.Cantidad) != entrada.Cantidad))
                    throw new InvalidOperationException("Cantidad inválida: use piezas enteras o hasta tres decimales, sin superar lo pendiente.");
                // A row of 10 with 4 already back and an entry of 6 gives total 10, which reaches
                // the row's quantity and marks it regresado = 1. An entry of 5 would leave it open
                // with 9.
                decimal total = decimal.Round(d.CantidadRegresada + entrada.Cantidad, 3);
                // Both statements run in one command, so the row's running total and its history
                // record share the same date and user.
                using var c = conn.CreateCommand(); c.Transaction=tx; c.CommandText=@"UPDATE envio_maquila_detalle SET cantidad_regresada=@total,
                            regresado=@completo, fecha_regreso=@f, usuario_regreso_id=@u WHERE id=@id;
                            INSERT INTO maquila_regresos(detalle_id,cantidad,fecha,usuario_id) VALUES(@id,@cantidad,@f,@u)";
                c.Parameters.Add(P("@total",total)); c.Parameters.Add(P("@completo",total>=d.Cantidad?1:0));
                c.Parameters.Add(P("@f",ToDb(fecha))); c.Parameters.Add(P("@u",(object)usuarioId??DBNull.Value));
                c.Parameters.Add(P("@id",d.Id)); c.Parameters.Add(P("@cantidad",entrada.Cantidad)); c.ExecuteNonQuery();
            }
            // The status is recomputed inside the same transaction, so the rows and the header are
            // committed together.
            if (cantidades.Count > 0) ActualizarEstatus(conn, tx, envioId, fecha);
            tx.Commit();
            return cantidades.Count;
        }

        /// <summary>
        /// One entry per return record of the shipment, in the order they were saved. A record
        /// whose user is null or has no match is labelled 'Sin usuario'.
        /// </summary>
        public List<MovimientoRegresoMaquila> HistorialRegresos(int envioId)
        {
            var lista = new List<MovimientoRegresoMaquila>();
            using var conn = Open(); using var c = conn.CreateCommand();
            c.CommandText = @"SELECT r.*,d.descripcion,d.unidad,COALESCE(u.nombre,'Sin usuario') AS usuario
                    FROM maquila_regresos r JOIN envio_maquila_detalle d ON d.id=r.detalle_id
                    LEFT JOIN usuarios u ON u.id=r.usuario_id WHERE d.envio_id=@e ORDER BY r.id";
            c.Parameters.Add(P("@e",envioId)); using var rd=c.ExecuteReader();
            while (rd.Read()) lista.Add(new MovimientoRegresoMaquila { DetalleId=GetInt(rd,"detalle_id"), Descripcion=GetString(rd,"descripcion"),
                Unidad=GetString(rd,"unidad"), Cantidad=GetDecimal(rd,"cantidad"), Fecha=GetDate(rd,"fecha"), Usuario=GetString(rd,"usuario") });
            return lista;
        }

        /// <summary>Recalcula Enviado/Parcial/Regresado de un envio a partir de sus renglones NO cancelados.</summary>
        private static void ActualizarEstatus(SQLiteConnection conn, SQLiteTransaction tx, int envioId, DateTime fecha)
        {
            // Counts active rows that are still open (activos) and active rows with any return,
            // full or partial (regresados). SUM over no rows yields NULL, which is read as 0.
            int activos, regresados;
            using (var c = conn.CreateCommand())
            {
                c.Transaction = tx;
                c.CommandText = @"SELECT SUM(CASE WHEN regresado = 0 THEN 1 ELSE 0 END),
                                           SUM(CASE WHEN regresado = 1 OR cantidad_regresada > 0 THEN 1 ELSE 0 END)
                                    FROM envio_maquila_detalle WHERE envio_id = @e AND activo = 1";
                c.Parameters.Add(P("@e", envioId));
                using var r = c.ExecuteReader(); r.Read();
                activos = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0));
                regresados = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1));
            }
            // No open rows with at least one return gives Regresado, any return gives Parcial, and
            // otherwise the status is Enviado. Three rows with one fully back, one partly back and
            // one untouched give activos 2 and regresados 2, so Parcial.
            var estatus = (activos == 0 && regresados > 0) ? EstatusEnvio.Regresado
                        : regresados > 0 ? EstatusEnvio.Parcial : EstatusEnvio.Enviado;
            using var u = conn.CreateCommand();
            u.Transaction = tx;
            // The return date is set only on Regresado and is cleared otherwise. A cancelled
            // shipment is never overwritten.
            u.CommandText = @"UPDATE envios_maquila SET estatus = @s,
                                        fecha_regreso = CASE WHEN @s = 'Regresado' THEN @f ELSE NULL END
                                    WHERE id = @e AND estatus <> 'Cancelado'";
            u.Parameters.Add(P("@s", estatus.ToString()));
            u.Parameters.Add(P("@f", ToDb(fecha)));
            u.Parameters.Add(P("@e", envioId));
            u.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns false, without committing, when any active row already has a return or when the
        /// shipment is missing or already cancelled.
        /// </summary>
        public bool CancelarEnvio(int envioId)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            using (var c = conn.CreateCommand())
            {
                c.Transaction = tx;
                c.CommandText = "SELECT COUNT(*) FROM envio_maquila_detalle WHERE envio_id = @e AND activo = 1 AND (regresado = 1 OR cantidad_regresada > 0)";
                c.Parameters.Add(P("@e", envioId));
                if (Convert.ToInt32(c.ExecuteScalar()) > 0) return false;
            }
            using (var c = conn.CreateCommand())
            {
                c.Transaction = tx;
                c.CommandText = "UPDATE envios_maquila SET estatus = 'Cancelado' WHERE id = @e AND estatus <> 'Cancelado'";
                c.Parameters.Add(P("@e", envioId));
                if (c.ExecuteNonQuery() == 0) return false;
            }
            using (var c = conn.CreateCommand())
            {
                c.Transaction = tx;
                // Deactivating every row frees their order lines, so PendientesPorEnviar's NOT
                // EXISTS check lists them again and they can go in a new shipment.
                c.CommandText = "UPDATE envio_maquila_detalle SET activo = 0 WHERE envio_id = @e";
                c.Parameters.Add(P("@e", envioId));
                c.ExecuteNonQuery();
            }
            tx.Commit();
            return true;
        }

        // -------------------------------------------------- Destinos
        public List<DestinoMaquila> ListarDestinos(bool soloActivos = true)
        {
            var lista = new List<DestinoMaquila>();
            using var conn = Open();
            using var c = conn.CreateCommand();
            c.CommandText = "SELECT * FROM destinos_maquila" + (soloActivos ? " WHERE activo = 1" : "") + " ORDER BY nombre";
            using var r = c.ExecuteReader();
            while (r.Read()) lista.Add(new DestinoMaquila {
                Id = GetInt(r, "id"), Nombre = GetString(r, "nombre"), Telefono = GetString(r, "telefono"),
                Direccion = GetString(r, "direccion"), Activo = GetBool(r, "activo") });
            return lista;
        }

        /// <summary>
        /// An Id above zero updates that destination and returns the same Id, and any other Id
        /// inserts a new one and returns the new rowid. Blank phone or address is stored as NULL.
        /// </summary>
        public int GuardarDestino(DestinoMaquila d)
        {
            if (d == null || string.IsNullOrWhiteSpace(d.Nombre)) throw new InvalidOperationException("Capture el nombre del destino.");
            using var conn = Open();
            using var c = conn.CreateCommand();
            if (d.Id > 0)
            {
                c.CommandText = "UPDATE destinos_maquila SET nombre=@n, telefono=@t, direccion=@d, activo=@a WHERE id=@id";
                c.Parameters.Add(P("@id", d.Id));
            }
            else c.CommandText = "INSERT INTO destinos_maquila (nombre, telefono, direccion, activo) VALUES (@n,@t,@d,@a); SELECT last_insert_rowid();";
            c.Parameters.Add(P("@n", d.Nombre.Trim()));
            c.Parameters.Add(P("@t", string.IsNullOrWhiteSpace(d.Telefono) ? null : d.Telefono.Trim()));
            c.Parameters.Add(P("@d", string.IsNullOrWhiteSpace(d.Direccion) ? null : d.Direccion.Trim()));
            c.Parameters.Add(P("@a", d.Activo ? 1 : 0));
            if (d.Id > 0) { c.ExecuteNonQuery(); return d.Id; }
            return Convert.ToInt32(c.ExecuteScalar());
        }

        // -------------------------------------------------- Mapeo
        private static string Lista(SQLiteCommand cmd, List<int> ids)
        {
            var names = new List<string>();
            for (int i = 0; i < ids.Count; i++)
            {
                var n = "@i" + i;
                if (!cmd.Parameters.Contains(n)) cmd.Parameters.Add(P(n, ids[i]));
                names.Add(n);
            }
            return string.Join(",", names);
        }

        /// <summary>
        /// Any status text that does not parse into the enum is read as Enviado.
        /// </summary>
        private static EstatusEnvio ParseEstatus(string s)
        { return Enum.TryParse(s, out EstatusEnvio r) ? r : EstatusEnvio.Enviado; }

        /// <summary>
        /// Needs the extra columns produced by SqlEnvios (destino, destino_tel, usuario and the
        /// four totals), so it only works on readers built from that query.
        /// </summary>
        private static EnvioMaquila MapEnvio(IDataRecord r) => new EnvioMaquila
        {
            Id = GetInt(r, "id"), Folio = GetString(r, "folio"), FechaEnvio = GetDate(r, "fecha_envio"),
            DestinoId = GetIntNull(r, "destino_id"), UsuarioId = GetIntNull(r, "usuario_id"),
            Observaciones = GetString(r, "observaciones"), Estatus = ParseEstatus(GetString(r, "estatus")),
            FechaRegreso = GetDateNull(r, "fecha_regreso"), Equipo = GetString(r, "equipo"),
            DestinoNombre = GetString(r, "destino"), DestinoTelefono = GetString(r, "destino_tel"),
            UsuarioNombre = GetString(r, "usuario"),
            Renglones = GetInt(r, "renglones"), RenglonesRegresados = GetInt(r, "renglones_reg"),
            Piezas = GetDecimal(r, "piezas"), PiezasRegresadas = GetDecimal(r, "piezas_reg")
        };

        /// <summary>
        /// A fully returned row reports its whole quantity as returned, whatever cantidad_regresada
        /// holds. This matches how piezas_reg is summed in SqlEnvios.
        /// </summary>
        private static EnvioMaquilaDetalle MapDetalle(IDataRecord r) => new EnvioMaquilaDetalle
        {
            Id = GetInt(r, "id"), EnvioId = GetInt(r, "envio_id"),
            OrdenId = GetInt(r, "orden_id"), OrdenDetalleId = GetInt(r, "orden_detalle_id"),
            Descripcion = GetString(r, "descripcion"), Cantidad = GetDecimal(r, "cantidad"),
            CantidadRegresada = GetBool(r, "regresado") ? GetDecimal(r, "cantidad") : GetDecimal(r, "cantidad_regresada"), Unidad = GetString(r, "unidad"),
            Observacion = GetString(r, "observacion"), Color = GetString(r, "color"),
            Categoria = GetString(r, "tipo"),
            Regresado = GetBool(r, "regresado"), FechaRegreso = GetDateNull(r, "fecha_regreso"),
            UsuarioRegresoId = GetIntNull(r, "usuario_regreso_id"),
            EnvioFolio = GetString(r, "envio_folio"), OrdenFolio = GetString(r, "orden_folio"),
            ClienteNombre = GetString(r, "cliente"), FechaPrometida = GetDateNull(r, "prometida"),
            DestinoNombre = GetString(r, "destino"), FechaEnvio = GetDate(r, "fecha_envio")
        };

        /// <summary>
        /// Prendas de órdenes abiertas pendientes de ir a maquila: solo se listan las de categorías marcadas
        /// como MAQUILA (configurable en Categorías). <paramref name="todasLasCategorias"/> = true lista TODO, sin filtro,
        /// para atender una excepción de cliente sin cambiar la configuración global.
        /// Una orden entregada o cancelada no tiene nada pendiente.
        /// </summary>
        public List<PrendaPorEnviar> PendientesPorEnviar(string texto, bool todasLasCategorias)
        {
            var lista = new List<PrendaPorEnviar>();
            using var conn = Open();
            using var c = conn.CreateCommand();
            c.CommandText = @"
                    SELECT d.id AS detalle_id, d.orden_id, o.folio, c.nombre AS cliente, c.telefono AS cli_tel,
                           d.descripcion, d.cantidad, d.unidad, d.observacion, d.color,
                           COALESCE(cat.nombre, 'Sin categoría') AS categoria, COALESCE(cat.maquila, 0) AS cat_maquila,
                           o.fecha_recepcion, o.fecha_estimada_entrega, o.observaciones AS obs_orden
                    FROM orden_detalle d
                    JOIN ordenes    o   ON o.id  = d.orden_id
                    JOIN clientes   c   ON c.id  = o.cliente_id
                    LEFT JOIN servicios  s   ON s.id  = d.servicio_id
                    LEFT JOIN categorias cat ON cat.id = s.categoria_id
                    WHERE o.entregada = 0 AND o.estatus NOT IN ('Cancelado','Entregado')
                      AND NOT EXISTS (SELECT 1 FROM envio_maquila_detalle ed
                                      WHERE ed.orden_detalle_id = d.id AND ed.activo = 1)";
            // Because the category is LEFT JOINed, lines with no service or category have a NULL
            // flag and are dropped by this filter. They only appear, as 'Sin categoría', when all
            // categories are requested.
            if (!todasLasCategorias) c.CommandText += " AND cat.maquila = 1";
            if (!string.IsNullOrWhiteSpace(texto))
            {
                c.CommandText += " AND (o.folio LIKE @q OR c.nombre LIKE @q OR d.descripcion LIKE @q)";
                c.Parameters.Add(P("@q", "%" + texto.Trim() + "%"));
            }
            c.CommandText += " ORDER BY o.fecha_estimada_entrega, o.folio, d.id";
            using var r = c.ExecuteReader();
            while (r.Read())
                lista.Add(new PrendaPorEnviar
                {
                    OrdenDetalleId = GetInt(r, "detalle_id"), OrdenId = GetInt(r, "orden_id"),
                    OrdenFolio = GetString(r, "folio"), ClienteNombre = GetString(r, "cliente"),
                    ClienteTelefono = GetString(r, "cli_tel"), Descripcion = GetString(r, "descripcion"),
                    Cantidad = GetDecimal(r, "cantidad"), Unidad = GetString(r, "unidad"),
                    Observacion = GetString(r, "observacion"), Color = GetString(r, "color"),
                    Categoria = GetString(r, "categoria"), CategoriaMaquila = GetBool(r, "cat_maquila"),
                    FechaRecepcion = GetDate(r, "fecha_recepcion"), FechaPrometida = GetDateNull(r, "fecha_estimada_entrega"),
                    ObservacionesOrden = GetString(r, "obs_orden")
                });
            return lista;
        }
    }
}
