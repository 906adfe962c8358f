// Servicio de acceso (.../lavanderia-local-acceso/api/v1/, EmailAccessClient). Cada ruta recibe por POST un
// AccessContext en JSON y responde un AccessResponse; los errores traen Message.
//   email/start    {Email, Username, Business, Machine, KeyId, Timestamp} -> {RequestId, RetryAfterSeconds, Message}.
//                  El servicio envía al correo un código para confirmarlo como correo de recuperación del usuario.
//   email/confirm  {RequestId, Code, CodeHashes, Machine, KeyId, Timestamp} -> {Certificate}: Kind "correo", RequestId,
//                  AccountId (la cuenta de acceso que asigna el servicio), Email y los CodeHashes recibidos.
//   reset/start    {AccountId, Email, Username, Business, Machine, KeyId, Timestamp} -> {RequestId, RetryAfterSeconds,
//                  Message}. El servicio envía al correo el usuario y un código.
//   reset/confirm  {RequestId, Code, Machine, KeyId, Timestamp} -> {Credential}: el código es correcto; la credencial
//                  sirve una sola vez.
//   reset/receipt  {RequestId, Kind, Credential, AccountId, Email, Username, Machine, KeyId, Timestamp} -> {Certificate}:
//                  Kind "recibo", RequestId, AccountId, Email. Con Kind "correo" la credencial es la de reset/confirm;
//                  con Kind "emergencia" es el aviso de un cambio sin internet (RequestId = id del aviso, Credential =
//                  hash del código de emergencia usado, que debe estar en los CodeHashes de la cuenta) y el servicio
//                  avisa del cambio al correo.
// Lo que firma el servicio: Certificate es un SignedAccess {Text, Signature}; Text es el JSON de un AccessCertificate y
// Signature la firma RSA PKCS#1 v1.5 con SHA-256 de Text en UTF-8 (base64). Se comprueba con el módulo y el exponente
// (base64) que recibe el constructor o, para correr contra el servidor sustituto, con la llave pública (XML
// <RSAKeyValue>) del archivo que nombra LAVANDERIAPOS_NUBE_LLAVE. El certificado repite el KeyId enviado.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Dalrarel.Access;
using LavanderiaPOS.Core.Licensing;
using LavanderiaPOS.Data;

namespace LavanderiaPOS.Services
{
    /// <summary>
    /// Recuperación de la contraseña local por correo: el correo se verifica una vez con un código (y deja diez
    /// códigos de emergencia), y después un código enviado por el servicio de acceso, o uno de emergencia sin
    /// internet, autoriza elegir otra contraseña.
    /// </summary>
    public sealed class EmailAccessService
    {
        const string Columns = "SELECT id Id,usuario_id UserId,tipo Kind,contexto ContextJson,correo Email,credencial Credential,certificado Certificate,expira Expires,equipo Machine FROM accesos_solicitudes";
        readonly SqliteConnectionFactory factory;
        readonly OnlineLocalSession session;
        readonly OnlineLocalConfig config;
        readonly EmailAccessClient client;
        readonly string machine, modulus, exponent, keyId;

        public EmailAccessService(SqliteConnectionFactory factory, OnlineLocalAuth auth, OnlineLocalSession session,
            OnlineLocalConfig config, EmailAccessClient client, string machine, string modulus, string exponent, string keyId)
        {
            this.factory = factory;
            this.session = session;
            this.config = config;
            this.client = client;
            this.machine = machine;
            this.keyId = keyId;
            // For a run against the stand-in server its public key replaces the maker's.
            using (var rsa = LavanderiaPOS.Core.LlaveNube.Crear(modulus, exponent))
            {
                var key = rsa.ExportParameters(false);
                this.modulus = Convert.ToBase64String(key.Modulus);
                this.exponent = Convert.ToBase64String(key.Exponent);
            }
        }

        /// <summary>Active local users whose recovery e-mail is this address, with their certificate.</summary>
        public List<AccessAccount> Accounts(string email)
        {
            email = EmailReportService.NormalizeEmail(email);
            using (var c = factory.OpenConnection())
                return c.Query<AccessAccount>("SELECT a.usuario_id UserId,a.cuenta_id AccountId,a.certificado Certificate,a.aplazar_hasta DeferUntil,u.usuario Username,a.correo Email " +
                    "FROM accesos_correo a JOIN usuarios u ON u.id=a.usuario_id WHERE a.correo=@email AND u.activo=1 AND a.certificado IS NOT NULL ORDER BY u.usuario",
                    new { email }).AsList();
        }

