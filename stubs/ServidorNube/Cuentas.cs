// Stand-in for the maker's online services: the shared account (register, sign in and reset, each confirmed with
// a six-digit code written to the outbox), owner tokens, branches, the link of a main computer and its device token.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Dalrarel.Access;
using Dalrarel.Access.Backups;

namespace ServidorNube
{
    public sealed partial class Estado
    {
        public List<Cuenta> Cuentas { get; set; } = new List<Cuenta>();
        public List<Operacion> Operaciones { get; set; } = new List<Operacion>();
        public List<Sesion> Sesiones { get; set; } = new List<Sesion>();
        public List<Sucursal> Sucursales { get; set; } = new List<Sucursal>();
        public List<Equipo> Equipos { get; set; } = new List<Equipo>();
    }

    public sealed class Cuenta { public string Id { get; set; } public string Email { get; set; } public string Sal { get; set; } public string Clave { get; set; } }
    /// <summary>Una solicitud de código: register, login o reset; Clave es la contraseña nueva de register y reset.</summary>
    public sealed class Operacion { public string Id { get; set; } public string Accion { get; set; } public string Email { get; set; } public string Sal { get; set; } public string Clave { get; set; } public string CodigoHash { get; set; } public string VenceUtc { get; set; } public int Intentos { get; set; } }
    /// <summary>Token de dueño: lo entrega shared/account/confirm.</summary>
    public sealed class Sesion { public string TokenHash { get; set; } public string AccountId { get; set; } public string VenceUtc { get; set; } }
    public sealed class Sucursal { public string AccountId { get; set; } public CloudBranch Datos { get; set; } public string ReportClient { get; set; } }
    /// <summary>La principal autorizada de una sucursal; su token es el de respaldos, resúmenes, inventario y traspasos.</summary>
    public sealed class Equipo { public string Id { get; set; } public string AccountId { get; set; } public string BranchId { get; set; } public string Machine { get; set; } public string TokenHash { get; set; } public bool Revocado { get; set; } }

    public sealed partial class Servidor
    {
        public const string Respaldos = "lavanderia-local-respaldos/api/v1/";

        [Ruta("POST", Respaldos + "shared/account/register")]
        [Ruta("POST", Respaldos + "shared/account/login")]
        [Ruta("POST", Respaldos + "shared/account/reset")]
        private Respuesta SolicitarCodigo(Solicitud s)
        {
            string accion = s.Ruta.Substring(s.Ruta.LastIndexOf('/') + 1);
            var datos = s.Leer<CloudAuthRequest>();
            string correo = (datos.Email ?? "").Trim().ToLowerInvariant(), clave = accion == "reset" ? datos.NewPassword : datos.Password;
            if (correo.IndexOf('@') <= 0) throw new ErrorNube(400, "Escribe un correo válido al que tengas acceso.");
            if (clave == null || clave.Length < 12 || clave.Length > 128) throw new ErrorNube(400, "La contraseña debe tener de 12 a 128 caracteres.");
            var cuenta = estado.Cuentas.FirstOrDefault(c => c.Email == correo);
            if (accion == "register" && cuenta != null) throw new ErrorNube(409, "Ya existe una cuenta con este correo. Elige Iniciar sesión o Recuperar contraseña.");
            if (accion == "reset" && cuenta == null) throw new ErrorNube(404, "No existe una cuenta con este correo. Elige Crear cuenta.");
            if (accion == "login" && (cuenta == null || Derivar(clave, cuenta.Sal) != cuenta.Clave)) throw new ErrorNube(401, "El correo o la contraseña no son correctos.");
            var codigo = new byte[4];
            using (var azar = RandomNumberGenerator.Create()) azar.GetBytes(codigo);
            string texto = (BitConverter.ToUInt32(codigo, 0) % 1000000).ToString("D6");
            var operacion = new Operacion { Id = Guid.NewGuid().ToString("N"), Accion = accion, Email = correo, VenceUtc = Dentro(TimeSpan.FromMinutes(10)) };
            operacion.CodigoHash = AccessTokens.Hash(operacion.Id + texto);
            if (accion != "login") { operacion.Sal = NuevoToken(); operacion.Clave = Derivar(clave, operacion.Sal); }
            estado.Operaciones.RemoveAll(o => Vencido(o.VenceUtc));
            estado.Operaciones.Add(operacion);
            Buzon(correo, "Tu código de Mi Lavandería", "Tu código para " + (accion == "register" ? "crear tu cuenta" : accion == "reset" ? "cambiar tu contraseña" : "iniciar sesión") + " es " + texto + ". Vence en diez minutos.");
            return Respuesta.Json(new CloudReply { State = "challenge-requested", OperationId = operacion.Id, Message = "Enviamos un código de seis dígitos a " + correo + "." });
        }

