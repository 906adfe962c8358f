/*
 * Data classes for the catalog: categories, services or products with price and optional stock,
 * inventory movements that each record the resulting stock, and suppliers. Two static helpers turn
 * stored codes into display text, one for movement types and one for service units. Both return
 * the raw value when the code is unknown, and an empty string for null, so callers can print the
 * result directly.
 */
using System;

namespace LavanderiaPOS.Core.Models
{
    // ============================================================
    //  Catálogo, inventario y proveedores
    // ============================================================

    public class Categoria
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Color { get; set; }
        public int Orden { get; set; }
        public bool Activo { get; set; }
        /// <summary>Sus prendas se mandan a maquila (tintorería).</summary>
        public bool Maquila { get; set; }
    }

    public class Servicio
    {
        public int Id { get; set; }
        public int CategoriaId { get; set; }
        public string Nombre { get; set; }
        public string Descripcion { get; set; }
        public decimal Precio { get; set; }
        /// <summary>"servicio", "kg" o "pieza".</summary>
        public string Unidad { get; set; }
        public bool EsInventariable { get; set; }
        public decimal Stock { get; set; }
        public decimal StockMinimo { get; set; }
        public string ClaveSat { get; set; }
        public string CodigoBarras { get; set; }
        public bool Activo { get; set; }
        public string CategoriaNombre { get; set; }
    }

    public class InventarioMovimiento
    {
        public int Id { get; set; }
        public int ServicioId { get; set; }
        /// <summary>entrada, salida, venta, devolucion, compra o ajuste.</summary>
        public string Tipo { get; set; }
        public decimal Cantidad { get; set; }
        /// <summary>
        /// Each row keeps the stock left after its movement, so a history row shows its balance
        /// without adding up the earlier Cantidad values.
        /// </summary>
        public decimal ExistenciaResultante { get; set; }
        public string Motivo { get; set; }
        public string Referencia { get; set; }
        /// <summary>
        /// Null for a movement recorded without a user.
        /// </summary>
        public int? UsuarioId { get; set; }
        public DateTime Fecha { get; set; }
        public string ServicioNombre { get; set; }
    }

    public class Proveedor
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Telefono { get; set; }
        public string Contacto { get; set; }
        public string Direccion { get; set; }
        public string Observaciones { get; set; }
        /// <summary>
        /// A new Proveedor starts active. The other Activo flags in this file default to false.
        /// </summary>
        public bool Activo { get; set; } = true;
        public DateTime FechaCreacion { get; set; }
    }

    /// <summary>Texto para mostrar de cada tipo de movimiento de inventario.</summary>
    public static class TipoInventarioMovimiento
    {
        public static string Display(string tipo)
        {
            // Matching is case-sensitive. "Venta" does not match "venta" and falls to the default,
            // so it comes back unchanged.
            switch (tipo)
            {
                case "entrada": return "Entrada";
                case "salida": return "Salida";
                case "venta": return "Venta";
                case "devolucion": return "Devolución";
                case "compra": return "Compra";
                case "ajuste": return "Ajuste";
                default: return tipo ?? "";
            }
        }
    }

    /// <summary>Abreviatura para mostrar de la unidad de un servicio.</summary>
    public static class UnidadServicio
    {
        /// <summary>
        /// This is an extension method, so unidad.Display() works. ConsolidadoItem calls it in the
        /// static form UnidadServicio.Display(Unidad).
        /// </summary>
        public static string Display(this string unidad)
        {
            switch (unidad)
            {
                // Only "pieza" is abbreviated. "kg" maps to itself, and "servicio" or any other
                // unit reaches the default and is shown as stored.
                case "pieza": return "pza";
                case "kg": return "kg";
                default: return unidad ?? "";
            }
        }
    }
}