        /// <summary>
        /// Asks the access service to e-mail a code for the user with this address. User id 0 means the only one.
        /// </summary>
        public async Task<AccessResponse> BeginReset(string email, int userId)
        {
            var matches = Accounts(email);
            var account = userId == 0 && matches.Count == 1 ? matches[0] : matches.FirstOrDefault(a => userId != 0 && a.UserId == userId);
            if (account == null)
                throw new InvalidOperationException(matches.Count == 0
                    ? "Ningún usuario de este equipo verificó ese correo. Usa un código de emergencia o la recuperación con ayuda del proveedor."
                    : "Selecciona el usuario que quieres recuperar.");
            Verified(account);
            var context = new AccessContext { AccountId = account.AccountId, Email = account.Email, Username = account.Username,
                Business = config.NegocioNombre, Machine = machine, KeyId = keyId, Timestamp = Now() };
            var response = await client.Send("reset/start", context).ConfigureAwait(false);
            Started(response);
            using (var c = factory.OpenConnection())
                Insert(c, null, response.RequestId, account.UserId, "restablecer", context, account.Email, Now() + 600);
            return response;
        }

        /// <summary>
        /// The access service checks the code and signs a receipt; only with that receipt does the local password
        /// change. The credential is kept with the request, so a retry after a failure does not need the code,
        /// which the service accepts only once.
        /// </summary>
        public async Task<AccessSaved> Reset(string requestId, string code, string password, string confirmation)
        {
            NewPassword(password, confirmation);
            var request = Request(requestId, "restablecer");
            var account = Account(request.UserId);
            if (request.Credential == null)
            {
                code = (code ?? "").Trim();
                if (code.Length == 0) throw new ArgumentException("Escribe el código de autorización que recibiste por correo.");
                var confirmed = await client.Send("reset/confirm", new AccessContext { RequestId = requestId, Code = code,
                    Machine = machine, KeyId = keyId, Timestamp = Now() }).ConfigureAwait(false);
                if (string.IsNullOrEmpty(confirmed.Credential)) throw new InvalidOperationException("El servicio de recuperación no confirmó el código.");
                request.Credential = confirmed.Credential;
                using (var c = factory.OpenConnection())
                    c.Execute("UPDATE accesos_solicitudes SET credencial=@Credential WHERE id=@Id", request);
            }
            var receipt = await client.Send("reset/receipt", new AccessContext { RequestId = requestId, Kind = "correo",
                Credential = request.Credential, AccountId = account.AccountId, Email = account.Email, Username = account.Username,
                Machine = machine, KeyId = keyId, Timestamp = Now() }).ConfigureAwait(false);
            Check(receipt.Certificate, "recibo", requestId, account.AccountId, account.Email);
            Change(account, password, "Contraseña restablecida por correo",
                (c, tx) => c.Execute("DELETE FROM accesos_solicitudes WHERE id=@Id", request, tx));
            return new AccessSaved { Username = account.Username };
        }

        /// <summary>
        /// Without internet: the emergency code must be one saved here and signed in the e-mail's certificate. It is
        /// spent, and a notice for the access service is queued for FlushNotifications.
        /// </summary>
        public AccessSaved ResetOffline(string emergencyCode, string password, string confirmation)
        {
            NewPassword(password, confirmation);
            var hash = AccessTokens.Hash(Normalize(emergencyCode));
            LocalAccessRequest saved;
            using (var c = factory.OpenConnection())
                saved = c.QueryFirstOrDefault<LocalAccessRequest>(Columns + " WHERE tipo='emergencia' AND credencial=@hash", new { hash });
            var account = saved == null ? null : Account(saved.UserId);
            if (account == null || Verified(account).CodeHashes?.Contains(hash) != true)
                throw new InvalidOperationException("El código de emergencia no es válido o ya se usó.");
            var notice = new AccessContext { RequestId = Guid.NewGuid().ToString("N"), Kind = "emergencia", Credential = hash,
                AccountId = account.AccountId, Email = account.Email, Username = account.Username, Machine = machine, KeyId = keyId, Timestamp = Now() };
            int left = 0;
            Change(account, password, "Contraseña restablecida con código de emergencia", (c, tx) =>
            {
                // The delete count keeps two uses of the same code from both succeeding.
                if (c.Execute("DELETE FROM accesos_solicitudes WHERE id=@Id", saved, tx) != 1)
                    throw new InvalidOperationException("El código de emergencia no es válido o ya se usó.");
                Insert(c, tx, notice.RequestId, account.UserId, "aviso", notice, account.Email, Now() + 30 * 86400);
                left = c.ExecuteScalar<int>("SELECT count(*) FROM accesos_solicitudes WHERE usuario_id=@UserId AND tipo='emergencia'", account, tx);
            });
            return new AccessSaved { Username = account.Username, NeedsNewEmailCode = left == 0 };
        }

