/*
 * Data classes for customers, for laundry orders with their lines and status history, and for the
 * money tied to an order: payments, installments, courtesy write-offs and receivable balances.
 * Orders, payments, installments and courtesies can each point to a cash shift through a nullable
 * AperturaCajaId. Orden.DiasRetraso is the only logic here; it measures lateness against the
 * promised delivery date in whole calendar days.
 */
using System;
using System.Collections.Generic;
using LavanderiaPOS.Core.Enums;

namespace LavanderiaPOS.Core.Models
{
    // ============================================================
    //  Clientes, órdenes y cobros
    // ============================================================

    public class Cliente
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Telefono { get; set; }
        public string Correo { get; set; }
        public string Direccion { get; set; }
        public string Observaciones { get; set; }
        /// <summary>
        /// RFC, RazonSocial, RegimenFiscal, CpFiscal and UsoCfdi are the customer's Mexican
        /// tax-invoice details.
        /// </summary>
        public string Rfc { get; set; }
        public string RazonSocial { get; set; }
        public string RegimenFiscal { get; set; }
        public string CpFiscal { get; set; }
        public string UsoCfdi { get; set; }
        public DateTime FechaCreacion { get; set; }
    }

    public class Orden
    {
        public int Id { get; set; }
        public string Folio { get; set; }
        public int ClienteId { get; set; }
        public int UsuarioRegistroId { get; set; }
        public int? AperturaCajaId { get; set; }
        public DateTime FechaRecepcion { get; set; }
        public DateTime? FechaEstimadaEntrega { get; set; }
        public EstatusOrden Estatus { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal ComisionEstancia { get; set; }
        public decimal Total { get; set; }
        public decimal Anticipo { get; set; }
        public decimal Saldo { get; set; }
        /// <summary>
        /// Nullable on the order, while Pago and Abono always carry a method.
        /// </summary>
        public MetodoPago? MetodoPago { get; set; }
        public string Observaciones { get; set; }
        public bool RequiereDomicilio { get; set; }
        /// <summary>
        /// Kept separately from Estatus; nothing in this class keeps the two in step.
        /// </summary>
        public bool Entregada { get; set; }
        public DateTime? FechaRealEntrega { get; set; }
        public int? UsuarioEntregaId { get; set; }
        public string ClienteNombre { get; set; }
        public string ClienteTelefono { get; set; }
        /// <summary>
        /// Starts empty, so lines can be added to a new order right away.
        /// </summary>
        public List<OrdenDetalle> Detalle { get; set; } = new List<OrdenDetalle>();

        /// <summary>Días completos transcurridos desde la entrega prometida; 0 si no hay fecha o no ha pasado.</summary>
        public int DiasRetraso(DateTime hoy)
        {
            // Without a promised date an order is never counted as late.
            if (!FechaEstimadaEntrega.HasValue) return 0;
            // Both sides use .Date, so the time of day is ignored. Promised on the 10th at 18:00
            // and checked on the 12th at 09:00 gives 2 days.
            int dias = (hoy.Date - FechaEstimadaEntrega.Value.Date).Days;
            // A check before or on the promised day gives zero or a negative number, and that
            // becomes 0.
            return dias > 0 ? dias : 0;
        }
    }

    public class OrdenDetalle
    {
        public int Id { get; set; }
        public int OrdenId { get; set; }
        public int? ServicioId { get; set; }
        public string Descripcion { get; set; }
        public decimal Cantidad { get; set; }
        public string Unidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        /// <summary>
        /// Stored as given; nothing here computes it from Cantidad and PrecioUnitario.
        /// </summary>
        public decimal Importe { get; set; }
        public string Observacion { get; set; }
        public string Color { get; set; }
    }

    public class HistorialEstatus
    {
        public int Id { get; set; }
        public int OrdenId { get; set; }
        /// <summary>Null en el primer registro de la orden.</summary>
        public EstatusOrden? EstatusAnterior { get; set; }
        public EstatusOrden EstatusNuevo { get; set; }
        public int UsuarioId { get; set; }
        public DateTime Fecha { get; set; }
        public string UsuarioNombre { get; set; }
    }

    /// <summary>Los importes vigentes de una orden, leídos de nuevo antes de cobrar o entregar.</summary>
    public class MontosOrden
    {
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal ComisionEstancia { get; set; }
        public decimal Total { get; set; }
        public decimal Anticipo { get; set; }
        public decimal Saldo { get; set; }
        public bool Entregada { get; set; }
    }

    public class AbonoResultado
    {
        /// <summary>
        /// Holds both the amount applied and the balance left after it, so a caller does not need
        /// to read the order again.
        /// </summary>
        public decimal Aplicado { get; set; }
        public decimal NuevoSaldo { get; set; }
    }

    public class Pago
    {
        public int Id { get; set; }
        public int OrdenId { get; set; }
        public int? AperturaCajaId { get; set; }
        public int UsuarioId { get; set; }
        public decimal Monto { get; set; }
        public MetodoPago MetodoPago { get; set; }
        public bool EsAnticipo { get; set; }
        public DateTime Fecha { get; set; }
    }

    public class Abono
    {
        public int Id { get; set; }
        public int OrdenId { get; set; }
        public int? AperturaCajaId { get; set; }
        public int UsuarioId { get; set; }
        public decimal Monto { get; set; }
        public MetodoPago MetodoPago { get; set; }
        public DateTime Fecha { get; set; }
    }

    public class Cortesia
    {
        public int Id { get; set; }
        public int OrdenId { get; set; }
        public int UsuarioId { get; set; }
        public int? AperturaCajaId { get; set; }
        public decimal Monto { get; set; }
        public string Motivo { get; set; }
        public DateTime Fecha { get; set; }
    }

    public class CuentaPorCobrar
    {
        public int Id { get; set; }
        public int OrdenId { get; set; }
        public int ClienteId { get; set; }
        public decimal Saldo { get; set; }
        /// <summary>
        /// A stored flag next to Saldo; nothing in this class derives it from a zero balance.
        /// </summary>
        public bool Liquidada { get; set; }
        public DateTime FechaActualizacion { get; set; }
        public string Folio { get; set; }
        public string ClienteNombre { get; set; }
    }
}
