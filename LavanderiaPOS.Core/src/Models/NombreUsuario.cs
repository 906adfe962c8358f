using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LavanderiaPOS.Core.Models
{
    /// <summary>
    /// Reglas del nombre de inicio de sesión. Dos nombres que sólo difieren en mayúsculas o en
    /// espacios de los extremos tienen la misma <see cref="Clave"/> y se consideran el mismo.
    /// </summary>
    public static class NombreUsuario
    {
        /// <summary>El nombre tal como se guarda: sin espacios en los extremos.</summary>
        public static string Limpiar(string nombre)
        {
            return (nombre ?? "").Trim();
        }

        /// <summary>La clave para comparar nombres sin distinguir mayúsculas ni espacios de los extremos.</summary>
        public static string Clave(string nombre)
        {
            return Limpiar(nombre).Normalize(NormalizationForm.FormC).ToUpperInvariant();
        }

        /// <summary>
        /// Busca primero el nombre exacto; si no lo hay, la única cuenta con la misma clave.
        /// Si varias cuentas comparten la clave, devuelve null y hay que escribir el nombre exacto.
        /// </summary>
        public static Usuario Buscar(List<Usuario> usuarios, string nombre)
        {
            string limpio = Limpiar(nombre);
            if (limpio.Length == 0) return null;
            var exacto = usuarios.FirstOrDefault(u => string.Equals(u.NombreUsuario, limpio, StringComparison.Ordinal));
            if (exacto != null) return exacto;
            string clave = Clave(limpio);
            var parecidos = usuarios.Where(u => Clave(u.NombreUsuario) == clave).ToList();
            return parecidos.Count == 1 ? parecidos[0] : null;
        }

        /// <summary>Falla si el nombre está vacío o ya lo usa otra cuenta (distinta de <paramref name="excluirId"/>).</summary>
        public static void ValidarDisponible(List<Usuario> usuarios, string nombre, int excluirId)
        {
            if (Limpiar(nombre).Length == 0) throw new ArgumentException("Capture el nombre de usuario.");
            string clave = Clave(nombre);
            if (usuarios.Any(u => u.Id != excluirId && Clave(u.NombreUsuario) == clave))
                throw new InvalidOperationException("Ya existe una cuenta con el usuario \"" + Limpiar(nombre) + "\".");
        }
    }
}