        /// <summary>
        /// Drops expired requests and sends each queued notice; a notice is removed once the service signs its
        /// receipt. The first failure stops the pass, and the next tick tries again.
        /// </summary>
        public async Task FlushNotifications()
        {
            List<LocalAccessRequest> notices;
            using (var c = factory.OpenConnection())
            {
                c.Execute("DELETE FROM accesos_solicitudes WHERE expira<@now", new { now = Now() });
                notices = c.Query<LocalAccessRequest>(Columns + " WHERE tipo='aviso' ORDER BY rowid").AsList();
            }
            foreach (var notice in notices)
            {
                var context = notice.Context;
                var receipt = await client.Send("reset/receipt", context).ConfigureAwait(false);
                Check(receipt.Certificate, "recibo", notice.Id, context.AccountId, context.Email);
                using (var c = factory.OpenConnection())
                    c.Execute("DELETE FROM accesos_solicitudes WHERE id=@Id", notice);
            }
        }

        /// <summary>
        /// Asks the access service to e-mail a code that confirms this address for the signed-in user.
        /// </summary>
        public async Task<AccessResponse> BeginVerification(string email)
        {
            var user = session.UsuarioActual ?? throw new InvalidOperationException("Inicia sesión con el usuario que quieres proteger.");
            var context = new AccessContext { Email = EmailReportService.NormalizeEmail(email), Username = user.NombreUsuario,
                Business = config.NegocioNombre, Machine = machine, KeyId = keyId, Timestamp = Now() };
            var response = await client.Send("email/start", context).ConfigureAwait(false);
            Started(response);
            using (var c = factory.OpenConnection())
                Insert(c, null, response.RequestId, user.Id, "correo", context, context.Email, Now() + 600);
            return response;
        }

        /// <summary>
        /// Confirms the address with the e-mailed code. Saves the signed certificate and ten new emergency codes,
        /// which replace the previous ones; the codes are returned once, to be shown to the user.
        /// </summary>
        public async Task<AccessSaved> Verify(string requestId, string code)
        {
            var request = Request(requestId, "correo");
            var user = session.UsuarioActual;
            if (user == null || user.Id != request.UserId) throw new InvalidOperationException("La sesión cambió. Solicita otro código.");
            var codes = Enumerable.Range(0, 10).Select(_ => EmergencyCode()).ToArray();
            var hashes = codes.Select(x => AccessTokens.Hash(Normalize(x))).ToList();
            var reply = await client.Send("email/confirm", new AccessContext { RequestId = requestId, Code = (code ?? "").Trim(),
                CodeHashes = hashes, Machine = machine, KeyId = keyId, Timestamp = Now() }).ConfigureAwait(false);
            var certificate = Check(reply.Certificate, "correo", requestId, null, request.Email);
            if (string.IsNullOrEmpty(certificate.AccountId) || certificate.CodeHashes == null || !certificate.CodeHashes.SequenceEqual(hashes))
                throw new InvalidOperationException("La verificación no corresponde a esta solicitud. Tus accesos siguen sin cambios.");
            using (var c = factory.OpenConnection())
            using (var tx = c.BeginTransaction())
            {
                c.Execute("INSERT OR REPLACE INTO accesos_correo(usuario_id,cuenta_id,correo,certificado,aplazar_hasta) VALUES(@UserId,@account,@Email,@certificate,NULL)",
                    new { request.UserId, account = certificate.AccountId, request.Email, certificate = Text(reply.Certificate) }, tx);
                c.Execute("DELETE FROM accesos_solicitudes WHERE usuario_id=@UserId AND tipo IN ('correo','emergencia')", request, tx);
                foreach (var hash in hashes)
                    Insert(c, tx, Guid.NewGuid().ToString("N"), request.UserId, "emergencia", new AccessContext(), request.Email, long.MaxValue, hash);
                tx.Commit();
            }
            return new AccessSaved { Username = user.NombreUsuario, EmergencyCodes = codes };
        }

        static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        static string Text<T>(T value) { return Encoding.UTF8.GetString(WireJson.Encode(value)); }

        static void NewPassword(string password, string confirmation)
        {
            OnlineLocalAuth.ValidarPasswordNueva(password);
            if (password != confirmation) throw new ArgumentException("Las contraseñas no coinciden.");
        }

