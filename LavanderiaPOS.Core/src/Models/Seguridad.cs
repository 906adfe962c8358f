/*
 * Plain models for roles, permissions, users and the audit log. Usuario carries its role name and
 * permission keys next to its stored hash and salt, and it answers permission checks from that key
 * list alone.
 */
using System;
using System.Collections.Generic;

namespace LavanderiaPOS.Core.Models
{
    // ============================================================
    //  Seguridad y usuarios
    // ============================================================

    public class Rol
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Descripcion { get; set; }
        public bool EsSistema { get; set; }
    }

    public class Permiso
    {
        public int Id { get; set; }
        public string Clave { get; set; }
        public string Descripcion { get; set; }
    }

    public class Usuario
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string NombreUsuario { get; set; }
        public string PasswordHash { get; set; }
        public string Salt { get; set; }
        public int RolId { get; set; }
        public bool Activo { get; set; }
        public DateTime FechaCreacion { get; set; }
        public string RolNombre { get; set; }
        /// <summary>
        /// Starts empty, so TienePermiso returns false until the keys are filled in.
        /// </summary>
        public List<string> PermisosClaves { get; set; } = new List<string>();

        /// <summary>
        /// Uses an exact, case-sensitive match against the loaded keys. A null or empty list
        /// returns false.
        /// </summary>
        public bool TienePermiso(string clave)
        {
            return PermisosClaves != null && PermisosClaves.Contains(clave);
        }
    }

    public class Bitacora
    {
        public int Id { get; set; }
        public int? UsuarioId { get; set; }
        public string Accion { get; set; }
        public string Entidad { get; set; }
        public int? EntidadId { get; set; }
        public string Motivo { get; set; }
        public DateTime Fecha { get; set; }
    }
}
