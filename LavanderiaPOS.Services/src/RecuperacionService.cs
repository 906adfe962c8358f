using System;
using System.Security.Cryptography;
using System.Text;
using LavanderiaPOS.Core.Licensing;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;
using LavanderiaPOS.Services.Licensing;

namespace LavanderiaPOS.Services
{
    /// <summary>
    /// Recuperación de contraseña con ayuda de soporte. El equipo arma un código de solicitud
    /// (usuario, fecha y equipo); soporte lo firma con la llave del fabricante y devuelve la
    /// autorización: la misma solicitud seguida de la firma P-256. Aquí sólo está la llave
    /// pública, así que nadie más puede autorizar un cambio.
    ///
    /// Solicitud (base32 Crockford, en grupos de cinco):
    ///   1 byte  versión, hoy 1 (las claves de licencia llevan 2 y no pasan por solicitud)
    ///   4 bytes segundos desde el 1 de enero de 2020 (UTC)
    ///  13 bytes equipo, empacado (ver <see cref="EquipoCompacto"/>)
    ///   resto   usuario en UTF-8
    /// </summary>
    public class RecuperacionService
    {
        private const byte Version = 1;
        private const int Cabecera = 1 + 4 + EquipoCompacto.Bytes; // 18
        private const int BytesFirma = 64;
        private const string ClaveSolicitud = "recuperacion.solicitud";
        private static readonly DateTime Epoca = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>La pantalla anuncia siete días de vigencia.</summary>
        private static readonly TimeSpan Vigencia = TimeSpan.FromDays(7);

        private readonly IUsuarioRepository _usuarios;
        private readonly IConfiguracionRepository _config;
        private readonly BitacoraService _bitacora;

        public RecuperacionService(IUsuarioRepository usuarios, IConfiguracionRepository config, BitacoraService bitacora)
        {
            _usuarios = usuarios;
            _config   = config;
            _bitacora = bitacora;
        }

        /// <summary>Reglas de una contraseña nueva: al menos 4 caracteres.</summary>
        public static void ValidarPassword(string password)
        {
            if (password == null || password.Length < 4)
                throw new ArgumentException("La contraseña debe tener al menos 4 caracteres.");
        }

        /// <summary>El código pendiente de este equipo, o null si no hay uno vigente.</summary>
        public string SolicitudActiva()
        {
            var codigo = _config.LeerEstado(ClaveSolicitud);
            return Activa(Base32Crockford.Decodificar(codigo)) != null ? codigo : null;
        }

        /// <summary>
        /// Genera y guarda el código para soporte; reemplaza cualquier solicitud anterior.
        /// </summary>
        public string CrearSolicitud(string usuario)
        {
            var u = _usuarios.ObtenerPorUsuario(usuario);
            if (u == null || !u.Activo)
                throw new InvalidOperationException("No existe una cuenta activa con ese usuario. Revise cómo lo escribió.");
            var codigo = Codificar(new SolicitudRecuperacion
            {
                Usuario  = u.NombreUsuario,
                FechaUtc = DateTime.UtcNow,
                Equipo   = EquipoCompacto.Empacar(MachineFingerprint.CodigoEquipo())
            });
            _config.GuardarEstado(ClaveSolicitud, codigo);
            _bitacora.Registrar("Solicitud de recuperación de contraseña", "usuarios", u.Id, "Cuenta: " + u.NombreUsuario);
            return codigo;
        }

        /// <summary>
        /// Cambia la contraseña del usuario de la solicitud vigente si la autorización es esa
        /// solicitud firmada por soporte. Cada autorización sirve una sola vez.
        /// </summary>
        public Usuario Restablecer(string autorizacion, string nuevaPassword)
        {
            ValidarPassword(nuevaPassword);
            byte[] pedida = Base32Crockford.Decodificar(_config.LeerEstado(ClaveSolicitud));
            var solicitud = Activa(pedida);
            if (solicitud == null)
                throw new InvalidOperationException("No hay una solicitud vigente en este equipo. Genere un código nuevo y compártalo con soporte.");

            byte[] todo = Base32Crockford.Decodificar(autorizacion);
            if (todo == null || todo.Length != pedida.Length + BytesFirma || !FirmadaPorSoporte(todo, pedida))
                throw new InvalidOperationException("La autorización no es válida para esta solicitud. Revise que la haya copiado completa.");

            var u = _usuarios.ObtenerPorUsuario(solicitud.Usuario);
            if (u == null || !u.Activo) throw new InvalidOperationException("El usuario ya no existe o está desactivado.");
            PasswordHasher.CrearHash(nuevaPassword, out var hash, out var salt);
            u.PasswordHash = hash;
            u.Salt = salt;
            _usuarios.Actualizar(u);
            _config.GuardarEstado(ClaveSolicitud, "");
            _bitacora.Registrar("Contraseña restablecida con autorización de soporte", "usuarios", u.Id, "Cuenta: " + u.NombreUsuario);
            return u;
        }

        /// <summary>
        /// The request, when it is well formed, younger than seven days and made on this computer.
        /// </summary>
        private static SolicitudRecuperacion Activa(byte[] b)
        {
            if (b == null || b.Length <= Cabecera || b[0] != Version) return null;
            uint segundos = (uint)(b[1] << 24 | b[2] << 16 | b[3] << 8 | b[4]);
            var equipo = new byte[EquipoCompacto.Bytes];
            Buffer.BlockCopy(b, 5, equipo, 0, EquipoCompacto.Bytes);
            var s = new SolicitudRecuperacion
            {
                Usuario  = Encoding.UTF8.GetString(b, Cabecera, b.Length - Cabecera),
                FechaUtc = Epoca.AddSeconds(segundos),
                Equipo   = equipo
            };
            if (DateTime.UtcNow - s.FechaUtc > Vigencia) return null;
            return EquipoCompacto.Coincide(s.Equipo, MachineFingerprint.CodigoEquipo()) ? s : null;
        }

        private static string Codificar(SolicitudRecuperacion s)
        {
            byte[] usuario = Encoding.UTF8.GetBytes(s.Usuario);
            uint segundos = (uint)(s.FechaUtc - Epoca).TotalSeconds;
            var b = new byte[Cabecera + usuario.Length];
            b[0] = Version;
            b[1] = (byte)(segundos >> 24); b[2] = (byte)(segundos >> 16); b[3] = (byte)(segundos >> 8); b[4] = (byte)segundos;
            Buffer.BlockCopy(s.Equipo, 0, b, 5, EquipoCompacto.Bytes);
            Buffer.BlockCopy(usuario, 0, b, Cabecera, usuario.Length);
            return Base32Crockford.Agrupar(Base32Crockford.Codificar(b), 5);
        }

        /// <summary>
        /// The authorization must begin with exactly the pending request, and the 64 bytes after
        /// it must be the maker's signature over it. Any failure, ECDSA included, refuses.
        /// </summary>
        private static bool FirmadaPorSoporte(byte[] autorizacion, byte[] solicitud)
        {
            for (int i = 0; i < solicitud.Length; i++)
                if (autorizacion[i] != solicitud[i]) return false;
            var firma = new byte[BytesFirma];
            Buffer.BlockCopy(autorizacion, solicitud.Length, firma, 0, BytesFirma);
            try
            {
                using (var ecdsa = ECDsa.Create())
                {
                    ecdsa.ImportParameters(LicenseService.PublicaEc());
                    return ecdsa.VerifyData(solicitud, firma, HashAlgorithmName.SHA256);
                }
            }
            catch { return false; }
        }
    }
}
