namespace LavanderiaPOS.Core.Models
{
    // ============================================================
    //  Transferencias de productos entre sucursales
    // ============================================================
    // La fuente de verdad es el movimiento de inventario que confirma la
    // recepción: el despacho sólo aparta la mercancía, la recepción es la
    // que mueve el stock a ambos lados y calcula el costo promedio. Estos
    // modelos son la carga útil con que el puerta recibe y devuelve un
    // envío; no se persisten aparte de la tabla de envíos.

    /// <summary>
    /// Un renglón a despachar. El cliente sólo nombra el producto y el
    /// total: por costeo saliente promedio ponderado no existe
    /// un costo distinto por unidad que enviarle.
    /// </summary>
    public sealed class TransferSendItem
    {
        public int ProductId { get; set; }
        /// <summary>
        /// The total for the product. No per-unit cost travels with it, and decimal allows
        /// fractional quantities.
        /// </summary>
        public decimal Quantity { get; set; }
    }

    /// <summary>
    /// Un renglón recibido. <see cref="LineNumber"/> viene con el envío y
    /// la sucursal no puede alterarlo: es lo que le dice al
    /// puerta qué renglón del despacho está confirmando.
    /// </summary>
    public sealed class TransferReceiveItem
    {
        /// <summary>
        /// Pass it back exactly as the dispatch sent it. This number, not ProductId, tells which
        /// dispatched line is being confirmed.
        /// </summary>
        public int LineNumber { get; set; }
        public int ProductId { get; set; }
        public decimal Quantity { get; set; }
    }
}
