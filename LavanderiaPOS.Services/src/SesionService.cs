using System;
using System.Collections.Generic;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;

namespace LavanderiaPOS.Services
{
    /// <summary>Inicio de sesión, permisos del usuario actual y administración de usuarios.</summary>
    public class SesionService
    {
        private readonly IUsuarioRepository _repo;
        private readonly AppServices _app;

        public SesionService(IUsuarioRepository repo, AppServices app)
        {
            _repo = repo;
            _app  = app;
        }

        /// <summary>
        /// Null when the user is unknown, inactive or the password is wrong, alike. On success the
        /// user becomes AppServices.UsuarioActual.
        /// </summary>
        public Usuario IniciarSesion(string usuario, string password)
        {
            var u = _repo.ObtenerPorUsuario(usuario);
            if (u == null || !u.Activo || !PasswordHasher.Verificar(password, u.Salt, u.PasswordHash)) return null;
            _app.UsuarioActual = u;
            return u;
        }

        /// <summary>Checked against the permissions loaded with UsuarioActual; false with nobody signed in.</summary>
        public bool TienePermiso(string clave) => _app.UsuarioActual?.TienePermiso(clave) == true;

        public void ExigirPermiso(string clave)
        {
            if (!TienePermiso(clave))
                throw new UnauthorizedAccessException("Su usuario no tiene permiso para realizar esta acción.");
        }

        public List<Usuario> ListarUsuarios() => _repo.Listar();
        public List<Rol> ListarRoles() => _repo.ListarRoles();

        public int CrearUsuario(string nombre, string usuario, string password, int rolId, bool activo)
        {
            ExigirPermiso("usuarios.crear");
            RecuperacionService.ValidarPassword(password);
            PasswordHasher.CrearHash(password, out var hash, out var salt);
            var u = new Usuario
            {
                Nombre        = nombre,
                NombreUsuario = usuario,
                PasswordHash  = hash,
                Salt          = salt,
                RolId         = rolId,
                Activo        = activo,
                FechaCreacion = DateTime.Now
            };
            int id = _repo.Crear(u);
            _app.BitacoraSrv.Registrar("Usuario creado", "usuarios", id, "Cuenta: " + usuario);
            return id;
        }

        /// <summary>
        /// A null password keeps the current one. The repository re-checks the acting user and
        /// writes the log entry in the same transaction.
        /// </summary>
        public void ActualizarUsuario(Usuario u, string passwordNueva)
        {
            ExigirPermiso("usuarios.crear");
            if (passwordNueva != null)
            {
                RecuperacionService.ValidarPassword(passwordNueva);
                PasswordHasher.CrearHash(passwordNueva, out var hash, out var salt);
                u.PasswordHash = hash;
                u.Salt         = salt;
            }
            _repo.ActualizarAdministrado(u, _app.UsuarioActual.Id, passwordNueva != null);
        }

        /// <summary>Activa o desactiva una cuenta; el resto de sus datos se conserva.</summary>
        public void CambiarEstadoUsuario(int id, bool activo)
        {
            ExigirPermiso("usuarios.crear");
            var u = _repo.ObtenerPorId(id);
            if (u == null) throw new InvalidOperationException("El usuario ya no existe. Actualice la lista.");
            u.Activo = activo;
            _repo.ActualizarAdministrado(u, _app.UsuarioActual.Id, false, true);
        }
    }
}
