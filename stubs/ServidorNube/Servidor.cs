// Stand-in for the maker's online services (served by no one here): one local server on 127.0.0.1 for every
// service of the program. This file holds the start, the routing table, the data folder, the key and the outbox;
// each service adds its routes in its own file with [Ruta].
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Dalrarel.Access;

namespace ServidorNube
{
    public sealed partial class Servidor
    {
        private readonly string datos;
        private readonly Estado estado;
        private readonly List<(RutaAttribute Ruta, Func<Solicitud, Respuesta> Atiende)> rutas;
        /// <summary>Llave propia del servidor; LAVANDERIAPOS_NUBE_LLAVE nombra el archivo con su parte pública.</summary>
        private readonly RSA llave;

        /// <summary>Uso: ServidorNube.exe [--puerto 8787] [--datos ./nube-datos]; el puerto también por LAVANDERIAPOS_NUBE_PUERTO.</summary>
        public static void Main(string[] args)
        {
            string puerto = Opcion(args, "--puerto") ?? Environment.GetEnvironmentVariable("LAVANDERIAPOS_NUBE_PUERTO") ?? "8787";
            var servidor = new Servidor(Path.GetFullPath(Opcion(args, "--datos") ?? "nube-datos"));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
            listener.Start();
            Console.WriteLine("Datos: " + servidor.datos);
            Console.WriteLine("LAVANDERIAPOS_NUBE_LLAVE=" + Path.Combine(servidor.datos, "llave-publica.xml"));
            Console.WriteLine("Servidor de nube listo: LAVANDERIAPOS_NUBE=http://127.0.0.1:" + puerto + "/");
            while (true)
            {
                var contexto = listener.GetContext();
                Task.Run(() => servidor.Atender(contexto));
            }
        }

