using System.Collections.Generic;

namespace LavanderiaPOS.Core.Cloud
{
    /// <summary>
    /// El inventario de una sucursal tal como se publica en la nube y se consulta desde otra.
    /// GeneratedUtc es la hora de generación en formato ISO 8601 ("O").
    /// </summary>
    public class BranchInventorySnapshot
    {
        public string BranchId { get; set; }
        public string Branch { get; set; }
        public string Business { get; set; }
        public string GeneratedUtc { get; set; }
        /// <summary>Null en una respuesta sin artículos, que la consulta rechaza.</summary>
        public List<BranchInventoryItem> Items { get; set; }
    }

    /// <summary>Un artículo inventariable activo de la sucursal.</summary>
    public class BranchInventoryItem
    {
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public string Categoria { get; set; }
        public string Unidad { get; set; }
        public decimal Existencia { get; set; }
        public decimal Minimo { get; set; }
        public decimal Precio { get; set; }
    }
}
