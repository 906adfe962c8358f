/*
 * Data classes for a shared reception. A header with supplier, folio, revision and an optional
 * purchase id holds the received service lines, and each line's amount is computed rather than
 * stored.
 */
namespace LavanderiaPOS.Core.Models
{
    /// <summary>
    /// La recepción que lee y comparte el puerta nube.
    /// </summary>
    public sealed class RecepcionCompartida
    {
        public int Id { get; set; }
        public int ProveedorId { get; set; }
        public string Proveedor { get; set; }
        public string Folio { get; set; }
        public int Revision { get; set; }
        public int? CompraId { get; set; }
        public System.Collections.Generic.List<PartidaRecepcion> Partidas { get; set; } = new System.Collections.Generic.List<PartidaRecepcion>();
    }

    /// <summary>Un servicio recibido.</summary>
    public sealed class PartidaRecepcion
    {
        public int ServicioId { get; set; }
        public string Nombre { get; set; }
        public string Unidad { get; set; }
        public bool Disponibilidad { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }
        /// <summary>
        /// Recomputed on every read using decimal.Round's default banker's rounding, so 3 × 1.335 =
        /// 4.005 gives 4.00.
        /// </summary>
        public decimal Importe { get { return decimal.Round(Cantidad * CostoUnitario, 2); } }
    }
}
