/*
 * Manages the cash session on this machine: opening it with a starting fund, recording manual
 * movements, computing the running count, and closing it with a final cut. The open session lives
 * in _app.CajaActual. AbrirCaja sets it, RegistrarMovimiento and CalcularArqueo require it, and
 * CerrarCaja clears it to null. Each change is saved through the repository first and then logged
 * in _bitacora with the table name and record id.
 */
using System;
using LavanderiaPOS.Core.Enums;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;

namespace LavanderiaPOS.Services
{
    /// <summary>Apertura, movimientos, arqueo y cierre de caja.</summary>
    public class CajaService
    {
        private readonly ICajaRepository _repo;
        private readonly BitacoraService _bitacora;
        private readonly AppServices _app;

        public CajaService(ICajaRepository repo, BitacoraService bitacora, AppServices app)
        {
            _repo      = repo;
            _bitacora  = bitacora;
            _app       = app;
        }

        /// <summary>
        /// Asks the repository for this machine's open session instead of reading _app.CajaActual,
        /// so it reflects what is stored.
        /// </summary>
        public CajaApertura CajaAbierta() => _repo.AperturaAbierta(_app.Equipo);

        /// <summary>Abre la caja del día en esta computadora.</summary>
        public CajaApertura AbrirCaja(decimal fondoInicial, string observaciones)
        {
            _app.Sesion.ExigirPermiso("caja.abrir");
            // Only the current machine (_app.Equipo) is checked, so each machine can have one open
            // session while other machines keep their own.
            if (_repo.AperturaAbierta(_app.Equipo) != null)
                throw new InvalidOperationException("Ya existe una caja abierta en este equipo. Ciérrela antes de abrir otra.");

            var apertura = new CajaApertura
            {
                UsuarioId     = _app.UsuarioActual.Id,
                FondoInicial  = fondoInicial,
                FechaApertura = DateTime.Now,
                Observaciones = observaciones,
                Abierta       = true,
                Equipo        = _app.Equipo
            };
            // The id comes back from the repository and is set before the object is stored in
            // CajaActual and logged, so both of those see the real id.
            apertura.Id = _repo.Abrir(apertura);
            _app.CajaActual = apertura;
            _bitacora.Registrar("Apertura de caja", "caja_aperturas", apertura.Id,
                "Fondo inicial: " + fondoInicial.ToString("0.00"));
            return apertura;
        }

        /// <summary>Registra un movimiento manual (retiro, ingreso, fondo, pérdida).</summary>
        public void RegistrarMovimiento(TipoMovimientoCaja tipo, string concepto, decimal monto, string referencia = null,
            bool verificarPermiso = true)
        {
            // Passing verificarPermiso as false skips the caja.movimiento permission check, but
            // the open-session check below still applies.
            if (verificarPermiso) _app.Sesion.ExigirPermiso("caja.movimiento");
            if (!_app.HayCajaAbierta) throw new InvalidOperationException("No hay caja abierta.");
            _repo.RegistrarMovimiento(new CajaMovimiento
            {
                AperturaId = _app.CajaActual.Id,
                UsuarioId  = _app.UsuarioActual.Id,
                Tipo       = tipo,
                Concepto   = concepto,
                Monto      = monto,
                Referencia = referencia,
                Fecha      = DateTime.Now
            });
            // The log entry uses the session id rather than a movement id, since the repository
            // call returns nothing.
            _bitacora.Registrar("Movimiento de caja (" + tipo + ")", "caja_movimientos", _app.CajaActual.Id, concepto);
        }

        public CajaCorte CalcularArqueo()
        {
            if (!_app.HayCajaAbierta) throw new InvalidOperationException("No hay caja abierta.");
            return _repo.CalcularArqueo(_app.CajaActual.Id);
        }

        /// <summary>Realiza el corte de caja y la cierra.</summary>
        public CajaCorte CerrarCaja(decimal efectivoContado, string observaciones)
        {
            _app.Sesion.ExigirPermiso("caja.cerrar");
            if (!_app.HayCajaAbierta) throw new InvalidOperationException("No hay caja abierta.");

            // The count is recomputed at close time instead of reusing an earlier CalcularArqueo
            // result, so movements recorded since then are included.
            var corte = _repo.CalcularArqueo(_app.CajaActual.Id);
            corte.UsuarioId       = _app.UsuarioActual.Id;
            corte.EfectivoContado = efectivoContado;
            // A positive result is a surplus and a negative one a shortage. For example, an
            // expected total of 1500.00 with 1480.00 counted gives -20.00.
            corte.Diferencia      = efectivoContado - corte.TotalEsperado;
            corte.FechaCierre     = DateTime.Now;
            corte.Observaciones   = observaciones;
            corte.Id = _repo.GuardarCorteYCerrar(corte);
            _bitacora.Registrar("Corte de caja", "caja_cortes", corte.Id,
                "Diferencia: " + corte.Diferencia.ToString("0.00"));
            // The session is cleared only after the cut is saved and logged, so if saving throws,
            // the session stays open in memory.
            _app.CajaActual = null;
            return corte;
        }
    }
}