        private static string Opcion(string[] args, string nombre)
        {
            int i = Array.IndexOf(args, nombre);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        public Servidor(string datos)
        {
            this.datos = datos;
            Directory.CreateDirectory(datos);
            string archivo = Path.Combine(datos, "nube.json");
            estado = File.Exists(archivo) ? WireJson.Decode<Estado>(File.ReadAllBytes(archivo)) : new Estado();
            llave = new RSACryptoServiceProvider(3072);
            string privada = Path.Combine(datos, "llave.xml");
            if (File.Exists(privada)) llave.FromXmlString(File.ReadAllText(privada));
            else File.WriteAllText(privada, llave.ToXmlString(true));
            File.WriteAllText(Path.Combine(datos, "llave-publica.xml"), llave.ToXmlString(false));
            rutas = (from metodo in typeof(Servidor).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                     from ruta in metodo.GetCustomAttributes<RutaAttribute>()
                     select (ruta, (Func<Solicitud, Respuesta>)Delegate.CreateDelegate(typeof(Func<Solicitud, Respuesta>), this, metodo))).ToList();
        }

        private void Atender(HttpListenerContext contexto)
        {
            Respuesta respuesta;
            var peticion = contexto.Request;
            string ruta = peticion.Url.AbsolutePath.TrimStart('/');
            try
            {
                var solicitud = new Solicitud(peticion, ruta);
                // Una solicitud a la vez sobre el estado; lo que cambia se guarda aunque la ruta termine en error.
                lock (estado)
                {
                    try { respuesta = Despachar(solicitud); }
                    finally { if (peticion.HttpMethod != "GET") Guardar(); }
                }
            }
            catch (ErrorNube ex) { respuesta = Respuesta.Json(new Aviso { Message = ex.Message }, ex.Estado); }
            catch (Exception ex) { Console.Error.WriteLine(ex); respuesta = Respuesta.Json(new Aviso { Message = "Error interno del servidor de nube." }, 500); }
            Console.WriteLine(peticion.HttpMethod + " /" + ruta + " → " + respuesta.Estado);
            try { respuesta.Escribir(contexto.Response); }
            catch (Exception ex) when (ex is HttpListenerException || ex is IOException) { }
        }

        private Respuesta Despachar(Solicitud solicitud)
        {
            foreach (var (ruta, atiende) in rutas)
                if (ruta.Metodo == solicitud.Metodo && ruta.Coincide(solicitud.Ruta, solicitud.Parametros))
                    return atiende(solicitud);
            throw new ErrorNube(404, "No existe la ruta " + solicitud.Metodo + " /" + solicitud.Ruta + ".");
        }

        private void Guardar()
        {
            string archivo = Path.Combine(datos, "nube.json"), temporal = archivo + ".tmp";
            File.WriteAllBytes(temporal, WireJson.Encode(estado));
            if (File.Exists(archivo)) File.Replace(temporal, archivo, null); else File.Move(temporal, archivo);
        }

        /// <summary>Carpeta bajo la de datos, creada si falta.</summary>
        private string Carpeta(params string[] partes)
        {
            string carpeta = Path.Combine(new[] { datos }.Concat(partes).ToArray());
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        /// <summary>En lugar de enviar un correo, lo escribe en la consola y en buzon/&lt;hora&gt;-&lt;correo&gt;.txt.</summary>
        private void Buzon(string correo, string asunto, string texto)
        {
            string nombre = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + correo + ".txt";
            File.WriteAllText(Path.Combine(Carpeta("buzon"), nombre), "Para: " + correo + "\nAsunto: " + asunto + "\n\n" + texto + "\n");
            Console.WriteLine("[buzón] " + correo + " · " + asunto + " · " + texto);
        }

        /// <summary>Token aleatorio de 256 bits en hexadecimal; el servidor guarda sólo su AccessTokens.Hash.</summary>
        private static string NuevoToken()
        {
            var bytes = new byte[32];
            using (var azar = RandomNumberGenerator.Create()) azar.GetBytes(bytes);
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        private static bool Vencido(string utc) => DateTimeOffset.Parse(utc, CultureInfo.InvariantCulture) < DateTimeOffset.UtcNow;
        private static string Dentro(TimeSpan plazo) => DateTimeOffset.UtcNow.Add(plazo).ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>Todo lo que el servidor recuerda, guardado en nube.json; cada servicio añade sus listas.</summary>
    public sealed partial class Estado { }

    /// <summary>"MÉTODO ruta" con segmentos {nombre} que llegan en Solicitud.Parametros.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class RutaAttribute : Attribute
    {
        public string Metodo { get; }
        public string Plantilla { get; }
        public RutaAttribute(string metodo, string plantilla) { Metodo = metodo; Plantilla = plantilla; }

        public bool Coincide(string ruta, Dictionary<string, string> parametros)
        {
            string[] esperado = Plantilla.Split('/'), recibido = ruta.Split('/');
            if (esperado.Length != recibido.Length) return false;
            var valores = new Dictionary<string, string>();
            for (int i = 0; i < esperado.Length; i++)
                if (esperado[i].StartsWith("{")) valores[esperado[i].Trim('{', '}')] = recibido[i];
                else if (esperado[i] != recibido[i]) return false;
            foreach (var valor in valores) parametros[valor.Key] = valor.Value;
            return true;
        }
    }

    public sealed class Solicitud
    {
        public string Metodo { get; }
        public string Ruta { get; }
        public Dictionary<string, string> Parametros { get; } = new Dictionary<string, string>();
        public NameValueCollection Consulta { get; }
        public NameValueCollection Encabezados { get; }
        public byte[] Cuerpo { get; }
        /// <summary>El token Bearer de Authorization, o null.</summary>
        public string Token { get; }

        public Solicitud(HttpListenerRequest peticion, string ruta)
        {
            Metodo = peticion.HttpMethod; Ruta = ruta; Consulta = peticion.QueryString; Encabezados = peticion.Headers;
            string autorizacion = peticion.Headers["Authorization"];
            if (autorizacion != null && autorizacion.StartsWith("Bearer ", StringComparison.Ordinal)) Token = autorizacion.Substring(7).Trim();
            using (var copia = new MemoryStream()) { peticion.InputStream.CopyTo(copia); Cuerpo = copia.ToArray(); }
        }

        /// <summary>El cuerpo JSON como T; un cuerpo que no lo es responde 400.</summary>
        public T Leer<T>() where T : class
        {
            try { return WireJson.Decode<T>(Cuerpo) ?? throw new ErrorNube(400, "La solicitud no trae datos."); }
            catch (SerializationException) { throw new ErrorNube(400, "La solicitud no es un JSON válido."); }
        }
    }

    public sealed class Respuesta
    {
        public int Estado { get; private set; } = 200;
        private byte[] cuerpo;
        private string archivo, tipo = "application/json; charset=utf-8";

        public static Respuesta Json<T>(T valor, int estado = 200) => new Respuesta { Estado = estado, cuerpo = WireJson.Encode(valor) };
        /// <summary>JSON ya escrito (por ejemplo "{}" o un documento guardado tal como llegó).</summary>
        public static Respuesta Texto(byte[] json) => new Respuesta { cuerpo = json };
        /// <summary>Un archivo del almacén, con Content-Length igual a su tamaño.</summary>
        public static Respuesta Descarga(string archivo) => new Respuesta { archivo = archivo, tipo = "application/octet-stream" };

        public void Escribir(HttpListenerResponse salida)
        {
            salida.StatusCode = Estado;
            salida.ContentType = tipo;
            if (archivo == null) { salida.ContentLength64 = cuerpo.Length; salida.OutputStream.Write(cuerpo, 0, cuerpo.Length); }
            else using (var entrada = File.OpenRead(archivo)) { salida.ContentLength64 = entrada.Length; entrada.CopyTo(salida.OutputStream); }
            salida.Close();
        }
    }

    /// <summary>Cuerpo de un error: los clientes muestran su Message.</summary>
    public sealed class Aviso
    {
        public string Message { get; set; }
    }

    public sealed class ErrorNube : Exception
    {
        public int Estado { get; }
        public ErrorNube(int estado, string mensaje) : base(mensaje) { Estado = estado; }
    }
}
