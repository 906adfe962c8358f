using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using Dalrarel.Access;
using Dalrarel.Access.Transfers;
using Dapper;

namespace LavanderiaPOS.Data.Repositories
{
    /// <summary>
    /// Sync state kept locally for one device and branch.
    /// </summary>
    public sealed class TransferLocalState
    {
        public string AccountId { get; set; }
        public string BusinessId { get; set; }
        public string BranchId { get; set; }
        public string DatabaseId { get; set; }
        public string DeviceId { get; set; }
        public int Generation { get; set; }
        public string Epoch { get; set; }
        public bool Enabled { get; set; }
        public long LocalStockSequence { get; set; }
        public long ServerAckSequence { get; set; }
        public long SyncCursor { get; set; }
        public string BlockedReason { get; set; }
    }

    /// <summary>
    /// One queued outgoing transfer operation.
    /// </summary>
    public sealed class TransferOutboxEntry
    {
        public string OperationId { get; set; }
        public string OperationType { get; set; }
        public string DocumentId { get; set; }
        public string ReceiptId { get; set; }
        public string Payload { get; set; }
        public string PayloadHash { get; set; }
        public string RequestHash { get; set; }
        public long LocalSequence { get; set; }
    }

    /// <summary>
    /// A transfer receipt stored locally.
    /// </summary>
    public sealed class TransferLocalReceipt
    {
        public string Id { get; set; }
        public string DocumentId { get; set; }
        public string Payload { get; set; }
        public string PayloadHash { get; set; }
        public string Phase { get; set; }
        public long? LocalSequence { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// Rebuilt from Payload and PayloadHash on every read, with nothing cached, so a changed
        /// Payload shows on the next access and each read repeats the decode.
        /// </summary>
        public TransferReceiptRequest Request => TransferRepository.Decode<TransferReceiptRequest>(Payload, PayloadHash);
    }

    /// <summary>
    /// Copia local de los traspasos y su efecto en el inventario. El despacho sólo aparta la
    /// mercancía; el stock se mueve con AplicarMovimiento cuando el servicio confirma lo recibido:
    /// en el destino al confirmar su recepción, en el origen al sincronizar el envío.
    /// </summary>
    public sealed class TransferRepository : BaseRepository
    {
        private const string Recepciones = @"SELECT id, documento_id AS DocumentId, payload AS Payload,
            payload_hash AS PayloadHash, fase AS Phase, secuencia_local AS LocalSequence, usuario_id AS UserId
            FROM traspasos_recepciones ";

