/*
 * Serves reception over TLS on Wire.Port so linked registers can receive goods remotely, and
 * provides the matching client and encrypted local storage. ServidorRecepcion admits up to 12
 * concurrent connections and reads one Request from each. Under one lock it handles pairing with a
 * short-lived code from Vinculo, device-token checks, and login sessions, then forwards the
 * request to RecepcionCompartidaService. Client opens a new connection per request, accepts only a
 * server certificate whose hash matches the pin from the link, and remembers the session token
 * from login. EstadoRecepcion keeps values encrypted for the current Windows user in a folder
 * beside the default database, including the server's self-signed certificate.
 */
using Dapper;
using LavanderiaPOS.Core.Models;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace LavanderiaPOS.Services.RecepcionRed
{
    /// <summary>
    /// Every request after the version check runs inside the gate lock, so requests from all
    /// registers are handled one at a time, database work included.
    /// </summary>
    public sealed class ServidorRecepcion : IDisposable
    {
        private readonly AppServices app;
        private readonly RecepcionCompartidaService recepciones;
        private readonly X509Certificate2 cert; private readonly TcpListener listener;
        private readonly object gate = new object();
        /// <summary>
        /// Holds two kinds of entry: session tokens mapped to their device and user, and
        /// "login:&lt;device&gt;" keys whose Sesion has a null Equipo and only an expiry, used to
        /// slow down repeated failed logins.
        /// </summary>
        private readonly Dictionary<string, Sesion> sesiones = new Dictionary<string, Sesion>();
        /// <summary>
        /// A connection that arrives when all 12 slots are taken is closed at once instead of
        /// waiting.
        /// </summary>
        private readonly SemaphoreSlim cupos = new SemaphoreSlim(12, 12);
        /// <summary>
        /// State of the current pairing code: the code itself, failed-plus-successful attempts, and
        /// its UTC expiry; guarded by gate.
        /// </summary>
        private string codigo; private int intentos; private DateTime vence;
        /// <summary>
        /// Volatile so the accept loop, which reads it outside the lock, sees Dispose.
        /// </summary>
        private volatile bool cerrado;
        public ServidorRecepcion(AppServices app, IPAddress address = null)
        {
            this.app = app; recepciones = new RecepcionCompartidaService(app);
            cert = EstadoRecepcion.Certificado();
            listener = new TcpListener(address ?? IPAddress.Any, Wire.Port);
            // If listening fails, the certificate already loaded is disposed before the error is
            // rethrown; 20 is the pending-connection backlog.
            try { listener.Start(20); } catch { cert.Dispose(); throw; }
            Task.Run(Aceptar);
        }
        /// <summary>
        /// Validates the host with Uri.CheckHostName, then issues a new code valid for 5 minutes
        /// and resets the attempt count, replacing any earlier code. It returns the base64 of an
        /// encoded link carrying the host, a hash of the certificate bytes as the pin, and the
        /// code.
        /// </summary>
        public string Vinculo(string host)
        {
            host = (host ?? "").Trim();
            if (Uri.CheckHostName(host) == UriHostNameType.Unknown) throw new ArgumentException("Escribe el nombre del equipo principal o una dirección IP.");
            lock (gate)
            {
                codigo = Wire.RandomToken(); vence = DateTime.UtcNow.AddMinutes(5); intentos = 0;
                return Convert.ToBase64String(Wire.Encode(new VinculoRecepcion { Host = host, Pin = Wire.Hash(cert.RawData), Codigo = codigo, Producto = "lavanderia-pos" }));
            }
        }
        public List<EquipoRecepcion> Equipos() { using (var c = app.Factory.OpenConnection()) return c.Query<EquipoRecepcion>("SELECT equipo AS Id, nombre AS Nombre FROM recepcion_equipos WHERE revocado=0 ORDER BY nombre").AsList(); }
        /// <summary>
        /// Marks the device revoked and drops its sessions under the same lock, so a request
        /// already waiting for the lock fails ValidarCaja.
        /// </summary>
        public void Revocar(string equipo) { lock (gate) { using (var c = app.Factory.OpenConnection()) c.Execute("UPDATE recepcion_equipos SET revocado=1 WHERE equipo=@equipo", new { equipo }); foreach (var s in sesiones.Where(x => x.Value.Equipo == equipo).Select(x => x.Key).ToArray()) sesiones.Remove(s); } }
        private async Task Aceptar()
        {
            while (!cerrado)
            {
                TcpClient cliente;
                try { cliente = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (SocketException) when (cerrado) { break; }
                catch (ObjectDisposedException) { break; }
                // Wait(0) never blocks; a slot taken here is given back in Atender's finally.
                if (!cupos.Wait(0)) { cliente.Close(); continue; }
                _ = Task.Run(() => { Atender(cliente); });
            }
        }
        /// <summary>
        /// Handles exactly one request per connection with 11-second read and write timeouts, TLS
        /// 1.2 and no client certificate. Transport failures end the connection silently, but the
        /// slot is always released.
        /// </summary>
        private void Atender(TcpClient cliente)
        {
            try
            {
                using (cliente)
                using (var ssl = new SslStream(cliente.GetStream()))
                {
                    ssl.ReadTimeout = ssl.WriteTimeout = 11000;
                    ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                    Wire.Write(ssl, Ejecutar(Wire.Read<Request>(ssl)));
                }
            }
            catch (IOException) { }
            catch (AuthenticationException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            finally { cupos.Release(); }
        }
        /// <summary>
        /// Checks protocol version 1 and the product name before taking the lock. Pairing is
        /// handled before the device check because an unpaired device has no token yet. Login and
        /// logout need a valid device token, and every other action also needs a session.
        /// </summary>
        private Response Ejecutar(Request r)
        {
            try
            {
                if (r == null || r.Version != 1 || r.Product != "lavanderia-pos") throw new ArgumentException("Actualiza las dos cajas al mismo POS.");
                lock (gate)
                {
                    if (cerrado) throw new InvalidOperationException("La caja principal cerró la conexión.");
                    if (r.Action == "pair") return Emparejar(r);
                    ValidarCaja(r);
                    if (r.Action == "login") return Entrar(r);
                    // A session is removed only if it belongs to the sending device; logout
                    // reports success even when nothing was removed.
                    if (r.Action == "logout") { if (r.Session != null && sesiones.TryGetValue(r.Session, out var actual) && actual.Equipo == r.Device) sesiones.Remove(r.Session); return new Response { Ok = true }; }
                    var usuario = Autorizar(r, "inventario.modificar");
                    return recepciones.Ejecutar(r, r.Device, usuario, NombreCaja(r.Device));
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                // Rejections produced inside RecepcionCompartidaService arrive as responses, not
                // exceptions, so only errors raised here reach this catch.
                return new Response { Error = ex.Message };
            }
            catch (Exception)
            {
                // Any other failure, including database errors, is reported with a generic
                // message, so the client always gets a Response.
                return new Response { Error = "No se pudo confirmar la solicitud. Revisa la conexión y recupera el registro pendiente." };
            }
        }
        private Response Emparejar(Request r)
        {
            // The attempt counter rises only once a code exists and has not expired. With a limit
            // of 6, the seventh try fails even with the right code. A successful pairing clears
            // the code, so each code pairs one device.
            if (codigo == null || DateTime.UtcNow > vence || ++intentos > 6 || r.Code == null || !Wire.EqualsSecret(codigo, r.Code)) throw new ArgumentException("El vínculo venció o es incorrecto. Généralo de nuevo en la principal.");
            // The device id must be a GUID written as 32 hex digits, and the register name must be
            // 1–60 characters and not blank.
            if (!Guid.TryParseExact(r.Device, "N", out _) || string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 60) throw new ArgumentException("Indica un nombre de caja de hasta 60 caracteres.");
            var token = Wire.RandomToken();
            // Only a hash of the new token is stored; pairing an existing device replaces its
            // token and name and clears its revoked flag.
            using (var c = app.Factory.OpenConnection()) c.Execute("INSERT INTO recepcion_equipos(equipo,nombre,token_hash,revocado)\n                    VALUES (@Device,@Name,@hash,0) ON CONFLICT(equipo) DO UPDATE\n                    SET token_hash=excluded.token_hash, nombre=excluded.nombre, revocado=0", new { r.Device, r.Name, hash = Wire.Hash(Encoding.UTF8.GetBytes(token)) });
            codigo = null;
            return new Response { Ok = true, Token = token, Name = NombreSucursal() };
        }
        private void ValidarCaja(Request r)
        {
            // Unknown or revoked devices yield no stored hash; a missing token is hashed as an
            // empty string before the comparison.
            if (!Guid.TryParseExact(r.Device, "N", out _) || r.DeviceToken?.Length > 80) throw new InvalidOperationException("Esta caja necesita un vínculo válido.");
            string hash; using (var c = app.Factory.OpenConnection()) hash = c.ExecuteScalar<string>("SELECT token_hash FROM recepcion_equipos WHERE equipo=@Device AND revocado=0", r);
            if (!Wire.EqualsSecret(hash, Wire.Hash(Encoding.UTF8.GetBytes(r.DeviceToken ?? "")))) throw new InvalidOperationException("La caja ya no está vinculada a esta sucursal.");
        }
        private Response Entrar(Request r)
        {
            if (r.Name?.Length > 100 || r.Password?.Length > 100) throw new ArgumentException("Revisa el usuario y la contraseña.");
            // Expired entries are purged, along with any earlier session of this device, so each
            // device holds at most one session. Throttle entries have a null device, so they go
            // only once expired.
            foreach (var k in sesiones.Where(x => x.Value.Vence < DateTime.UtcNow || x.Value.Equipo == r.Device).Select(x => x.Key).ToArray()) sesiones.Remove(k);
            // The cap of 40 counts throttle entries as well as sessions.
            if (sesiones.Count >= 40) throw new InvalidOperationException("Hay demasiadas cajas conectadas.");
            var intentoKey = "login:" + (r.Device ?? "");
            // After a failed login, the same device must wait 3 seconds before trying again.
            if (sesiones.TryGetValue(intentoKey, out var fallos) && fallos.Vence > DateTime.UtcNow) throw new InvalidOperationException("Espera antes de volver a intentar.");
            var usuario = app.Usuarios.ObtenerPorUsuario(r.Name ?? "");
            if (usuario?.Activo != true || !PasswordHasher.Verificar(r.Password ?? "", usuario.Salt, usuario.PasswordHash))
            {
                sesiones[intentoKey] = new Sesion { Equipo = null, Vence = DateTime.UtcNow.AddSeconds(3) };
                throw new InvalidOperationException("Revisa las credenciales o completa el cambio de contraseña desde la principal.");
            }
            if (!usuario.TienePermiso("inventario.modificar")) throw new InvalidOperationException("El usuario no puede recibir mercancía.");
            var token = Wire.RandomToken();
            // The session records the password hash at login, so Autorizar rejects it once the
            // password changes; it lasts 8 hours.
            sesiones[token] = new Sesion { Equipo = r.Device, Usuario = usuario.Id, Credencial = usuario.PasswordHash, Vence = DateTime.UtcNow.AddHours(8) };
            return new Response { Ok = true, UserId = usuario.Id, Token = token, Name = NombreSucursal(), CanUseReception = true };
        }
        /// <summary>
        /// Repeats the device check on every action, then requires a session of this device that
        /// has not expired. The user must still be active, have the same password hash and hold the
        /// permission.
        /// </summary>
        private Usuario Autorizar(Request r, string permiso)
        {
            if (cerrado) throw new InvalidOperationException("La caja principal cerró la conexión.");
            ValidarCaja(r);
            if (r.Session == null || !sesiones.TryGetValue(r.Session, out var s) || s.Equipo != r.Device || s.Vence < DateTime.UtcNow) throw new InvalidOperationException("Inicia sesión de nuevo en la caja vinculada.");
            var u = app.Usuarios.ObtenerPorId(s.Usuario);
            if (u?.Activo != true || !Wire.EqualsSecret(s.Credencial, u.PasswordHash) || !u.TienePermiso(permiso)) throw new InvalidOperationException("Tu usuario ya no tiene permiso para esta operación.");
            return u;
        }
        private string NombreSucursal() { return app.Equipo; }
        /// <summary>
        /// Returns null for unknown or revoked devices; the result is passed as the register name
        /// to confirmation.
        /// </summary>
        private string NombreCaja(string equipo)
        { using (var c = app.Factory.OpenConnection()) return c.ExecuteScalar<string>("SELECT nombre FROM recepcion_equipos WHERE equipo=@equipo AND revocado=0", new { equipo }); }
        /// <summary>
        /// Runs once under the lock: it stops the listener, which ends the accept loop, disposes
        /// the certificate and drops all sessions. Requests that arrive later are refused by the
        /// cerrado checks.
        /// </summary>
        public void Dispose() { lock (gate) { if (cerrado) return; cerrado = true; listener.Stop(); cert.Dispose(); sesiones.Clear(); } }
        sealed class Sesion { public string Equipo; public int Usuario; public string Credencial; public DateTime Vence; }
    }
    public sealed class Client
    {
        private readonly VinculoRecepcion vinculo; private string sesion;
        public Client(VinculoRecepcion vinculo) { this.vinculo = vinculo; }
        /// <summary>
        /// Stamps each request with the product, device id, device token and current session, then
        /// sends it over a fresh connection with a 4-second connect timeout.
        /// </summary>
        public Response Send(Request solicitud)
        {
            solicitud.Product = "lavanderia-pos";
            solicitud.Device = vinculo.Equipo;
            solicitud.DeviceToken = vinculo.Token;
            solicitud.Session = sesion;
            using (var cliente = new TcpClient())
            {
                if (!cliente.ConnectAsync(vinculo.Host, Wire.Port).Wait(4000)) throw new IOException("No se encuentra la caja principal. Revisa el vínculo y la conexión de red.");
                // The callback accepts the server only when its certificate hash equals the pin
                // from the link, whatever chain or name errors are reported.
                using (var ssl = new SslStream(cliente.GetStream(), false, (s, cert, chain, errors) => cert != null && Wire.EqualsSecret(vinculo.Pin, Wire.Hash(cert.GetRawCertData()))))
                {
                    ssl.ReadTimeout = ssl.WriteTimeout = 11000;
                    ssl.AuthenticateAsClient("recepcion", null, SslProtocols.Tls12, false);
                    Wire.Write(ssl, solicitud);
                    var respuesta = Wire.Read<Response>(ssl); if (respuesta == null) throw new IOException("La caja principal no respondió.");
                    // A non-Ok response throws before the session is touched, so a failed login
                    // leaves the previous session in place.
                    if (!respuesta.Ok) throw new ServerRejectedException(respuesta);
                    if (solicitud.Action == "login") sesion = respuesta.Token; if (solicitud.Action == "logout") sesion = null;
                    return respuesta;
                }
            }
        }
    }
    public static class EstadoRecepcion
    {
        /// <summary>
        /// A "recepcion-red" folder next to the default database path.
        /// </summary>
        private static string Folder { get { return Path.Combine(Path.GetDirectoryName(AppServices.RutaBaseDatosPredeterminada()), "recepcion-red"); } }
        /// <summary>
        /// Returns null when the file is missing. Otherwise it decrypts with the current user's
        /// data protection and the "lavanderia-pos" entropy before decoding.
        /// </summary>
        public static T Read<T>(string nombre) where T : class
        {
            var path = Path.Combine(Folder, nombre); if (!File.Exists(path)) return null;
            var cifrado = File.ReadAllBytes(path);
            return Wire.Decode<T>(System.Security.Cryptography.ProtectedData.Unprotect(cifrado, Encoding.UTF8.GetBytes("lavanderia-pos"), System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        public static void Save<T>(string nombre, T valor)
        {
            // Writes the encrypted bytes to a ".nuevo" file and flushes it to disk, then swaps it
            // into place with Replace or Move, so a half-written file never takes the destination
            // name.
            Directory.CreateDirectory(Folder); var destino = Path.Combine(Folder, nombre); var temporal = destino + ".nuevo";
            var cifrado = System.Security.Cryptography.ProtectedData.Protect(Wire.Encode(valor), Encoding.UTF8.GetBytes("lavanderia-pos"), System.Security.Cryptography.DataProtectionScope.CurrentUser);
            using (var stream = new FileStream(temporal, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(cifrado, 0, cifrado.Length); stream.Flush(true); }
            if (File.Exists(destino)) File.Replace(temporal, destino, null); else File.Move(temporal, destino);
        }
        /// <summary>
        /// Creates the certificate only when none is stored and saves it, so later runs reuse it
        /// and pins in existing links stay valid. The certificate is a self-signed 3072-bit RSA PFX
        /// valid from five minutes ago for five years, loaded into the user key set.
        /// </summary>
        internal static X509Certificate2 Certificado()
        {
            const string nombre = "principal.cert";
            var bytes = Read<byte[]>(nombre);
            if (bytes == null) { bytes = Crear(); Save(nombre, bytes); }
            return new X509Certificate2(bytes, (string)null, X509KeyStorageFlags.UserKeySet);
        }
        /// <summary>
        /// Kept apart from Certificado: Mono has no CertificateRequest and cannot compile a method
        /// that names it, so there a saved certificate is still read.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static byte[] Crear() { using (var rsa = System.Security.Cryptography.RSA.Create()) { rsa.KeySize = 3072; using (var cert = new CertificateRequest("CN=Recepcion", rsa, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1) { CertificateExtensions = { new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true) } }.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(5))) { return cert.Export(X509ContentType.Pfx); } } }
    }
}
