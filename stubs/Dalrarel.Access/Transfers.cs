// Stand-in for the maker's Dalrarel.Access client library (served by no registry), written from its callers in
// Mi Lavandería POS: only the transfer types they use and the members the transfer service carries.
using System.Collections.Generic;

namespace Dalrarel.Access.Transfers
{
    /// <summary>Identidad de la sucursal que habilita traspasos: la cuenta, el negocio y este equipo.</summary>
    public sealed class TransferContext
    {
        public string AccountId { get; set; }
        public string BusinessId { get; set; }
        public string BusinessName { get; set; }
        public string BranchId { get; set; }
        public string BranchName { get; set; }
        public string DatabaseId { get; set; }
        public string DeviceId { get; set; }
        public int Generation { get; set; }
    }

    /// <summary>
    /// Un envío entre dos sucursales de la misma cuenta. Kind es "transfer" o "return"; una devolución
    /// nombra en ReturnOf el envío que devuelve. Las fechas viajan como texto ISO 8601 en UTC.
    /// </summary>
    public sealed class TransferDocument
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string ReturnOf { get; set; }
        public string Status { get; set; }
        public string OriginBranchId { get; set; }
        public string OriginBranchName { get; set; }
        public string DestinationBranchId { get; set; }
        public string DestinationBranchName { get; set; }
        public string Note { get; set; }
        public string CreatedUtc { get; set; }
        public string UpdatedUtc { get; set; }
        public List<TransferLine> Lines { get; set; }
    }

    /// <summary>
    /// Un renglón del envío. ProductId es el producto de quien envía y UnitCost su costo promedio
    /// ponderado; ReceiverProductId, cuando ya se conoce, el producto de quien recibe.
    /// SourceLineNumber es, en una devolución, el renglón devuelto del envío original.
    /// ReservedQuantity sólo existe en la copia local: lo recibido que espera sincronizarse.
    /// </summary>
    public sealed class TransferLine
    {
        public int LineNumber { get; set; }
        public int ProductId { get; set; }
        public int? ReceiverProductId { get; set; }
        public int SourceLineNumber { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public decimal ReceivedQuantity { get; set; }
        public decimal ReservedQuantity { get; set; }
    }

    /// <summary>Otra sucursal de la cuenta y su conexión de traspasos.</summary>
    public sealed class TransferPeer
    {
        public string BranchId { get; set; }
        public string BranchName { get; set; }
        public string BusinessName { get; set; }
        public bool Enabled { get; set; }
        public string LastSyncUtc { get; set; }
        public int Pending { get; set; }
    }

    /// <summary>
    /// Confirmación de lo recibido. Cada renglón repite el LineNumber del despacho; su ProductId es
    /// el producto de quien recibe.
    /// </summary>
    public sealed class TransferReceiptRequest
    {
        public string OperationId { get; set; }
        public string DocumentId { get; set; }
        public string Note { get; set; }
        public List<TransferLine> Lines { get; set; }
    }

    /// <summary>
    /// Un renglón a devolver: LineNumber del envío recibido, el producto local y la cantidad. En las
    /// opciones de devolución, Quantity es el máximo que aún puede devolverse.
    /// </summary>
    public sealed class TransferReturnLine
    {
        public int LineNumber { get; set; }
        public int ProductId { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public decimal Quantity { get; set; }
    }

    /// <summary>Respuesta del servicio de traspasos; cada ruta llena sólo lo suyo y los errores traen Message.</summary>
    public sealed class TransferReply
    {
        public string State { get; set; }
        public string Message { get; set; }
        public TransferContext Context { get; set; }
        public TransferDocument Document { get; set; }
        public List<TransferDocument> Documents { get; set; }
        public List<TransferPeer> Peers { get; set; }
        public long Cursor { get; set; }
        public List<TransferReturnLine> ReturnLines { get; set; }
    }
}
