/*
 * Stores and reads orders in the SQLite tables ordenes, orden_detalle and historial_estatus_orden,
 * joining clientes and usuarios for display names. Every public method opens its own connection
 * through Open and disposes it before returning. Writes that touch several rows or tables share
 * one transaction that is committed only as the last step, so an exception thrown earlier leaves
 * nothing of that call written. Status and payment method are saved as enum names and parsed back
 * by ParseEstatus and ParseMetodo. Most status changes also add a historial_estatus_orden row, and
 * the money methods read, compute and write saldo, anticipo and total inside a single transaction.
 */
using System;
using System.Collections.Generic;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using System.Data.SQLite;

namespace LavanderiaPOS.Data.Repositories
{
    /// <summary>
    /// Implements IOrdenRepository. It keeps no state besides what the base constructor receives,
    /// so each call is independent of the others.
    /// </summary>
    public class OrdenRepository : BaseRepository, IOrdenRepository
    {
        /// <summary>
        /// Hands the connection factory to the base class, which is where Open and the column
        /// readers used throughout come from.
        /// </summary>
        public OrdenRepository(SqliteConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Turns stored status text back into the enum. Text that does not parse, including null or
        /// "", becomes EstatusOrden.Recibido instead of throwing. The generic TryParse is
        /// case-sensitive and also accepts numeric strings. Historial uses this too, which is why
        /// it is public.
        /// </summary>
        public static EstatusOrden ParseEstatus(string s)
        {
            EstatusOrden e;
            return Enum.TryParse<EstatusOrden>(s, out e) ? e : EstatusOrden.Recibido;
        }

        /// <summary>
        /// Null or empty text means no payment method. Text that does not parse also yields null
        /// rather than a default enum value, so an order with an unknown method reads back as
        /// having none.
        /// </summary>
        private static MetodoPago? ParseMetodo(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            MetodoPago m;
            return Enum.TryParse<MetodoPago>(s, out m) ? m : (MetodoPago?)null;
        }

        /// <summary>
        /// Builds an Orden from a row of ordenes, read by column name. It works both for SELECT *
        /// and for o.* joined with clientes. It does not fill ClienteNombre, ClienteTelefono or
        /// Detalle; callers add these afterwards.
        /// </summary>
        private static Orden Map(System.Data.IDataRecord r)
        {
            return new Orden
            {
                Id = GetInt(r, "id"),
                Folio = GetString(r, "folio"),
                ClienteId = GetInt(r, "cliente_id"),
                UsuarioRegistroId = GetInt(r, "usuario_registro_id"),
                AperturaCajaId = GetIntNull(r, "apertura_caja_id"),
                FechaRecepcion = GetDate(r, "fecha_recepcion"),
                FechaEstimadaEntrega = GetDateNull(r, "fecha_estimada_entrega"),
                Estatus = ParseEstatus(GetString(r, "estatus")),
                Subtotal = GetDecimal(r, "subtotal"),
                Descuento = GetDecimal(r, "descuento"),
                ComisionEstancia = GetDecimal(r, "comision_estancia"),
                Total = GetDecimal(r, "total"),
                Anticipo = GetDecimal(r, "anticipo"),
                Saldo = GetDecimal(r, "saldo"),
                MetodoPago = ParseMetodo(GetString(r, "metodo_pago")),
                Observaciones = GetString(r, "observaciones"),
                RequiereDomicilio = GetBool(r, "requiere_domicilio"),
                Entregada = GetBool(r, "entregada"),
                FechaRealEntrega = GetDateNull(r, "fecha_real_entrega"),
                UsuarioEntregaId = GetIntNull(r, "usuario_entrega_id"),
            };
        }

        /// <summary>Siguiente folio secuencial con ceros a la izquierda.</summary>
        public string SiguienteFolio()
        {
            // Returns the highest id plus one, padded to six digits. An empty table gives COALESCE
            // 0 + 1, so "000001". If the highest id is 41 it returns "000042". D6 only pads, so
            // 1234567 stays "1234567". Crear does not call this method; it builds the folio from
            // the id the insert actually received.
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COALESCE(MAX(id),0)+1 FROM ordenes";
                long next = Convert.ToInt64(cmd.ExecuteScalar());
                return next.ToString("D6");
            }
        }

