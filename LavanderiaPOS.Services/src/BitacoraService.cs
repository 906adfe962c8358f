/*
 * Writes one audit entry through the repository, stamped with the local time and the signed-in
 * user's id, or a null user id when nobody is signed in.
 */
using System;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;

namespace LavanderiaPOS.Services
{
    /// <summary>Registra acciones sensibles con el usuario actual.</summary>
    public class BitacoraService
    {
        private readonly IBitacoraRepository _repo;
        private readonly AppServices _app;
        public BitacoraService(IBitacoraRepository repo, AppServices app) { _repo = repo; _app = app; }

        /// <summary>
        /// Callers with no numeric entity id pass null; backups, for example, pass the file path as
        /// the reason instead.
        /// </summary>
        public void Registrar(string accion, string entidad = null, int? entidadId = null, string motivo = null)
        {
            _repo.Registrar(new Bitacora
            {
                UsuarioId = _app.UsuarioActual?.Id,
                Accion = accion,
                Entidad = entidad,
                EntidadId = entidadId,
                Motivo = motivo,
                Fecha = DateTime.Now
            });
        }
    }
}
