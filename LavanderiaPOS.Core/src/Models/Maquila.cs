/*
 * Data classes for sending garments to an outside processor: destinations, the shipment with its
 * lines, lines not yet sent, quantities coming back, and return records. Each shipment line tracks
 * the quantity sent and the quantity returned, and CantidadPendiente is the difference between
 * them. ConsolidadoMaquila groups any kind of line by category and unit and sums a quantity.
 * EnvioMaquila.Consolidado applies it to the shipment's own lines, and Resumen joins the resulting
 * items' Texto into one string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LavanderiaPOS.Core.Enums;

namespace LavanderiaPOS.Core.Models
{
    // ============================================================
    //  Maquila externa: relaciones de envío y sus renglones
    // ============================================================

    public class DestinoMaquila
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Telefono { get; set; }
        public string Direccion { get; set; }
        public bool Activo { get; set; }
    }

    public class EnvioMaquila
    {
        public int Id { get; set; }
        /// <summary>M- y el consecutivo.</summary>
        public string Folio { get; set; }
        public DateTime FechaEnvio { get; set; }
        public int? DestinoId { get; set; }
        public int? UsuarioId { get; set; }
        public string Observaciones { get; set; }
        public EstatusEnvio Estatus { get; set; }
        public DateTime? FechaRegreso { get; set; }
        public string Equipo { get; set; }
        public string DestinoNombre { get; set; }
        public string DestinoTelefono { get; set; }
        public string UsuarioNombre { get; set; }
        public int Renglones { get; set; }
        public int RenglonesRegresados { get; set; }
        public decimal Piezas { get; set; }
        public decimal PiezasRegresadas { get; set; }
        /// <summary>
        /// Starts empty, so Consolidado on a shipment whose lines were not loaded returns an empty
        /// list and does not fail.
        /// </summary>
        public List<EnvioMaquilaDetalle> Detalle { get; set; } = new List<EnvioMaquilaDetalle>();

        /// <summary>Los renglones de la relación sumados por categoría y unidad.</summary>
        public List<ConsolidadoItem> Consolidado()
        {
            // Sums Cantidad, the quantity sent. It does not use CantidadPendiente, so returned
            // garments still count here.
            return ConsolidadoMaquila.Calcular(Detalle, d => d.Categoria, d => d.Unidad, d => d.Cantidad);
        }
    }

    public class EnvioMaquilaDetalle
    {
        public int Id { get; set; }
        public int EnvioId { get; set; }
        public int OrdenId { get; set; }
        public int OrdenDetalleId { get; set; }
        public string Descripcion { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CantidadRegresada { get; set; }
        /// <summary>Lo que falta por regresar.</summary>
        public decimal CantidadPendiente { get { return Cantidad - CantidadRegresada; } }
        public string Unidad { get; set; }
        public string Observacion { get; set; }
        public string Color { get; set; }
        public string Categoria { get; set; }
        /// <summary>
        /// A stored flag kept apart from the quantities; nothing in this class sets it from
        /// CantidadPendiente.
        /// </summary>
        public bool Regresado { get; set; }
        public DateTime? FechaRegreso { get; set; }
        public int? UsuarioRegresoId { get; set; }
        public string EnvioFolio { get; set; }
        public string OrdenFolio { get; set; }
        public string ClienteNombre { get; set; }
        public DateTime? FechaPrometida { get; set; }
        public string DestinoNombre { get; set; }
        public DateTime FechaEnvio { get; set; }
    }

    /// <summary>Un renglón de orden que todavía no sale a maquila.</summary>
    public class PrendaPorEnviar
    {
        public int OrdenDetalleId { get; set; }
        public int OrdenId { get; set; }
        public string OrdenFolio { get; set; }
        public string ClienteNombre { get; set; }
        public string ClienteTelefono { get; set; }
        public string Descripcion { get; set; }
        public decimal Cantidad { get; set; }
        public string Unidad { get; set; }
        public string Observacion { get; set; }
        public string Color { get; set; }
        public string Categoria { get; set; }
        public bool CategoriaMaquila { get; set; }
        public DateTime FechaRecepcion { get; set; }
        public DateTime? FechaPrometida { get; set; }
        public string ObservacionesOrden { get; set; }
    }

    /// <summary>
    /// Cantidad que regresa de un renglón. RegresadaEsperada es lo regresado que se vio al
    /// capturar, para detectar otro regreso registrado mientras tanto.
    /// </summary>
    public class RegresoMaquilaCantidad
    {
        public int DetalleId { get; set; }
        public decimal Cantidad { get; set; }
        /// <summary>
        /// Example: the screen showed 2 already returned, and someone else has since recorded 1
        /// more. The stored amount is now 3, which no longer equals this 2.
        /// </summary>
        public decimal RegresadaEsperada { get; set; }
    }

    public class MovimientoRegresoMaquila
    {
        public int DetalleId { get; set; }
        public string Descripcion { get; set; }
        public string Unidad { get; set; }
        public decimal Cantidad { get; set; }
        public DateTime Fecha { get; set; }
        public string Usuario { get; set; }
    }

    /// <summary>Total de una categoría en una unidad.</summary>
    public class ConsolidadoItem
    {
        public string Categoria { get; set; }
        public string Unidad { get; set; }
        public decimal Cantidad { get; set; }
        public int Renglones { get; set; }
        /// <summary>
        /// Uses the "0.###" format with the current culture, so trailing zeros drop and up to three
        /// decimals stay. 2.500 kg shows as "2.5 kg" and 3 pieza as "3 pza".
        /// </summary>
        public string CantidadTexto { get { return Cantidad.ToString("0.###") + " " + UnidadServicio.Display(Unidad); } }
        /// <summary>
        /// Gives text such as "Camisas: 3 pza".
        /// </summary>
        public string Texto { get { return Categoria + ": " + CantidadTexto; } }
    }

    public static class ConsolidadoMaquila
    {
        /// <summary>
        /// Suma por categoría y unidad, en el orden en que aparece cada grupo. Sin categoría se
        /// agrupa como "Sin categoría".
        /// </summary>
        public static List<ConsolidadoItem> Calcular<T>(IEnumerable<T> renglones, Func<T, string> categoria,
            Func<T, string> unidad, Func<T, decimal> cantidad)
        {
            // GroupBy returns groups in the order their key first appears, which is the order
            // described above. The anonymous key compares strings exactly, so "kg" and "KG", or
            // "Camisa" and " Camisa", form separate groups. Blank or whitespace-only categories
            // all merge into "Sin categoría", and a null unit forms its own group.
            return renglones
                .GroupBy(r => new
                {
                    Categoria = string.IsNullOrWhiteSpace(categoria(r)) ? "Sin categoría" : categoria(r),
                    Unidad = unidad(r)
                })
                .Select(g => new ConsolidadoItem
                {
                    Categoria = g.Key.Categoria,
                    Unidad = g.Key.Unidad,
                    Cantidad = g.Sum(cantidad),
                    Renglones = g.Count()
                })
                .ToList();
        }

        /// <summary>
        /// Joins each item's Texto with the separator. An empty list gives an empty string.
        /// </summary>
        public static string Resumen(List<ConsolidadoItem> items, string separador)
        {
            return string.Join(separador, items.Select(i => i.Texto));
        }
    }
}