        /// <summary>
        /// Inserta la orden con su detalle usando el folio provisional y, una vez conocido
        /// el ID autoincrementado, asigna el folio definitivo de la misma transacción.
        /// </summary>
        public int Crear(Orden orden)
        {
            // Writes the order in four steps on one transaction: the header with a temporary
            // folio, the final folio, the detail lines, and the first history entry. It returns
            // the new id. orden.Folio is overwritten on the caller's object, but orden.Id is not
            // set, so the id is only available through the return value.
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                // Filled by the first command and used as the foreign key for every later insert
                // in this transaction.
                int id;
                // Se siembra un folio provisional único para garantizar la inserción;
                // el UPDATE final asigna el folio definitivo.
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Two statements run in one command. The INSERT returns no rows, so
                    // ExecuteScalar gets the first column of SELECT last_insert_rowid(), which is
                    // the id of this insert. entregada is always written as 0 for a new order.
                    cmd.CommandText = @"INSERT INTO ordenes
                        (folio, cliente_id, usuario_registro_id, apertura_caja_id, fecha_recepcion,
                         fecha_estimada_entrega, estatus, subtotal, descuento, comision_estancia, total,
                         anticipo, saldo, metodo_pago, observaciones, requiere_domicilio, entregada)
                        VALUES (@folio,@cli,@ureg,@caja,@frec,@fent,@est,@sub,@desc,@com,@total,
                                @ant,@saldo,@metodo,@obs,@dom,0);
                        SELECT last_insert_rowid();";
                    // A GUID in "N" format is 32 hex digits with the "TMP-" prefix. This gives the
                    // row a folio value that cannot match a real six-digit folio until the UPDATE
                    // below replaces it.
                    string provisional = "TMP-" + Guid.NewGuid().ToString("N"); // único siempre
                    cmd.Parameters.Add(P("@folio", provisional));
                    cmd.Parameters.Add(P("@cli", orden.ClienteId));
                    cmd.Parameters.Add(P("@ureg", orden.UsuarioRegistroId));
                    // The cast to object makes a null int? box to null, so ?? can substitute
                    // DBNull.Value for the column.
                    cmd.Parameters.Add(P("@caja", (object)orden.AperturaCajaId ?? System.DBNull.Value));
                    // An unset FechaRecepcion (DateTime.MinValue) is replaced by the current local
                    // time, so orders are never stored with year-one dates.
                    cmd.Parameters.Add(P("@frec", ToDb(orden.FechaRecepcion == default(DateTime) ? DateTime.Now : orden.FechaRecepcion)));
                    cmd.Parameters.Add(P("@fent", DateOrNull(orden.FechaEstimadaEntrega)));
                    // The enum name is stored as text, which is the format ParseEstatus reads back
                    // and the format the literal 'Cancelado' and 'Entregado' comparisons elsewhere
                    // rely on.
                    cmd.Parameters.Add(P("@est", orden.Estatus.ToString()));
                    cmd.Parameters.Add(P("@sub", orden.Subtotal));
                    cmd.Parameters.Add(P("@desc", orden.Descuento));
                    cmd.Parameters.Add(P("@com", orden.ComisionEstancia));
                    cmd.Parameters.Add(P("@total", orden.Total));
                    cmd.Parameters.Add(P("@ant", orden.Anticipo));
                    cmd.Parameters.Add(P("@saldo", orden.Saldo));
                    // No payment method is written as null, which ParseMetodo maps back to null.
                    cmd.Parameters.Add(P("@metodo", orden.MetodoPago.HasValue ? orden.MetodoPago.Value.ToString() : null));
                    cmd.Parameters.Add(P("@obs", orden.Observaciones));
                    cmd.Parameters.Add(P("@dom", orden.RequiereDomicilio ? 1 : 0));
                    // last_insert_rowid() comes back as a 64-bit integer. Convert.ToInt32 narrows
                    // it and throws if it exceeds int range.
                    id = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // Folio definitivo y único basado en el ID asignado.
                orden.Folio = id.ToString("D6");
                // The final folio is the zero-padded id, e.g. id 42 gives "000042". It runs inside
                // the same transaction, so no committed row ever keeps its TMP- folio.
                using (var upd = conn.CreateCommand())
                {
                    upd.Transaction = tx;
                    upd.CommandText = "UPDATE ordenes SET folio=@folio WHERE id=@id";
                    upd.Parameters.Add(P("@folio", orden.Folio));
                    upd.Parameters.Add(P("@id", id));
                    upd.ExecuteNonQuery();
                }

                // One INSERT per detail line, each with its own command. An empty Detalle writes
                // no lines but still commits the order.
                foreach (var d in orden.Detalle)
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"INSERT INTO orden_detalle
                            (orden_id, servicio_id, descripcion, cantidad, unidad, precio_unitario, importe, observacion, color)
                            VALUES (@oid,@sid,@desc,@cant,@uni,@pu,@imp,@obs,@color)";
                        cmd.Parameters.Add(P("@oid", id));
                        // ServicioId is nullable, so a line without a catalog service is stored
                        // with a NULL servicio_id.
                        cmd.Parameters.Add(P("@sid", (object)d.ServicioId ?? System.DBNull.Value));
                        cmd.Parameters.Add(P("@desc", d.Descripcion));
                        cmd.Parameters.Add(P("@cant", d.Cantidad));
                        cmd.Parameters.Add(P("@uni", d.Unidad));
                        cmd.Parameters.Add(P("@pu", d.PrecioUnitario));
                        cmd.Parameters.Add(P("@imp", d.Importe));
                        cmd.Parameters.Add(P("@obs", d.Observacion));
                        // A blank or whitespace-only color is stored as NULL, and any other value
                        // is trimmed, so "  azul " is saved as "azul".
                        cmd.Parameters.Add(P("@color", string.IsNullOrWhiteSpace(d.Color) ? null : d.Color.Trim()));
                        cmd.ExecuteNonQuery();
                    }
                }

