/*
 * Plain data classes for a cash-register shift: its opening with the starting cash, the movements
 * recorded against it, the closing count, and expenses with their categories. CajaMovimiento,
 * CajaCorte and Gasto point back to an opening through AperturaId or AperturaCajaId, so an
 * opening's Id ties the shift's records together. The classes hold values only; totals such as
 * TotalEsperado and Diferencia come filled in by the code that builds them.
 */
using System;
using LavanderiaPOS.Core.Enums;

namespace LavanderiaPOS.Core.Models
{
    // ============================================================
    //  Caja: apertura, movimientos, corte y gastos
    // ============================================================

    public class CajaApertura
    {
        /// <summary>
        /// The value that movements, closings, expenses, purchases, orders and payments store as
        /// AperturaId or AperturaCajaId.
        /// </summary>
        public int Id { get; set; }
        public int UsuarioId { get; set; }
        /// <summary>
        /// CajaCorte has its own FondoInicial field, so a closing keeps this amount next to its
        /// totals.
        /// </summary>
        public decimal FondoInicial { get; set; }
        public DateTime FechaApertura { get; set; }
        public string Observaciones { get; set; }
        public bool Abierta { get; set; }
        /// <summary>El equipo (caja) en que se abrió el turno.</summary>
        public string Equipo { get; set; }
        public string UsuarioNombre { get; set; }
    }

    public class CajaMovimiento
    {
        public int Id { get; set; }
        public int AperturaId { get; set; }
        public int UsuarioId { get; set; }
        /// <summary>
        /// Salida and Gasto both count as money leaving the drawer, so any value added to the enum
        /// later would also count as outgoing.
        /// </summary>
        public TipoMovimientoCaja Tipo { get; set; }
        public string Concepto { get; set; }
        public decimal Monto { get; set; }
        public string Referencia { get; set; }
        public DateTime Fecha { get; set; }
    }

    public class CajaCorte
    {
        public int Id { get; set; }
        public int AperturaId { get; set; }
        public int UsuarioId { get; set; }
        public decimal FondoInicial { get; set; }
        public decimal VentasEfectivo { get; set; }
        public decimal VentasTarjeta { get; set; }
        public decimal VentasCredito { get; set; }
        public decimal Abonos { get; set; }
        /// <summary>Calculado por el arqueo; no se guarda con el corte.</summary>
        public decimal AbonosEfectivo { get; set; }
        /// <summary>Calculado por el arqueo; no se guarda con el corte.</summary>
        public decimal AbonosTarjeta { get; set; }
        public decimal Gastos { get; set; }
        public decimal Cortesias { get; set; }
        public decimal Descuentos { get; set; }
        public decimal TotalEsperado { get; set; }
        public decimal EfectivoContado { get; set; }
        public decimal Diferencia { get; set; }
        public DateTime FechaCierre { get; set; }
        public string Observaciones { get; set; }
    }

    public class Gasto
    {
        public int Id { get; set; }
        /// <summary>
        /// These nullable ids let an expense have no category, no supplier or no shift.
        /// </summary>
        public int? CategoriaGastoId { get; set; }
        public int? ProveedorId { get; set; }
        public string Concepto { get; set; }
        public decimal Monto { get; set; }
        /// <summary>
        /// Uses the same enum as sales, so an expense can be marked as paid by card, transfer,
        /// credit or courtesy as well as cash.
        /// </summary>
        public MetodoPago MetodoPago { get; set; }
        public DateTime Fecha { get; set; }
        public int UsuarioId { get; set; }
        public int? AperturaCajaId { get; set; }
        public string Observaciones { get; set; }
        public string NotaPath { get; set; }
        public string CategoriaNombre { get; set; }
        public string UsuarioNombre { get; set; }
    }

    public class CategoriaGasto
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public bool Activo { get; set; }
    }
}
