// Stand-in for the maker's online services: access recovery by e-mail (the routes that EmailAccessService.cs lists).
// A user's recovery address is confirmed with a six-digit code written to the outbox; the service then keeps an
// access account with the hashes of its emergency codes, and signs with its own key each certificate and receipt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dalrarel.Access;

namespace ServidorNube
{
    public sealed partial class Estado
    {
        public List<CuentaAcceso> CuentasAcceso { get; set; } = new List<CuentaAcceso>();
        public List<SolicitudAcceso> SolicitudesAcceso { get; set; } = new List<SolicitudAcceso>();
    }

    /// <summary>El correo de recuperación de un usuario de un equipo; Avisos guarda "id:hash" de cada código de emergencia ya avisado.</summary>
    public sealed class CuentaAcceso { public string Id { get; set; } public string Email { get; set; } public string Username { get; set; } public string Machine { get; set; } public List<string> CodeHashes { get; set; } = new List<string>(); public List<string> Avisos { get; set; } = new List<string>(); }
    /// <summary>Tipo "correo" (email/start) o "restablecer" (reset/start); CredencialHash queda al aceptar el código de reset/confirm.</summary>
    public sealed class SolicitudAcceso { public string Id { get; set; } public string Tipo { get; set; } public string AccountId { get; set; } public string Email { get; set; } public string Username { get; set; } public string Machine { get; set; } public string CodigoHash { get; set; } public string CredencialHash { get; set; } public string VenceUtc { get; set; } public int Intentos { get; set; } }

    public sealed partial class Servidor
    {
        public const string Acceso = "lavanderia-local-acceso/api/v1/";

        [Ruta("POST", Acceso + "email/start")]
        private Respuesta VerificarCorreo(Solicitud s)
        {
            var datos = s.Leer<AccessContext>();
            string correo = (datos.Email ?? "").Trim().ToLowerInvariant();
            if (correo.IndexOf('@') <= 0) throw new ErrorNube(400, "Escribe un correo válido al que tengas acceso.");
            if (string.IsNullOrWhiteSpace(datos.Username)) throw new ErrorNube(400, "Falta el usuario que se protege con este correo.");
            var solicitud = new SolicitudAcceso { Id = Guid.NewGuid().ToString("N"), Tipo = "correo", Email = correo, Username = datos.Username, Machine = datos.Machine };
            string codigo = CodigoAcceso(solicitud);
            Buzon(correo, "Confirma tu correo de recuperación", "Tu código para proteger al usuario " + datos.Username + " de " + datos.Business + " es " + codigo + ". Vence en diez minutos.");
            return Respuesta.Json(new AccessResponse { RequestId = solicitud.Id, RetryAfterSeconds = 60, Message = "Enviamos un código de seis dígitos a " + correo + "." });
        }

        /// <summary>Con el código correcto asigna (o repite) la cuenta de acceso del usuario, que guarda los nuevos códigos de emergencia.</summary>
        [Ruta("POST", Acceso + "email/confirm")]
        private Respuesta ConfirmarCorreo(Solicitud s)
        {
            var datos = s.Leer<AccessContext>();
            var solicitud = SolicitudAccesoDe(datos, "correo");
            if (datos.CodeHashes == null || datos.CodeHashes.Count == 0) throw new ErrorNube(400, "Faltan los códigos de emergencia.");
            estado.SolicitudesAcceso.Remove(solicitud);
            var cuenta = estado.CuentasAcceso.FirstOrDefault(c => c.Email == solicitud.Email && c.Username == solicitud.Username && c.Machine == solicitud.Machine);
            if (cuenta == null) estado.CuentasAcceso.Add(cuenta = new CuentaAcceso { Id = Guid.NewGuid().ToString("N"), Email = solicitud.Email, Username = solicitud.Username, Machine = solicitud.Machine });
            cuenta.CodeHashes = datos.CodeHashes;
            return Respuesta.Json(new AccessResponse { Certificate = Firmar(new AccessCertificate { Kind = "correo", KeyId = datos.KeyId, RequestId = solicitud.Id,
                AccountId = cuenta.Id, Email = cuenta.Email, CodeHashes = cuenta.CodeHashes }) });
        }

        [Ruta("POST", Acceso + "reset/start")]
        private Respuesta IniciarRestablecer(Solicitud s)
        {
            var datos = s.Leer<AccessContext>();
            var cuenta = estado.CuentasAcceso.FirstOrDefault(c => c.Id == datos.AccountId && c.Email == datos.Email)
                ?? throw new ErrorNube(404, "Este correo ya no protege a ese usuario. Usa un código de emergencia o la recuperación con ayuda del proveedor.");
            var solicitud = new SolicitudAcceso { Id = Guid.NewGuid().ToString("N"), Tipo = "restablecer", AccountId = cuenta.Id, Email = cuenta.Email, Username = cuenta.Username, Machine = datos.Machine };
            string codigo = CodigoAcceso(solicitud);
            Buzon(cuenta.Email, "Recupera tu acceso", "Alguien pidió cambiar la contraseña del usuario " + cuenta.Username + " de " + datos.Business + ". Tu código de autorización es " + codigo + ". Vence en diez minutos; si no fuiste tú, ignora este correo.");
            return Respuesta.Json(new AccessResponse { RequestId = solicitud.Id, RetryAfterSeconds = 60, Message = "Enviamos el código a " + cuenta.Email + "." });
        }