                // Historial inicial de estatus.
                using (var cmd = conn.CreateCommand())
                {
                    // The first history entry has NULL estatus_anterior. Historial turns this into
                    // a null EstatusAnterior, which marks the entry where the order was created.
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO historial_estatus_orden
                        (orden_id, estatus_anterior, estatus_nuevo, usuario_id, fecha)
                        VALUES (@oid, NULL, @est, @uid, @fecha)";
                    cmd.Parameters.Add(P("@oid", id));
                    cmd.Parameters.Add(P("@est", orden.Estatus.ToString()));
                    cmd.Parameters.Add(P("@uid", orden.UsuarioRegistroId));
                    // The history timestamp is the moment of saving, not FechaRecepcion, so it can
                    // differ from the order's reception date when that date was supplied.
                    cmd.Parameters.Add(P("@fecha", ToDb(DateTime.Now)));
                    cmd.ExecuteNonQuery();
                }

                // Commit happens only after the header, folio, lines and history are all written.
                // Any exception before this point disposes the transaction uncommitted, so nothing
                // is kept.
                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// Completes an already mapped order on the caller's open connection. It sets the client
        /// name and phone and appends the detail lines. A null order passes straight through, which
        /// lets the lookups return null for unknown ids or folios. If the client row is missing,
        /// the name and phone are left unset rather than causing an error.
        /// </summary>
        private Orden CargarConDetalle(SQLiteConnection conn, Orden orden)
        {
            if (orden == null) return null;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT c.nombre AS cli_nombre, c.telefono AS cli_tel
                                    FROM clientes c WHERE c.id=@id";
                cmd.Parameters.Add(P("@id", orden.ClienteId));
                using (var r = cmd.ExecuteReader())
                    if (r.Read()) { orden.ClienteNombre = GetString(r, "cli_nombre"); orden.ClienteTelefono = GetString(r, "cli_tel"); }
            }
            using (var cmd = conn.CreateCommand())
            {
                // ORDER BY id returns the lines in the order Crear inserted them. They are added
                // to the Detalle collection the Orden already holds, because Map does not set it.
                cmd.CommandText = "SELECT * FROM orden_detalle WHERE orden_id=@id ORDER BY id";
                cmd.Parameters.Add(P("@id", orden.Id));
                using (var r = cmd.ExecuteReader())
                while (r.Read())
                    orden.Detalle.Add(new OrdenDetalle
                    {
                        Id = GetInt(r, "id"),
                        OrdenId = GetInt(r, "orden_id"),
                        ServicioId = GetIntNull(r, "servicio_id"),
                        Descripcion = GetString(r, "descripcion"),
                        Cantidad = GetDecimal(r, "cantidad"),
                        Unidad = GetString(r, "unidad"),
                        PrecioUnitario = GetDecimal(r, "precio_unitario"),
                        Importe = GetDecimal(r, "importe"),
                        Observacion = GetString(r, "observacion"),
                        Color = GetString(r, "color"),
                    });
            }
            return orden;
        }

        /// <summary>
        /// Returns the order with its client data and lines, or null when no row has this id.
        /// </summary>
        public Orden ObtenerPorId(int id)
        {
            using (var conn = Open())
            {
                Orden o;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM ordenes WHERE id=@id LIMIT 1";
                    cmd.Parameters.Add(P("@id", id));
                    // The reader is disposed before CargarConDetalle runs its own commands on the
                    // same connection.
                    using (var r = cmd.ExecuteReader())
                        o = r.Read() ? Map(r) : null;
                }
                return CargarConDetalle(conn, o);
            }
        }

        /// <summary>
        /// Matching is exact text equality on folio, so the zero padding must be included: "42"
        /// finds nothing, while "000042" does.
        /// </summary>
        public Orden ObtenerPorFolio(string folio)
        {
            using (var conn = Open())
            {
                Orden o;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM ordenes WHERE folio=@f LIMIT 1";
                    cmd.Parameters.Add(P("@f", folio));
                    using (var r = cmd.ExecuteReader())
                        o = r.Read() ? Map(r) : null;
                }
                return CargarConDetalle(conn, o);
            }
        }

        /// <summary>
        /// Public entry point for filtered lists. It passes clienteId as null, so every client is
        /// included. Null arguments mean "no filter" for that criterion, and the default limit is
        /// 200 rows.
        /// </summary>
        public List<Orden> Listar(EstatusOrden? estatus, bool? entregada, DateTime? desde, DateTime? hasta, string texto, int limite = 200)
            => Listar(estatus, entregada, desde, hasta, texto, limite, null);

        /// <summary>
        /// Builds the query by appending one " AND ..." clause per supplied filter to WHERE 1=1, so
        /// the filters can be combined in any mix. All values travel as parameters, and only fixed
        /// SQL fragments are concatenated. The inner JOIN leaves out orders whose client row does
        /// not exist.
        /// </summary>
        private List<Orden> Listar(EstatusOrden? estatus, bool? entregada, DateTime? desde, DateTime? hasta, string texto, int limite, int? clienteId)
        {
            var lista = new List<Orden>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT o.*, c.nombre AS cli_nombre, c.telefono AS cli_tel
                                    FROM ordenes o JOIN clientes c ON c.id=o.cliente_id WHERE 1=1";
                if (clienteId.HasValue) { cmd.CommandText += " AND o.cliente_id=@cli"; cmd.Parameters.Add(P("@cli", clienteId.Value)); }
                if (estatus.HasValue) { cmd.CommandText += " AND o.estatus=@est"; cmd.Parameters.Add(P("@est", estatus.Value.ToString())); }
                if (entregada.HasValue) { cmd.CommandText += " AND o.entregada=@ent"; cmd.Parameters.Add(P("@ent", entregada.Value ? 1 : 0)); }
                // desde is truncated to midnight, so every order from that whole day onward is
                // included.
                if (desde.HasValue) { cmd.CommandText += " AND o.fecha_recepcion>=@d"; cmd.Parameters.Add(P("@d", ToDb(desde.Value.Date))); }
                // hasta becomes 23:59:59 of its own day, so a hasta at 15:30 still includes orders
                // received later that evening.
                if (hasta.HasValue) { cmd.CommandText += " AND o.fecha_recepcion<=@h"; cmd.Parameters.Add(P("@h", ToDb(hasta.Value.Date.AddDays(1).AddSeconds(-1)))); }
                // Whitespace-only text is ignored. Otherwise the trimmed text is wrapped in % and
                // matched anywhere in folio, client name or phone. SQLite LIKE ignores case for
                // ASCII letters, and any % or _ typed by the user acts as a wildcard.
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    cmd.CommandText += " AND (o.folio LIKE @q OR c.nombre LIKE @q OR c.telefono LIKE @q)";
                    cmd.Parameters.Add(P("@q", "%" + texto.Trim() + "%"));
                }
                // Newest orders come first, and the limit applies after filtering.
                cmd.CommandText += " ORDER BY o.fecha_recepcion DESC LIMIT @lim";
                cmd.Parameters.Add(P("@lim", limite));
                using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    var o = Map(r);
                    // cli_nombre and cli_tel come from the join, so no extra query per order is
                    // needed, unlike CargarConDetalle. Detail lines are not loaded for list
                    // results.
                    o.ClienteNombre = GetString(r, "cli_nombre");
                    o.ClienteTelefono = GetString(r, "cli_tel");
                    lista.Add(o);
                }
            }
            return lista;
        }

        /// <summary>
        /// Selects orders not yet delivered whose status text is not 'Cancelado'. Saldo is not part
        /// of the filter. Results are ordered by estimated delivery date ascending, and SQLite puts
        /// NULL dates first in ascending order. The default limit is 500.
        /// </summary>
        public List<Orden> PendientesEntregaOCobro(int limite = 500)
        {
            var lista = new List<Orden>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT o.*, c.nombre AS cli_nombre, c.telefono AS cli_tel
                                    FROM ordenes o JOIN clientes c ON c.id=o.cliente_id
                                    WHERE o.entregada=0 AND o.estatus<>'Cancelado'
                                    ORDER BY o.fecha_estimada_entrega ASC LIMIT @lim";
                cmd.Parameters.Add(P("@lim", limite));
                using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    var o = Map(r);
                    o.ClienteNombre = GetString(r, "cli_nombre");
                    o.ClienteTelefono = GetString(r, "cli_tel");
                    lista.Add(o);
                }
            }
            return lista;
        }

        /// <summary>
        /// Returns one client's orders, newest first, with no other filter and a default limit of
        /// 100.
        /// </summary>
        public List<Orden> PorCliente(int clienteId, int limite = 100)
        {
            // This reuses Listar filtered by this client, so the limit counts only its orders.
            return Listar(null, null, null, null, null, limite, clienteId);
        }

        /// <summary>
        /// Sets the status unconditionally and logs the change, both in one transaction. anterior
        /// is stored in the history exactly as passed in and is not compared with the current
        /// status in the row.
        /// </summary>
        public void CambiarEstatus(int ordenId, EstatusOrden anterior, EstatusOrden nuevo, int usuarioId)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE ordenes SET estatus=@est WHERE id=@id";
                    cmd.Parameters.Add(P("@est", nuevo.ToString()));
                    cmd.Parameters.Add(P("@id", ordenId));
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO historial_estatus_orden
                        (orden_id, estatus_anterior, estatus_nuevo, usuario_id, fecha)
                        VALUES (@oid,@ant,@nuevo,@uid,@fecha)";
                    cmd.Parameters.Add(P("@oid", ordenId));
                    cmd.Parameters.Add(P("@ant", anterior.ToString()));
                    cmd.Parameters.Add(P("@nuevo", nuevo.ToString()));
                    cmd.Parameters.Add(P("@uid", usuarioId));
                    cmd.Parameters.Add(P("@fecha", ToDb(DateTime.Now)));
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Compare-and-set version of CambiarEstatus. The UPDATE matches only while the row still
        /// has status anterior, so if two callers both expect the same anterior, only the first to
        /// commit changes it and the other gets false. It also returns false when the id does not
        /// exist.
        /// </summary>
        public bool CambiarEstatusCondicional(int ordenId, EstatusOrden anterior, EstatusOrden nuevo, int usuarioId)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                int afectadas;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE ordenes SET estatus=@est WHERE id=@id AND estatus=@ant";
                    cmd.Parameters.Add(P("@est", nuevo.ToString()));
                    cmd.Parameters.Add(P("@id", ordenId));
                    cmd.Parameters.Add(P("@ant", anterior.ToString()));
                    afectadas = cmd.ExecuteNonQuery();
                }
                // Rolling back with zero rows affected means no history entry is written for a
                // change that did not happen.
                if (afectadas == 0) { tx.Rollback(); return false; }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO historial_estatus_orden
                        (orden_id, estatus_anterior, estatus_nuevo, usuario_id, fecha)
                        VALUES (@oid,@ant,@nuevo,@uid,@fecha)";
                    cmd.Parameters.Add(P("@oid", ordenId));
                    cmd.Parameters.Add(P("@ant", anterior.ToString()));
                    cmd.Parameters.Add(P("@nuevo", nuevo.ToString()));
                    cmd.Parameters.Add(P("@uid", usuarioId));
                    cmd.Parameters.Add(P("@fecha", ToDb(DateTime.Now)));
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
                return true;
            }
        }

        /// <summary>
        /// Records a payment of monto against the order's balance. A negative amount is treated as
        /// 0. The applied part is the smaller of monto and the current saldo; it is subtracted from
        /// saldo and added to anticipo. Example: saldo 150, monto 200 gives aplicado 150, saldo 0
        /// and anticipo up by 150; monto 50 gives aplicado 50 and saldo 100. It does not check
        /// entregada or estatus.
        /// </summary>
        public AbonoResultado AplicarAbonoAtomico(int ordenId, decimal monto)
        {
            if (monto < 0) monto = 0;
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                decimal saldoActual;
                decimal anticipoActual;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT saldo, anticipo FROM ordenes WHERE id=@id";
                    cmd.Parameters.Add(P("@id", ordenId));
                    using (var r = cmd.ExecuteReader())
                    {
                        // Throwing here, inside the using blocks, disposes the transaction
                        // uncommitted, so nothing is changed for a missing order.
                        if (!r.Read()) throw new InvalidOperationException("La orden no existe.");
                        saldoActual = GetDecimal(r, "saldo");
                        anticipoActual = GetDecimal(r, "anticipo");
                    }
                }

                // The cap keeps the returned Aplicado equal to what was actually credited. Any
                // excess over the balance is not stored anywhere by this method.
                decimal aplicado = monto > saldoActual ? saldoActual : monto;
                decimal nuevoSaldo = saldoActual - aplicado;
                if (nuevoSaldo < 0) nuevoSaldo = 0;

                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE ordenes SET saldo=@saldo, anticipo=@ant WHERE id=@id";
                    cmd.Parameters.Add(P("@saldo", nuevoSaldo));
                    cmd.Parameters.Add(P("@ant", anticipoActual + aplicado));
                    cmd.Parameters.Add(P("@id", ordenId));
                    cmd.ExecuteNonQuery();
                }

                tx.Commit();
                return new AbonoResultado { Aplicado = aplicado, NuevoSaldo = nuevoSaldo };
            }
        }

        /// <summary>
        /// Reads only the seven money and delivery columns LeerMontos needs, and throws when the id
        /// does not exist.
        /// </summary>
        public MontosOrden ObtenerMontos(int ordenId)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT subtotal, descuento, comision_estancia, total,
                                           anticipo, saldo, entregada FROM ordenes WHERE id=@id";
                cmd.Parameters.Add(P("@id", ordenId));
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) throw new InvalidOperationException("La orden no existe.");
                    return LeerMontos(r);
                }
            }
        }

        /// <summary>
        /// Maps the column set selected by ObtenerMontos and AplicarComisionAtomica; both queries
        /// must keep these column names.
        /// </summary>
        private static MontosOrden LeerMontos(System.Data.IDataRecord r)
        {
            return new MontosOrden
            {
                Subtotal = GetDecimal(r, "subtotal"),
                Descuento = GetDecimal(r, "descuento"),
                ComisionEstancia = GetDecimal(r, "comision_estancia"),
                Total = GetDecimal(r, "total"),
                Anticipo = GetDecimal(r, "anticipo"),
                Saldo = GetDecimal(r, "saldo"),
                Entregada = GetBool(r, "entregada"),
            };
        }

        /// <summary>
        /// Forgives up to monto of the balance. It uses the same cap as AplicarAbonoAtomico but
        /// lowers only saldo; anticipo is not credited. Example: saldo 80, monto 100 gives aplicado
        /// 80 and saldo 0, with anticipo unchanged.
        /// </summary>
        public AbonoResultado AplicarCortesiaAtomica(int ordenId, decimal monto)
        {
            if (monto < 0) monto = 0;
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                decimal saldoActual;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT saldo FROM ordenes WHERE id=@id";
                    cmd.Parameters.Add(P("@id", ordenId));
                    // ExecuteScalar returns null when no row matches and DBNull when saldo is
                    // NULL; both cases raise the same "does not exist" error.
                    object v = cmd.ExecuteScalar();
                    if (v == null || v == DBNull.Value)
                        throw new InvalidOperationException("La orden no existe.");
                    saldoActual = Convert.ToDecimal(v);
                }

                decimal aplicado = monto > saldoActual ? saldoActual : monto;
                decimal nuevoSaldo = saldoActual - aplicado;
                if (nuevoSaldo < 0) nuevoSaldo = 0;

                // La cortesía NUNCA toca total/subtotal — solo el saldo.
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE ordenes SET saldo=@saldo WHERE id=@id";
                    cmd.Parameters.Add(P("@saldo", nuevoSaldo));
                    cmd.Parameters.Add(P("@id", ordenId));
                    cmd.ExecuteNonQuery();
                }

                tx.Commit();
                return new AbonoResultado { Aplicado = aplicado, NuevoSaldo = nuevoSaldo };
            }
        }

        /// <summary>
        /// Sets the commission and recomputes total as max(0, subtotal − descuento + comisión) and
        /// saldo as max(0, total − anticipo). Example: subtotal 300, descuento 50, comisión 20 and
        /// anticipo 100 give total 270 and saldo 170. Saldo is rebuilt from total and anticipo
        /// alone, so a reduction made earlier by AplicarCortesiaAtomica, which changes only saldo,
        /// is not part of the new value.
        /// </summary>
        public MontosOrden AplicarComisionAtomica(int ordenId, decimal comision)
        {
            if (comision < 0) comision = 0;
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"UPDATE ordenes
                        SET comision_estancia = @com,
                            total = MAX(0, subtotal - descuento + @com),
                            saldo = MAX(0, MAX(0, subtotal - descuento + @com) - anticipo)
                        WHERE id = @id AND entregada = 0";
                    cmd.Parameters.Add(P("@com", comision));
                    cmd.Parameters.Add(P("@id", ordenId));
                    // Orders already delivered match no row and stay unchanged, yet their current
                    // amounts are still returned by the read below.
                    cmd.ExecuteNonQuery();
                }

                MontosOrden m;
                using (var cmd = conn.CreateCommand())
                {
                    // The read happens inside the same transaction, so the returned amounts
                    // include the UPDATE above.
                    cmd.Transaction = tx;
                    cmd.CommandText = @"SELECT subtotal, descuento, comision_estancia, total,
                                               anticipo, saldo, entregada FROM ordenes WHERE id=@id";
                    cmd.Parameters.Add(P("@id", ordenId));
                    using (var r = cmd.ExecuteReader())
                    {
                        if (!r.Read()) throw new InvalidOperationException("La orden no existe.");
                        m = LeerMontos(r);
                    }
                }
                tx.Commit();
                return m;
            }
        }

        /// <summary>
        /// Sets saldo to 0 with a single statement and no transaction. Anticipo, total and delivery
        /// state are left as they are, and an unknown id silently changes nothing.
        /// </summary>
        public void LiquidarSaldo(int ordenId)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE ordenes SET saldo=0 WHERE id=@id";
                cmd.Parameters.Add(P("@id", ordenId));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Marks an order as delivered at most once. It reads the current status for the history
        /// entry, then sets entregada, estatus 'Entregado', the delivery date and the delivering
        /// user, but only while entregada is still 0. It returns false, with nothing written, if
        /// the order was already delivered or does not exist. The same fecha is used for
        /// fecha_real_entrega and for the history row.
        /// </summary>
        public bool MarcarEntregadaCondicional(int ordenId, int usuarioId, DateTime fecha)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                object anterior;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT estatus FROM ordenes WHERE id=@id";
                    cmd.Parameters.Add(P("@id", ordenId));
                    // This is null when no row exists, but in that case the guarded UPDATE affects
                    // nothing and the method returns before this value is used.
                    anterior = cmd.ExecuteScalar();
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // 'Entregado' is written as a literal, so it must match an EstatusOrden name
                    // for ParseEstatus to read it back rather than falling back to Recibido.
                    cmd.CommandText = @"UPDATE ordenes SET entregada=1, estatus='Entregado',
                        fecha_real_entrega=@fecha, usuario_entrega_id=@uid
                        WHERE id=@id AND entregada=0";
                    cmd.Parameters.Add(P("@fecha", ToDb(fecha)));
                    cmd.Parameters.Add(P("@uid", usuarioId));
                    cmd.Parameters.Add(P("@id", ordenId));
                    if (cmd.ExecuteNonQuery() == 0) { tx.Rollback(); return false; }
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO historial_estatus_orden
                        (orden_id, estatus_anterior, estatus_nuevo, usuario_id, fecha)
                        VALUES (@oid, @ant, 'Entregado', @uid, @fecha)";
                    cmd.Parameters.Add(P("@oid", ordenId));
                    // The raw value read above is stored as the previous status, in whatever text
                    // form it had in the row.
                    cmd.Parameters.Add(P("@ant", anterior));
                    cmd.Parameters.Add(P("@uid", usuarioId));
                    cmd.Parameters.Add(P("@fecha", ToDb(fecha)));
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
                return true;
            }
        }

        /// <summary>
        /// Returns an order's status history ordered by fecha. The inner JOIN with usuarios drops
        /// entries whose user no longer exists. Empty or NULL estatus_anterior, like the first
        /// entry written by Crear, becomes a null EstatusAnterior, and text that does not parse
        /// becomes Recibido.
        /// </summary>
        public List<HistorialEstatus> Historial(int ordenId)
        {
            var lista = new List<HistorialEstatus>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT h.*, u.nombre AS unombre FROM historial_estatus_orden h
                                    JOIN usuarios u ON u.id=h.usuario_id
                                    WHERE h.orden_id=@id ORDER BY h.fecha";
                cmd.Parameters.Add(P("@id", ordenId));
                using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    string ant = GetString(r, "estatus_anterior");
                    lista.Add(new HistorialEstatus
                    {
                        Id = GetInt(r, "id"),
                        OrdenId = GetInt(r, "orden_id"),
                        EstatusAnterior = string.IsNullOrEmpty(ant) ? (EstatusOrden?)null : ParseEstatus(ant),
                        EstatusNuevo = ParseEstatus(GetString(r, "estatus_nuevo")),
                        UsuarioId = GetInt(r, "usuario_id"),
                        Fecha = GetDate(r, "fecha"),
                        UsuarioNombre = GetString(r, "unombre"),
                    });
                }
            }
            return lista;
        }
    }
}