        [Ruta("POST", Respaldos + "shared/account/confirm")]
        private Respuesta Confirmar(Solicitud s)
        {
            var datos = s.Leer<CloudAuthRequest>();
            var operacion = estado.Operaciones.FirstOrDefault(o => o.Id == datos.OperationId && !Vencido(o.VenceUtc))
                ?? throw new ErrorNube(410, "El código venció o ya se usó. Solicita uno nuevo.");
            if (AccessTokens.Hash(operacion.Id + datos.Code) != operacion.CodigoHash)
            {
                // Cinco intentos fallidos anulan el código.
                if (++operacion.Intentos >= 5) estado.Operaciones.Remove(operacion);
                throw new ErrorNube(400, "El código no es correcto. Revisa los seis números del correo más reciente.");
            }
            estado.Operaciones.Remove(operacion);
            var cuenta = estado.Cuentas.FirstOrDefault(c => c.Email == operacion.Email);
            if (operacion.Accion == "register")
            {
                if (cuenta != null) throw new ErrorNube(409, "Ya existe una cuenta con este correo. Elige Iniciar sesión.");
                estado.Cuentas.Add(cuenta = new Cuenta { Id = Guid.NewGuid().ToString("N"), Email = operacion.Email });
            }
            if (cuenta == null) throw new ErrorNube(404, "No existe una cuenta con este correo.");
            if (operacion.Accion != "login")
            {
                cuenta.Sal = operacion.Sal; cuenta.Clave = operacion.Clave;
                // Cambiar la contraseña retira las sesiones y las autorizaciones de los equipos de la cuenta.
                estado.Sesiones.RemoveAll(x => x.AccountId == cuenta.Id);
                foreach (var equipo in estado.Equipos.Where(e => e.AccountId == cuenta.Id)) equipo.Revocado = true;
            }
            string token = NuevoToken();
            estado.Sesiones.RemoveAll(x => Vencido(x.VenceUtc));
            estado.Sesiones.Add(new Sesion { TokenHash = AccessTokens.Hash(token), AccountId = cuenta.Id, VenceUtc = Dentro(TimeSpan.FromHours(12)) });
            return Respuesta.Json(new CloudReply { State = "verified", Email = cuenta.Email, Token = token, AccountId = cuenta.Id });
        }

        [Ruta("GET", Respaldos + "branches")]
        private Respuesta Sucursales(Solicitud s)
        {
            var cuenta = Dueno(s);
            return Respuesta.Json(new CloudReply { AccountId = cuenta.Id, Branches = estado.Sucursales.Where(x => x.AccountId == cuenta.Id).Select(x => x.Datos).ToList() });
        }

        /// <summary>
        /// Sin BranchId crea la sucursal (y sin BusinessId también su negocio); con BranchId y ReplacePrimary esta
        /// computadora reemplaza a la principal anterior, cuyo token deja de valer.
        /// </summary>
        [Ruta("POST", Respaldos + "branches/link")]
        private Respuesta Vincular(Solicitud s)
        {
            var cuenta = Dueno(s);
            var datos = s.Leer<CloudLinkRequest>();
            if (!Guid.TryParseExact(datos.DatabaseId, "N", out _)) throw new ErrorNube(400, "Identificador de base inválido.");
            Sucursal sucursal;
            if (datos.BranchId == null)
            {
                var otra = estado.Sucursales.FirstOrDefault(x => x.AccountId == cuenta.Id && x.Datos.DatabaseId == datos.DatabaseId);
                if (otra != null) throw new ErrorNube(409, "Esta base ya es la sucursal " + otra.Datos.Name + ". Elígela para autorizar esta computadora.");
                if (string.IsNullOrWhiteSpace(datos.Branch)) throw new ErrorNube(400, "Escribe el nombre de la sucursal.");
                string negocio;
                if (datos.BusinessId == null)
                {
                    if (string.IsNullOrWhiteSpace(datos.Business)) throw new ErrorNube(400, "Escribe el nombre del negocio.");
                    negocio = datos.Business.Trim();
                }
                else negocio = estado.Sucursales.FirstOrDefault(x => x.AccountId == cuenta.Id && x.Datos.BusinessId == datos.BusinessId)?.Datos.Business
                    ?? throw new ErrorNube(404, "El negocio elegido no existe en esta cuenta.");
                sucursal = new Sucursal { AccountId = cuenta.Id, Datos = new CloudBranch { Id = Guid.NewGuid().ToString("N"), Name = datos.Branch.Trim(), Business = negocio,
                    BusinessId = datos.BusinessId ?? Guid.NewGuid().ToString("N"), DatabaseId = datos.DatabaseId, Generation = 1 } };
                estado.Sucursales.Add(sucursal);
            }
            else
            {
                sucursal = SucursalDe(cuenta, datos.BranchId);
                if (sucursal.Datos.DatabaseId != datos.DatabaseId) throw new ErrorNube(409, "La sucursal elegida tiene otra base.");
                if (!datos.ReplacePrimary) throw new ErrorNube(409, "La sucursal ya tiene una principal. Confirma que esta computadora la reemplaza.");
                foreach (var anterior in estado.Equipos.Where(e => e.BranchId == sucursal.Datos.Id)) anterior.Revocado = true;
                sucursal.Datos.Generation++;
            }
            if (datos.ReportProof != null) sucursal.ReportClient = datos.ReportProof.ClientId;
            string token = NuevoToken();
            var equipo = new Equipo { Id = Guid.NewGuid().ToString("N"), AccountId = cuenta.Id, BranchId = sucursal.Datos.Id, Machine = datos.Machine, TokenHash = AccessTokens.Hash(token) };
            estado.Equipos.Add(equipo);
            return Respuesta.Json(new CloudReply { State = "linked", AccountId = cuenta.Id, Branch = sucursal.Datos, DeviceToken = token, DeviceId = equipo.Id });
        }