        static void Started(AccessResponse response)
        {
            if (!Guid.TryParseExact(response.RequestId, "N", out _))
                throw new InvalidOperationException("El servicio de recuperación no está disponible. Inténtalo más tarde.");
        }

        /// <summary>Emergency codes are compared without dashes, spaces or case.</summary>
        static string Normalize(string code)
        {
            return new string((code ?? "").Where(ch => ch != '-' && !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();
        }

        /// <summary>Forty random bits in base32 Crockford, for example 7K3Q-M9XD.</summary>
        static string EmergencyCode()
        {
            var bytes = new byte[5];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var text = Base32Crockford.Codificar(bytes);
            return text.Substring(0, 4) + "-" + text.Substring(4);
        }

        void Insert(IDbConnection c, IDbTransaction tx, string id, int userId, string kind, AccessContext context, string email, long expires, string credential = null)
        {
            c.Execute("INSERT INTO accesos_solicitudes(id,usuario_id,tipo,contexto,correo,credencial,expira,equipo) VALUES(@id,@userId,@kind,@context,@email,@credential,@expires,@machine)",
                new { id, userId, kind, context = Text(context), email, credential, expires, machine }, tx);
        }

        /// <summary>A request of this kind started on this computer and not expired.</summary>
        LocalAccessRequest Request(string id, string kind)
        {
            using (var c = factory.OpenConnection())
                return c.QueryFirstOrDefault<LocalAccessRequest>(Columns + " WHERE id=@id AND tipo=@kind AND expira>@now AND equipo=@machine",
                    new { id, kind, now = Now(), machine })
                    ?? throw new InvalidOperationException("La solicitud venció o se hizo en otro equipo. Solicita otro código.");
        }

        AccessAccount Account(int userId)
        {
            using (var c = factory.OpenConnection())
                return c.QueryFirstOrDefault<AccessAccount>("SELECT a.usuario_id UserId,a.cuenta_id AccountId,a.certificado Certificate,a.aplazar_hasta DeferUntil,u.usuario Username,a.correo Email " +
                    "FROM accesos_correo a JOIN usuarios u ON u.id=a.usuario_id WHERE a.usuario_id=@userId AND u.activo=1 AND a.certificado IS NOT NULL", new { userId })
                    ?? throw new InvalidOperationException("Este usuario no tiene un correo de recuperación verificado.");
        }

        /// <summary>The account's certificate, checked against the access service's key.</summary>
        AccessCertificate Verified(AccessAccount account)
        {
            SignedAccess document;
            try { document = WireJson.Decode<SignedAccess>(Encoding.UTF8.GetBytes(account.Certificate)); }
            catch (System.Runtime.Serialization.SerializationException) { document = null; }
            return Check(document, "correo", null, account.AccountId, account.Email);
        }

        AccessCertificate Check(SignedAccess document, string kind, string requestId, string accountId, string email)
        {
            var certificate = document != null && document.Verify(modulus, exponent) ? document.Read() : null;
            if (certificate == null || certificate.Kind != kind || certificate.KeyId != keyId || certificate.Email != email ||
                requestId != null && certificate.RequestId != requestId || accountId != null && certificate.AccountId != accountId)
                throw new InvalidOperationException("El servicio de acceso no firmó esta respuesta. Tus accesos siguen sin cambios.");
            return certificate;
        }

        /// <summary>The password change, the work that goes with it and its log entry, in one transaction.</summary>
        void Change(AccessAccount account, string password, string action, Action<IDbConnection, IDbTransaction> with)
        {
            PasswordHasher.CrearHash(password, out var hash, out var salt);
            using (var c = factory.OpenConnection())
            using (var tx = c.BeginTransaction())
            {
                if (c.Execute("UPDATE usuarios SET password_hash=@hash,salt=@salt WHERE id=@UserId AND activo=1", new { hash, salt, account.UserId }, tx) != 1)
                    throw new InvalidOperationException("El usuario ya no existe o está desactivado.");
                with(c, tx);
                c.Execute("INSERT INTO bitacora(usuario_id,accion,entidad,entidad_id,motivo,fecha) VALUES(NULL,@action,'usuarios',@UserId,@motivo,@fecha)",
                    new { action, account.UserId, motivo = "Cuenta: " + account.Username,
                        fecha = DateTime.Now.ToString(BaseRepository.DateFormat, CultureInfo.InvariantCulture) }, tx);
                tx.Commit();
            }
        }
    }
}
