using System;
using System.Linq;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;

namespace LavanderiaPOS.Services
{
    /// <summary>Alta de órdenes con su primer pago, avance de etapas y comisión por estancia.</summary>
    public class OrdenService
    {
        private readonly IOrdenRepository _ordenes;
        private readonly ICobroRepository _cobros;
        private readonly BitacoraService _bitacora;
        private readonly AppServices _app;

        public OrdenService(IOrdenRepository ordenes, ICobroRepository cobros, BitacoraService bitacora, AppServices app)
        {
            _ordenes  = ordenes;
            _cobros   = cobros;
            _bitacora = bitacora;
            _app      = app;
        }

        /// <summary>
        /// Registra la orden con el descuento que ya trae. Lo recibido se aplica hasta el total
        /// como primer pago; lo que falta queda como saldo por cobrar. Deja en la orden su id,
        /// folio, totales y saldo.
        /// </summary>
        public int CrearOrden(Orden orden, decimal recibido, MetodoPago metodo)
        {
            if (orden.Detalle.Count == 0) throw new InvalidOperationException("La orden no tiene servicios.");
            // Money always goes into an open drawer; an order left on credit does not need one.
            if (recibido > 0 && !_app.HayCajaAbierta) throw new InvalidOperationException("No hay caja abierta.");

            orden.Subtotal          = orden.Detalle.Sum(d => d.Importe);
            orden.Total             = Math.Max(0, orden.Subtotal - orden.Descuento + orden.ComisionEstancia);
            orden.Anticipo          = Math.Min(Math.Max(0, recibido), orden.Total);
            orden.Saldo             = orden.Total - orden.Anticipo;
            orden.MetodoPago        = metodo;
            orden.Estatus           = EstatusOrden.Recibido;
            orden.UsuarioRegistroId = _app.UsuarioActual.Id;
            orden.AperturaCajaId    = _app.CajaActual?.Id;
            orden.FechaRecepcion    = DateTime.Now;
            orden.Id = _ordenes.Crear(orden);
            // In terminal mode Crear assigns the folio to the server's copy, so it is read back.
            orden.Folio = _ordenes.ObtenerPorId(orden.Id).Folio;

            if (orden.Anticipo > 0)
                _cobros.RegistrarPago(new Pago
                {
                    OrdenId        = orden.Id,
                    AperturaCajaId = _app.CajaActual.Id,
                    UsuarioId      = _app.UsuarioActual.Id,
                    Monto          = orden.Anticipo,
                    MetodoPago     = metodo,
                    EsAnticipo     = orden.Saldo > 0,
                    Fecha          = DateTime.Now
                });
            if (orden.Saldo > 0) _cobros.UpsertCuentaPorCobrar(orden.Id, orden.ClienteId, orden.Saldo);
            _app.InventarioSrv.DescontarPorVenta(orden);
            _bitacora.Registrar("Registro de orden", "ordenes", orden.Id,
                $"Folio {orden.Folio} total ${orden.Total:0.00} {metodo.Display()} ${orden.Anticipo:0.00}");
            return orden.Id;
        }

        /// <summary>
        /// Moves the order to another stage only if no other till changed it meanwhile; the
        /// repository writes the history row. A cancellation returns the stock the sale took.
        /// </summary>
        public void CambiarEstatus(Orden orden, EstatusOrden nuevo)
        {
            if (orden.Entregada || orden.Estatus == EstatusOrden.Entregado) throw new InvalidOperationException("La orden ya fue entregada.");
            if (orden.Estatus == EstatusOrden.Cancelado) throw new InvalidOperationException("La orden está cancelada.");
            if (nuevo == orden.Estatus) return;
            if (!_ordenes.CambiarEstatusCondicional(orden.Id, orden.Estatus, nuevo, _app.UsuarioActual.Id))
                throw new InvalidOperationException("La orden cambió en otra caja. Actualice la lista.");
            var anterior = orden.Estatus;
            orden.Estatus = nuevo;
            if (nuevo == EstatusOrden.Cancelado)
            {
                // The board lists orders without their lines, so they are loaded here.
                _app.InventarioSrv.DevolverPorCancelacion(_ordenes.ObtenerPorId(orden.Id));
                // A cancelled order is no longer owed, so it leaves the receivables list.
                if (orden.Saldo > 0) _cobros.UpsertCuentaPorCobrar(orden.Id, orden.ClienteId, 0);
                _bitacora.Registrar("Cancelación de orden", "ordenes", orden.Id, "Folio " + orden.Folio + " (" + anterior.Display() + ")");
            }
        }

        /// <summary>
        /// Cobra ConfiguracionNegocio.ComisionEstanciaDia por cada día de retraso pasados los días
        /// de tolerancia. La comisión reemplaza a la anterior y sólo se aplica a órdenes sin
        /// entregar; la orden queda con sus montos al día y se devuelve la comisión vigente.
        /// </summary>
        public decimal AplicarComisionEstancia(Orden orden)
        {
            var negocio = _app.Configuracion.ObtenerNegocio();
            int dias = orden.DiasRetraso(DateTime.Now) - negocio.DiasTolerancia;
            decimal comision = dias > 0 ? dias * negocio.ComisionEstanciaDia : 0;
            decimal anterior = orden.ComisionEstancia;
            var m = _ordenes.AplicarComisionAtomica(orden.Id, comision);
            orden.ComisionEstancia = m.ComisionEstancia;
            orden.Total            = m.Total;
            orden.Anticipo         = m.Anticipo;
            orden.Saldo            = m.Saldo;
            if (m.ComisionEstancia != anterior)
            {
                _cobros.UpsertCuentaPorCobrar(orden.Id, orden.ClienteId, m.Saldo);
                _bitacora.Registrar("Comisión por estancia", "ordenes", orden.Id, $"Folio {orden.Folio}: ${m.ComisionEstancia:0.00}");
            }
            return m.ComisionEstancia;
        }
    }
}