        [Ruta("GET", Respaldos + "device")]
        private Respuesta Dispositivo(Solicitud s)
        {
            var equipo = EquipoDe(s);
            return Respuesta.Json(new CloudReply { AccountId = equipo.AccountId, DeviceId = equipo.Id, Branch = SucursalDe(equipo).Datos });
        }

        /// <summary>La principal liga a su sucursal el cliente de informes que firmó la prueba.</summary>
        [Ruta("POST", Respaldos + "device/reports")]
        private Respuesta InformesDelDispositivo(Solicitud s)
        {
            var equipo = EquipoDe(s);
            var prueba = s.Leer<CloudLinkRequest>().ReportProof ?? throw new ErrorNube(400, "Falta la prueba de informes.");
            SucursalDe(equipo).ReportClient = prueba.ClientId;
            return Respuesta.Json(new CloudReply { State = "linked", AccountId = equipo.AccountId, DeviceId = equipo.Id });
        }

        /// <summary>La cuenta del token de dueño, o 401.</summary>
        private Cuenta Dueno(Solicitud s)
        {
            string hash = s.Token == null ? null : AccessTokens.Hash(s.Token);
            var sesion = estado.Sesiones.FirstOrDefault(x => x.TokenHash == hash && !Vencido(x.VenceUtc))
                ?? throw new ErrorNube(401, "Tu sesión de la cuenta compartida venció. Inicia sesión de nuevo con tu correo.");
            return estado.Cuentas.First(c => c.Id == sesion.AccountId);
        }

        /// <summary>El equipo del token de dispositivo: 401 si no existe, 403 si otra computadora lo reemplazó.</summary>
        private Equipo EquipoDe(Solicitud s)
        {
            string hash = s.Token == null ? null : AccessTokens.Hash(s.Token);
            var equipo = estado.Equipos.FirstOrDefault(e => e.TokenHash == hash)
                ?? throw new ErrorNube(401, "Autoriza esta computadora como principal de su sucursal desde Cuenta y nube.");
            if (equipo.Revocado) throw new ErrorNube(403, "Esta computadora ya no es la principal autorizada de su sucursal. Vuelve a autorizarla desde Cuenta y nube.");
            return equipo;
        }

        private Sucursal SucursalDe(Cuenta cuenta, string id) =>
            estado.Sucursales.FirstOrDefault(x => x.AccountId == cuenta.Id && x.Datos.Id == id) ?? throw new ErrorNube(404, "La sucursal no existe en esta cuenta.");

        private Sucursal SucursalDe(Equipo equipo) => estado.Sucursales.First(x => x.Datos.Id == equipo.BranchId);

        private static string Derivar(string clave, string sal)
        {
            using (var kdf = new Rfc2898DeriveBytes(clave, System.Text.Encoding.UTF8.GetBytes(sal), 100000, HashAlgorithmName.SHA256))
                return Convert.ToBase64String(kdf.GetBytes(32));
        }
    }
}
