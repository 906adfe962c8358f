/*
 * Data classes for a supply purchase: a header with supplier, payment method, optional cash shift
 * and total, and the lines with quantity, unit cost and amount.
 */
using System;
using System.Collections.Generic;
using LavanderiaPOS.Core.Enums;

namespace LavanderiaPOS.Core.Models
{
    // ============================================================
    //  Compras de insumos
    // ============================================================

    public class Compra
    {
        public int Id { get; set; }
        public int? ProveedorId { get; set; }
        public DateTime Fecha { get; set; }
        public decimal Total { get; set; }
        public MetodoPago MetodoPago { get; set; }
        public int UsuarioId { get; set; }
        public int? AperturaCajaId { get; set; }
        public string Observaciones { get; set; }
        public string ProveedorNombre { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new Compra can take lines with no null check.
        /// </summary>
        public List<CompraDetalle> Detalle { get; set; } = new List<CompraDetalle>();
    }

    public class CompraDetalle
    {
        public int Id { get; set; }
        public int CompraId { get; set; }
        /// <summary>
        /// Null for a line that is not linked to a catalog item; Descripcion then names it.
        /// </summary>
        public int? ServicioId { get; set; }
        public string Descripcion { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }
        /// <summary>
        /// Stored as given; nothing here computes it from Cantidad and CostoUnitario.
        /// </summary>
        public decimal Importe { get; set; }
    }
}