        public TransferRepository(SqliteConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Lee un payload guardado sólo si su SHA-256 coincide; uno alterado o dañado se rechaza en vez
        /// de aplicarse.
        /// </summary>
        public static T Decode<T>(string payload, string payloadHash)
        {
            if (payload == null || AccessTokens.Hash(payload) != payloadHash)
                throw new InvalidDataException("La copia local del traspaso está dañada.");
            return WireJson.Decode<T>(Encoding.UTF8.GetBytes(payload));
        }

        public static string Encode<T>(T value) => Encoding.UTF8.GetString(WireJson.Encode(value));

        /// <summary>"TR-" y los primeros 12 caracteres del id, como lo muestra la pantalla.</summary>
        private static string Folio(string id) => "TR-" + id.Substring(0, Math.Min(12, id.Length)).ToUpperInvariant();

        public TransferLocalState Estado()
        {
            using (var conn = Open())
                return conn.QuerySingle<TransferLocalState>(@"SELECT cuenta_id AS AccountId, negocio_id AS BusinessId,
                    sucursal_id AS BranchId, base_id AS DatabaseId, equipo_id AS DeviceId, generacion AS Generation,
                    epoca AS Epoch, habilitado AS Enabled, secuencia_local AS LocalStockSequence,
                    secuencia_confirmada AS ServerAckSequence, cursor_sincronizacion AS SyncCursor,
                    motivo_bloqueo AS BlockedReason FROM traspasos_estado WHERE id=1");
        }

        /// <summary>
        /// Guarda identidad, época, habilitación y bloqueo. Las secuencias y el cursor sólo los avanzan
        /// las operaciones de este repositorio.
        /// </summary>
        public void GuardarEstado(TransferLocalState estado)
        {
            using (var conn = Open())
                conn.Execute(@"UPDATE traspasos_estado SET cuenta_id=@AccountId, negocio_id=@BusinessId,
                    sucursal_id=@BranchId, base_id=@DatabaseId, equipo_id=@DeviceId, generacion=@Generation,
                    epoca=@Epoch, habilitado=@Enabled, motivo_bloqueo=@BlockedReason WHERE id=1", estado);
        }

        public int Pendientes()
        {
            using (var conn = Open()) return conn.ExecuteScalar<int>("SELECT count(*) FROM traspasos_salida");
        }

        /// <summary>Las operaciones por enviar, en el orden en que se hicieron.</summary>
        public List<TransferOutboxEntry> Salida()
        {
            using (var conn = Open())
                return conn.Query<TransferOutboxEntry>(@"SELECT operacion_id AS OperationId, tipo AS OperationType,
                    documento_id AS DocumentId, recepcion_id AS ReceiptId, payload AS Payload,
                    payload_hash AS PayloadHash, request_hash AS RequestHash, secuencia_local AS LocalSequence
                    FROM traspasos_salida ORDER BY secuencia_local").AsList();
        }

        /// <summary>Los documentos, del más reciente al más antiguo.</summary>
        public List<TransferDocument> Documentos()
        {
            using (var conn = Open()) return Leer(conn, null, null);
        }

        public TransferDocument Documento(string id)
        {
            using (var conn = Open()) return Leer(conn, null, id).FirstOrDefault();
        }

        /// <summary>
        /// ReservedQuantity de cada renglón es lo que las recepciones locales aún sin confirmar ya
        /// tomaron de él.
        /// </summary>
        private static List<TransferDocument> Leer(SQLiteConnection conn, SQLiteTransaction tx, string id)
        {
            var documentos = conn.Query<(string, string)>("SELECT payload, payload_hash FROM traspasos_documentos" +
                (id == null ? "" : " WHERE id=@id") + " ORDER BY fecha DESC", new { id }, tx)
                .Select(x => Decode<TransferDocument>(x.Item1, x.Item2)).ToList();
            var reservado = conn.Query<TransferLocalReceipt>(Recepciones + "WHERE fase='pendiente'", null, tx)
                .SelectMany(r => r.Request.Lines.Select(l => new { r.DocumentId, l.LineNumber, l.Quantity })).ToList();
            foreach (var d in documentos)
                foreach (var l in d.Lines)
                    l.ReservedQuantity = reservado.Where(r => r.DocumentId == d.Id && r.LineNumber == l.LineNumber).Sum(r => r.Quantity);
            return documentos;
        }

        private static void Guardar(SQLiteConnection conn, SQLiteTransaction tx, TransferDocument documento)
        {
            var payload = Encode(documento);
            conn.Execute(@"INSERT OR REPLACE INTO traspasos_documentos(id,payload,payload_hash,estatus,fecha)
                VALUES(@id,@payload,@hash,@estatus,@fecha)", new { id = documento.Id, payload,
                hash = AccessTokens.Hash(payload), estatus = documento.Status, fecha = documento.CreatedUtc ?? "" }, tx);
        }

        /// <summary>Guarda un documento sin efecto en el stock (borradores y su cancelación).</summary>
        public void GuardarDocumento(TransferDocument documento)
        {
            using (var conn = Open()) Guardar(conn, null, documento);
        }

        /// <summary>
        /// Completa cada renglón con el código, nombre y unidad del producto y su costo promedio
        /// ponderado. Sólo se envían productos inventariables activos.
        /// </summary>
        private static void Completar(SQLiteConnection conn, SQLiteTransaction tx, TransferDocument documento)
        {
            foreach (var l in documento.Lines)
            {
                var s = conn.QuerySingleOrDefault<(string, string, string)?>(@"SELECT codigo_barras, nombre, unidad
                    FROM servicios WHERE id=@ProductId AND es_inventariable=1 AND activo=1", l, tx);
                if (s == null) throw new ArgumentException("Elige productos inventariables activos.");
                l.Code = s.Value.Item1; l.Name = s.Value.Item2; l.Unit = s.Value.Item3;
                l.UnitCost = CostoPromedio(conn, tx, l.ProductId);
            }
        }

        /// <summary>
        /// Promedio ponderado de lo que entró del producto: compras y traspasos recibidos, cada uno por
        /// su cantidad. Sin entradas, el costo es 0.
        /// </summary>
        private static decimal CostoPromedio(SQLiteConnection conn, SQLiteTransaction tx, int servicio)
        {
            return decimal.Round(conn.ExecuteScalar<decimal?>(@"SELECT SUM(cantidad*costo_unitario)/SUM(cantidad) FROM (
                    SELECT cantidad, costo_unitario FROM compra_detalle WHERE servicio_id=@servicio AND cantidad>0
                    UNION ALL SELECT cantidad, costo_unitario FROM traspasos_entradas WHERE servicio_id=@servicio)",
                new { servicio }, tx) ?? 0m, 4);
        }

        /// <summary>Guarda o reemplaza un borrador; un id que ya se despachó devuelve ese documento.</summary>
        public TransferDocument GuardarBorrador(TransferDocument documento)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                var previo = Leer(conn, tx, documento.Id).FirstOrDefault();
                if (previo != null && previo.Status != "draft") return previo;
                Completar(conn, tx, documento);
                Guardar(conn, tx, documento);
                tx.Commit();
                return documento;
            }
        }

        /// <summary>
        /// Aparta lo despachado y encola el envío en una sola transacción. Sólo se aparta lo disponible:
        /// el stock menos lo ya apartado por otros envíos. Una devolución (ReturnOf) además no puede
        /// pasar de lo recibido menos lo ya devuelto de cada renglón y producto del envío original. El
        /// id del documento es el de la operación: repetirlo devuelve el documento ya despachado.
        /// </summary>
        public TransferDocument Apartar(TransferDocument documento)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                var previo = Leer(conn, tx, documento.Id).FirstOrDefault();
                if (previo != null && previo.Status != "draft") return previo;
                Completar(conn, tx, documento);
                foreach (var producto in documento.Lines.GroupBy(l => l.ProductId))
                {
                    var disponible = conn.ExecuteScalar<decimal>(@"SELECT s.stock - COALESCE((SELECT SUM(a.cantidad-a.descontado)
                        FROM traspasos_apartados a WHERE a.servicio_id=s.id),0) FROM servicios s WHERE s.id=@id",
                        new { id = producto.Key }, tx);
                    if (producto.Sum(l => l.Quantity) > disponible)
                        throw new InvalidOperationException("No hay existencia disponible suficiente de " + producto.First().Name + ".");
                }
                if (documento.ReturnOf != null)
                {
                    foreach (var renglon in documento.Lines.GroupBy(l => new { l.SourceLineNumber, l.ProductId }))
                    {
                        var devolvible = conn.ExecuteScalar<decimal>(@"SELECT COALESCE((SELECT SUM(cantidad) FROM traspasos_entradas
                            WHERE documento_id=@id AND renglon=@SourceLineNumber AND servicio_id=@ProductId),0)
                            - COALESCE((SELECT SUM(cantidad) FROM traspasos_devoluciones
                            WHERE traspaso_id=@id AND renglon=@SourceLineNumber AND servicio_id=@ProductId),0)",
                            new { id = documento.ReturnOf, renglon.Key.SourceLineNumber, renglon.Key.ProductId }, tx);
                        if (renglon.Sum(l => l.Quantity) > devolvible)
                            throw new InvalidOperationException("Sólo puedes devolver lo recibido que aún no se ha devuelto.");
                    }
                    foreach (var l in documento.Lines)
                        conn.Execute(@"INSERT INTO traspasos_devoluciones(devolucion_id,traspaso_id,renglon,servicio_id,cantidad)
                            VALUES(@id,@original,@SourceLineNumber,@ProductId,@Quantity)",
                            new { id = documento.Id, original = documento.ReturnOf, l.SourceLineNumber, l.ProductId, l.Quantity }, tx);
                }
                foreach (var l in documento.Lines)
                    conn.Execute(@"INSERT INTO traspasos_apartados(documento_id,renglon,servicio_id,cantidad)
                        VALUES(@id,@LineNumber,@ProductId,@Quantity)", new { id = documento.Id, l.LineNumber, l.ProductId, l.Quantity }, tx);
                Guardar(conn, tx, documento);
                Encolar(conn, tx, documento.Id, documento.ReturnOf == null ? "dispatch" : "return", documento.Id, null, Encode(documento));
                tx.Commit();
                return documento;
            }
        }

        /// <summary>
        /// Registra una recepción pendiente y la encola. El stock no cambia hasta que el servicio la
        /// confirme; mientras tanto reserva su cantidad en los renglones. Repetir la operación no hace
        /// nada, ni siquiera validar otra vez.
        /// </summary>
        public void Recibir(TransferReceiptRequest recepcion, int usuario)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                if (conn.ExecuteScalar<int>("SELECT count(*) FROM traspasos_recepciones WHERE id=@OperationId", recepcion, tx) > 0) return;
                var documento = Leer(conn, tx, recepcion.DocumentId).FirstOrDefault()
                    ?? throw new InvalidOperationException("No se encontró el traspaso.");
                foreach (var l in recepcion.Lines)
                {
                    // El saldo de cada renglón descuenta lo recibido y lo reservado por recepciones pendientes.
                    var renglon = documento.Lines.FirstOrDefault(x => x.LineNumber == l.LineNumber);
                    if (renglon == null || l.Quantity <= 0 || l.Quantity > renglon.Quantity - renglon.ReceivedQuantity - renglon.ReservedQuantity)
                        throw new ArgumentException("Captura una cantidad mayor que cero y menor o igual al saldo disponible.");
                    if (conn.ExecuteScalar<int>("SELECT count(*) FROM servicios WHERE id=@ProductId AND es_inventariable=1 AND activo=1", l, tx) != 1)
                        throw new ArgumentException("Elige para cada renglón un producto inventariable activo de esta sucursal.");
                }
                var payload = Encode(recepcion);
                var secuencia = Encolar(conn, tx, recepcion.OperationId, "receive", recepcion.DocumentId, recepcion.OperationId, payload);
                conn.Execute(@"INSERT INTO traspasos_recepciones(id,documento_id,payload,payload_hash,fase,secuencia_local,usuario_id)
                    VALUES(@id,@documento,@payload,@hash,'pendiente',@secuencia,@usuario)", new { id = recepcion.OperationId,
                    documento = recepcion.DocumentId, payload, hash = AccessTokens.Hash(payload), secuencia, usuario }, tx);
                tx.Commit();
            }
        }

        private static long Encolar(SQLiteConnection conn, SQLiteTransaction tx, string operacion, string tipo, string documento, string recepcion, string payload)
        {
            var secuencia = conn.ExecuteScalar<long>(@"UPDATE traspasos_estado SET secuencia_local=secuencia_local+1 WHERE id=1;
                SELECT secuencia_local FROM traspasos_estado WHERE id=1", null, tx);
            conn.Execute(@"INSERT INTO traspasos_salida(operacion_id,tipo,documento_id,recepcion_id,payload,payload_hash,request_hash,secuencia_local)
                VALUES(@operacion,@tipo,@documento,@recepcion,@payload,@hash,@solicitud,@secuencia)", new { operacion, tipo, documento,
                recepcion, payload, hash = AccessTokens.Hash(payload), solicitud = AccessTokens.Hash(tipo + "\n" + documento + "\n" + payload), secuencia }, tx);
            return secuencia;
        }

        /// <summary>
        /// Lo que el servicio confirmó de una operación: la quita de la salida, guarda el documento y,
        /// si era una recepción, mete al stock cada renglón al costo del renglón despachado.
        /// </summary>
        public void Confirmar(TransferOutboxEntry entrada, TransferDocument documento)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                conn.Execute("DELETE FROM traspasos_salida WHERE operacion_id=@OperationId", entrada, tx);
                conn.Execute("UPDATE traspasos_estado SET secuencia_confirmada=@LocalSequence WHERE id=1", entrada, tx);
                var recepcion = entrada.ReceiptId == null ? null : conn.Query<TransferLocalReceipt>(
                    Recepciones + "WHERE id=@ReceiptId AND fase='pendiente'", entrada, tx).FirstOrDefault();
                if (recepcion != null)
                {
                    foreach (var l in recepcion.Request.Lines)
                    {
                        var costo = documento.Lines.First(x => x.LineNumber == l.LineNumber).UnitCost;
                        InventarioRepository.AplicarMovimiento(conn, tx, l.ProductId, "entrada", l.Quantity,
                            "Traspaso recibido de " + documento.OriginBranchName, Folio(documento.Id),
                            recepcion.UserId == 0 ? (int?)null : recepcion.UserId);
                        conn.Execute(@"INSERT INTO traspasos_entradas(recepcion_id,renglon,documento_id,servicio_id,cantidad,costo_unitario)
                            VALUES(@recepcion,@LineNumber,@documento,@ProductId,@Quantity,@costo)",
                            new { recepcion = recepcion.Id, l.LineNumber, documento = documento.Id, l.ProductId, l.Quantity, costo }, tx);
                    }
                    conn.Execute("UPDATE traspasos_recepciones SET fase='aplicada' WHERE id=@Id", recepcion, tx);
                }
                Actualizar(conn, tx, documento);
                tx.Commit();
            }
        }

        /// <summary>
        /// Deshace lo local de una operación que el servicio rechazó: una recepción se borra sin haber
        /// movido stock; un despacho o devolución libera lo apartado y queda en revisión.
        /// </summary>
        public void Rechazar(TransferOutboxEntry entrada)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                conn.Execute("DELETE FROM traspasos_salida WHERE operacion_id=@OperationId", entrada, tx);
                if (entrada.ReceiptId != null)
                    conn.Execute("DELETE FROM traspasos_recepciones WHERE id=@ReceiptId", entrada, tx);
                else
                {
                    conn.Execute(@"DELETE FROM traspasos_apartados WHERE documento_id=@DocumentId;
                        DELETE FROM traspasos_devoluciones WHERE devolucion_id=@DocumentId", entrada, tx);
                    var documento = Decode<TransferDocument>(entrada.Payload, entrada.PayloadHash);
                    documento.Status = "requires_review";
                    Guardar(conn, tx, documento);
                }
                tx.Commit();
            }
        }

        /// <summary>Guarda los documentos que cambiaron en el servicio y avanza el cursor.</summary>
        public void Sincronizar(List<TransferDocument> documentos, long cursor)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                foreach (var d in documentos) Actualizar(conn, tx, d);
                conn.Execute("UPDATE traspasos_estado SET cursor_sincronizacion=@cursor WHERE id=1", new { cursor }, tx);
                tx.Commit();
            }
        }

        /// <summary>
        /// Guarda la versión del servicio y, si este equipo lo despachó, saca del stock lo que el destino
        /// ya confirmó y seguía apartado.
        /// </summary>
        private static void Actualizar(SQLiteConnection conn, SQLiteTransaction tx, TransferDocument documento)
        {
            Guardar(conn, tx, documento);
            foreach (var a in conn.Query<Apartado>(@"SELECT renglon AS Renglon, servicio_id AS Servicio, cantidad AS Cantidad,
                descontado AS Descontado FROM traspasos_apartados WHERE documento_id=@Id", documento, tx).AsList())
            {
                var recibido = documento.Lines.FirstOrDefault(l => l.LineNumber == a.Renglon)?.ReceivedQuantity ?? 0m;
                var salida = Math.Min(recibido, a.Cantidad) - a.Descontado;
                if (salida <= 0) continue;
                InventarioRepository.AplicarMovimiento(conn, tx, a.Servicio, "salida", -salida,
                    "Traspaso enviado a " + documento.DestinationBranchName, Folio(documento.Id), null);
                conn.Execute("UPDATE traspasos_apartados SET descontado=descontado+@salida WHERE documento_id=@id AND renglon=@renglon",
                    new { salida, id = documento.Id, renglon = a.Renglon }, tx);
            }
        }

        /// <summary>Lo que aún puede devolverse de un envío recibido, por renglón y producto local.</summary>
        public List<TransferReturnLine> Devolvibles(string id)
        {
            using (var conn = Open())
                return conn.Query<TransferReturnLine>(@"SELECT e.renglon AS LineNumber, e.servicio_id AS ProductId,
                    s.nombre AS Name, s.unidad AS Unit, SUM(e.cantidad) - COALESCE((SELECT SUM(d.cantidad)
                    FROM traspasos_devoluciones d WHERE d.traspaso_id=e.documento_id AND d.renglon=e.renglon
                    AND d.servicio_id=e.servicio_id),0) AS Quantity
                    FROM traspasos_entradas e JOIN servicios s ON s.id=e.servicio_id WHERE e.documento_id=@id
                    GROUP BY e.renglon, e.servicio_id HAVING Quantity > 0 ORDER BY e.renglon", new { id }).AsList();
        }

        private sealed class Apartado
        {
            public int Renglon { get; set; }
            public int Servicio { get; set; }
            public decimal Cantidad { get; set; }
            public decimal Descontado { get; set; }
        }
    }
}
