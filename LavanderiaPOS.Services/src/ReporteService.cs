/*
 * Builds the catalog of administrative reports, where each ReporteDescriptor pairs the name shown
 * in the list with a delegate that builds that report for a period. ReporteService keeps the
 * repository it was given. Disponibles returns a new list on each call, and every delegate in it
 * holds on to that repository. No query runs until a caller invokes Generar with the period's two
 * dates.
 */
using System;
using System.Collections.Generic;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;

namespace LavanderiaPOS.Services
{
    /// <summary>Un reporte del catálogo: su nombre en la lista y cómo generarlo para un periodo.</summary>
    public class ReporteDescriptor
    {
        public string Nombre { get; }
        /// <summary>
        /// Takes the two dates of the period and passes them unchanged, in the same order, to one
        /// repository method; each call queries again and nothing is cached.
        /// </summary>
        public Func<DateTime, DateTime, ReporteResultado> Generar { get; }

        public ReporteDescriptor(string nombre, Func<DateTime, DateTime, ReporteResultado> generar)
        {
            // Both values are stored as given and cannot change afterwards, so a descriptor always
            // runs the same delegate under the same name.
            Nombre  = nombre;
            Generar = generar;
        }
    }

    /// <summary>Catálogo de reportes administrativos.</summary>
    public class ReporteService
    {
        /// <summary>
        /// Every delegate built by Disponibles reads this field when it runs, not when the list is
        /// built.
        /// </summary>
        private readonly IReporteRepository _repo;
        public ReporteService(IReporteRepository repo) { _repo = repo; }

        /// <summary>
        /// Every report of the repository, named as its result is titled. ReportesForm hides
        /// "Ganancias y cobros" and "Utilidad estimada" from users without reportes.utilidad.
        /// </summary>
        public List<ReporteDescriptor> Disponibles() => new List<ReporteDescriptor>
        {
            new ReporteDescriptor("Ganancias y cobros",              (d, h) => _repo.ResumenGanancias(d, h)),
            new ReporteDescriptor("Ventas por día",                  (d, h) => _repo.VentasPorDia(d, h)),
            new ReporteDescriptor("Ventas por usuario",              (d, h) => _repo.VentasPorUsuario(d, h)),
            new ReporteDescriptor("Ventas por método de pago",       (d, h) => _repo.VentasPorMetodo(d, h)),
            new ReporteDescriptor("Servicios más vendidos",          (d, h) => _repo.ServiciosMasVendidos(d, h)),
            new ReporteDescriptor("Clientes frecuentes",             (d, h) => _repo.ClientesFrecuentes(d, h)),
            new ReporteDescriptor("Cuentas por cobrar (pendientes)", (d, h) => _repo.CuentasPorCobrar(d, h)),
            new ReporteDescriptor("Órdenes pendientes",              (d, h) => _repo.OrdenesPendientes(d, h)),
            new ReporteDescriptor("Órdenes entregadas",              (d, h) => _repo.OrdenesEntregadas(d, h)),
            new ReporteDescriptor("Gastos",                          (d, h) => _repo.Gastos(d, h)),
            new ReporteDescriptor("Inventario bajo",                 (d, h) => _repo.InventarioBajo(d, h)),
            new ReporteDescriptor("Movimientos de inventario",       (d, h) => _repo.MovimientosInventario(d, h)),
            new ReporteDescriptor("Cortes de caja",                  (d, h) => _repo.CortesDeCaja(d, h)),
            new ReporteDescriptor("Descuentos aplicados",            (d, h) => _repo.Descuentos(d, h)),
            new ReporteDescriptor("Cortesías",                       (d, h) => _repo.Cortesias(d, h)),
            new ReporteDescriptor("Comisiones por estancia",         (d, h) => _repo.ComisionesEstancia(d, h)),
            new ReporteDescriptor("Utilidad estimada",               (d, h) => _repo.UtilidadEstimada(d, h)),
            new ReporteDescriptor("Envíos a maquila",                (d, h) => _repo.EnviosMaquila(d, h)),
            new ReporteDescriptor("Prendas en maquila sin regresar", (d, h) => _repo.PrendasEnMaquila(d, h))
        };
    }
}