        /// <summary>El código se acepta una sola vez; la credencial que entrega sirve para pedir el recibo, aun reintentándolo.</summary>
        [Ruta("POST", Acceso + "reset/confirm")]
        private Respuesta ConfirmarRestablecer(Solicitud s)
        {
            var solicitud = SolicitudAccesoDe(s.Leer<AccessContext>(), "restablecer");
            string credencial = NuevoToken();
            solicitud.CodigoHash = null;
            solicitud.CredencialHash = AccessTokens.Hash(credencial);
            return Respuesta.Json(new AccessResponse { RequestId = solicitud.Id, Credential = credencial });
        }

        /// <summary>
        /// Kind "correo": la credencial de reset/confirm. Kind "emergencia": el aviso de un cambio sin internet, con el
        /// hash de un código de emergencia de la cuenta, que así queda gastado; el mismo aviso repetido recibe otra vez su recibo.
        /// </summary>
        [Ruta("POST", Acceso + "reset/receipt")]
        private Respuesta Recibo(Solicitud s)
        {
            var datos = s.Leer<AccessContext>();
            var cuenta = estado.CuentasAcceso.FirstOrDefault(c => c.Id == datos.AccountId && c.Email == datos.Email)
                ?? throw new ErrorNube(404, "La cuenta de acceso no existe.");
            if (datos.Kind == "correo")
            {
                var solicitud = estado.SolicitudesAcceso.FirstOrDefault(x => x.Id == datos.RequestId && x.Tipo == "restablecer" && x.AccountId == cuenta.Id && !Vencido(x.VenceUtc));
                if (solicitud?.CredencialHash == null || datos.Credential == null || AccessTokens.Hash(datos.Credential) != solicitud.CredencialHash)
                    throw new ErrorNube(403, "La autorización venció o no es válida. Solicita otro código.");
            }
            else if (datos.Kind == "emergencia")
            {
                string aviso = datos.RequestId + ":" + datos.Credential;
                if (!cuenta.Avisos.Contains(aviso))
                {
                    if (datos.RequestId == null || !cuenta.CodeHashes.Remove(datos.Credential)) throw new ErrorNube(403, "El código de emergencia no pertenece a esta cuenta o ya se usó.");
                    cuenta.Avisos.Add(aviso);
                    Buzon(cuenta.Email, "Se cambió tu contraseña", "La contraseña del usuario " + cuenta.Username + " se cambió con un código de emergencia en el equipo " + datos.Machine + ". Te quedan " + cuenta.CodeHashes.Count + " códigos de emergencia.");
                }
            }
            else throw new ErrorNube(400, "Tipo de recibo inválido.");
            return Respuesta.Json(new AccessResponse { RequestId = datos.RequestId, Certificate = Firmar(new AccessCertificate { Kind = "recibo", KeyId = datos.KeyId,
                RequestId = datos.RequestId, AccountId = cuenta.Id, Email = cuenta.Email }) });
        }

        /// <summary>Guarda la solicitud con un código nuevo de seis dígitos, vigente diez minutos, y lo devuelve para el correo.</summary>
        private string CodigoAcceso(SolicitudAcceso solicitud)
        {
            string codigo = SeisDigitos();
            solicitud.CodigoHash = AccessTokens.Hash(solicitud.Id + codigo);
            solicitud.VenceUtc = Dentro(TimeSpan.FromMinutes(10));
            estado.SolicitudesAcceso.RemoveAll(x => Vencido(x.VenceUtc));
            estado.SolicitudesAcceso.Add(solicitud);
            return codigo;
        }

        /// <summary>La solicitud vigente del tipo, hecha en el mismo equipo, cuyo código es el recibido; cinco intentos fallidos la anulan.</summary>
        private SolicitudAcceso SolicitudAccesoDe(AccessContext datos, string tipo)
        {
            var solicitud = estado.SolicitudesAcceso.FirstOrDefault(x => x.Id == datos.RequestId && x.Tipo == tipo && x.Machine == datos.Machine && x.CodigoHash != null && !Vencido(x.VenceUtc))
                ?? throw new ErrorNube(410, "El código venció o ya se usó. Solicita uno nuevo.");
            if (AccessTokens.Hash(solicitud.Id + (datos.Code ?? "").Trim()) != solicitud.CodigoHash)
            {
                if (++solicitud.Intentos >= 5) estado.SolicitudesAcceso.Remove(solicitud);
                throw new ErrorNube(400, "El código no es correcto. Revisa los seis números del correo más reciente.");
            }
            return solicitud;
        }

        /// <summary>Text es el JSON del certificado y Signature su firma RSA PKCS#1 v1.5 con SHA-256, con la llave del servidor.</summary>
        private SignedAccess Firmar(AccessCertificate certificado)
        {
            string texto = Encoding.UTF8.GetString(WireJson.Encode(certificado));
            return new SignedAccess { Text = texto, Signature = Convert.ToBase64String(llave.SignData(Encoding.UTF8.GetBytes(texto), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
        }

        private static string SeisDigitos()
        {
            var bytes = new byte[4];
            using (var azar = RandomNumberGenerator.Create()) azar.GetBytes(bytes);
            return (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6");
        }
    }
}
