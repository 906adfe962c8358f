/*
 * Runs an in-process server that exposes registered repositories to remote terminals. The
 * constructor indexes each repository and its interface type by the interface's full name. Iniciar
 * starts a TCP accept loop and a UDP discovery responder on background threads. Each accepted
 * connection gets its own thread, which reads framed RpcRequest messages, dispatches them by
 * reflection in Procesar, and writes an RpcResponse for each. Connected terminals are tracked per
 * IP under _lockConex with a live-connection count. Detener clears _activo and closes the sockets
 * so the blocking loops can exit.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace LavanderiaPOS.Services.Red
{
    /// <summary>
    /// Terminal conectada a este servidor multicaja, identificada por su IP de origen.
    /// </summary>
    public class TerminalConectada
    {
        public string IP { get; set; }
        public string Nombre { get; set; }
        public DateTime Conectado { get; set; }
        public DateTime UltimaActividad { get; set; }
        public long Solicitudes { get; set; }

        // TCP persistente: puede haber varias conexiones simultáneas de la misma IP; la
        // terminal se da de baja solo cuando la ÚLTIMA se cierra.
        internal int ConexionesVivas { get; set; }
    }

    /// <summary>
    /// Servidor multicaja embebido en el propio proceso de la app.
    ///  - TCP :puerto  → despacha cada RpcRequest contra el repositorio registrado (un hilo por cliente).
    ///  - UDP :8734    → responde al descubrimiento ("LAVANDERIAPOS?" → "LAVANDERIAPOS:puerto").
    /// </summary>
    public class ServidorMulticaja
    {
        readonly int _puertoTcp;
        TcpListener _listener;
        UdpClient _udp;
        /// <summary>
        /// Volatile so the stop flag written by Detener is seen by the loop threads.
        /// </summary>
        volatile bool _activo;
        public DateTime IniciadoEn { get; private set; }

        /// <summary>
        /// Both dictionaries are keyed by the same interface FullName and filled together. A
        /// repeated interface overwrites the earlier entry.
        /// </summary>
        readonly Dictionary<string, object> _reposPorNombre = new Dictionary<string, object>();
        readonly Dictionary<string, Type> _tiposPorNombre = new Dictionary<string, Type>();
        readonly object _lockConex = new object();
        readonly Dictionary<string, TerminalConectada> _conexiones = new Dictionary<string, TerminalConectada>();

        public ServidorMulticaja(int puertoTcp, IEnumerable<KeyValuePair<Type, object>> repos)
        {
            // Zero or negative ports fall back to the default port.
            _puertoTcp = puertoTcp <= 0 ? RedConstantes.PuertoTcpDefault : puertoTcp;
            foreach (var kv in repos)
            {
                _reposPorNombre[kv.Key.FullName] = kv.Value;
                _tiposPorNombre[kv.Key.FullName] = kv.Key;
            }
        }

        /// <summary>Bitácora para la vista del servidor.</summary>
        public Action<string> Log { get; set; }

        /// <summary>Terminales conectadas ahora mismo (snapshot).</summary>
        public List<TerminalConectada> Conexiones()
        {
            lock (_lockConex)
            {
                var l = new List<TerminalConectada>(_conexiones.Count);
                // Copies each entry into a new object, leaving ConexionesVivas at 0, so callers
                // cannot change the live records.
                foreach (var c in _conexiones.Values)
                    l.Add(new TerminalConectada { IP = c.IP, Nombre = c.Nombre, Conectado = c.Conectado, UltimaActividad = c.UltimaActividad, Solicitudes = c.Solicitudes });
                return l;
            }
        }

        public void Iniciar()
        {
            // The flag is set before the threads start; otherwise their while loops would exit
            // immediately.
            _activo = true;
            IniciadoEn = DateTime.Now;
            _listener = new TcpListener(IPAddress.Any, _puertoTcp);
            _listener.Start();
            // Background threads do not keep the process alive when the app exits.
            new Thread(BucleAceptar) { IsBackground = true, Name = "MulticajaTCP" }.Start();
            new Thread(BucleDescubrimiento) { IsBackground = true, Name = "MulticajaUDP" }.Start();
            Log?.Invoke("Servidor multicaja iniciado en el puerto " + _puertoTcp);
        }

        public void Detener()
        {
            _activo = false;
            // Stopping the listener and closing the UDP socket makes the blocked Accept and
            // Receive calls throw, and the loops then exit because _activo is false. Already
            // accepted client connections are not closed here; each one checks the flag only after
            // its current read returns.
            try { _listener?.Stop(); } catch { }
            try { _udp?.Close(); } catch { }
        }

        // ---------------- Descubrimiento UDP ----------------

        void BucleDescubrimiento()
        {
            try
            {
                _udp = new UdpClient(RedConstantes.PuertoUdpDescubrimiento);             // si ya lo ocupa otra instancia, falla y se ignora abajo
                while (_activo)
                {
                    IPEndPoint remoto = new IPEndPoint(IPAddress.Any, 0);
                    byte[] datos;
                    try { datos = _udp.Receive(ref remoto); }
                    catch { if (!_activo) break; continue; }

                    string texto = Encoding.UTF8.GetString(datos);
                    if (texto.StartsWith("LAVANDERIAPOS?"))
                    {
                        // With _puertoTcp at 8733, the reply is "LAVANDERIAPOS:8733", sent back to
                        // the asking endpoint. The client parses the number after the colon.
                        byte[] r = Encoding.UTF8.GetBytes("LAVANDERIAPOS:" + _puertoTcp);
                        try { _udp.Send(r, r.Length, remoto); } catch { }
                    }
                }
            }
            catch { /* puerto ocupado u otro error: la terminal caerá al descubrimiento manual */ }
        }

        // ---------------- TCP ----------------

        void BucleAceptar()
        {
            while (_activo)
            {
                TcpClient cliente;
                // An accept failure while running is retried; after Detener it ends the loop.
                try { cliente = _listener.AcceptTcpClient(); }
                catch { if (!_activo) break; continue; }
                // cliente is declared inside the loop, so each thread's delegate captures its own
                // connection.
                new Thread(delegate() { AtenderCliente(cliente); }) { IsBackground = true }.Start();
            }
        }

        void AtenderCliente(TcpClient cliente)
        {
            // Connections whose remote endpoint cannot be read all share the "?" entry.
            string ip = "?";
            try
            {
                cliente.NoDelay = true;
                var ep = cliente.Client.RemoteEndPoint as IPEndPoint;
                if (ep != null) ip = ep.Address.ToString();
                // Registration increments the IP's counter, and the finally block's QuitarConexion
                // decrements it, whatever way the session ends.
                RegistrarConexion(ip);
                using (cliente)
                using (NetworkStream s = cliente.GetStream())
                {
                    while (_activo)
                    {
                        string peticion;
                        // A read exception or a clean close (null) ends the session, and the using
                        // blocks dispose the stream and client.
                        try { peticion = Marco.Leer(s); } catch { break; }
                        if (peticion == null) break;
                        MarcarActividad(ip);
                        // Requests on one connection are handled strictly one after another.
                        // Procesar turns failures into Ok=false responses, so a failing call does
                        // not drop the connection.
                        RpcResponse resp = Procesar(peticion);
                        Marco.Escribir(s, Json.Write(resp));
                    }
                }
            }
            catch { /* conexión cerrada o error de red: la terminal está offline */ }
            finally { QuitarConexion(ip); }
        }

        void RegistrarConexion(string ip)
        {
            lock (_lockConex)
            {
                TerminalConectada t;
                // The first connection from an IP creates the entry and stamps Conectado. Later
                // connections from the same IP reuse it.
                if (!_conexiones.TryGetValue(ip, out t)) { t = new TerminalConectada { IP = ip, Conectado = DateTime.Now }; _conexiones[ip] = t; }
                // For example, two terminals behind one IP bring the count to 2. Closing one
                // leaves 1 and keeps the entry; closing the other reaches 0 and removes it.
                t.ConexionesVivas++;
                t.UltimaActividad = DateTime.Now;
                Log?.Invoke("Terminal conectada: " + ip);
            }
        }
        void MarcarActividad(string ip)
        {
            lock (_lockConex)
            {
                TerminalConectada t;
                // Activity from an IP with no entry is ignored.
                if (_conexiones.TryGetValue(ip, out t)) { t.UltimaActividad = DateTime.Now; t.Solicitudes++; }
            }
        }
        void QuitarConexion(string ip)
        {
            lock (_lockConex)
            {
                TerminalConectada t;
                if (_conexiones.TryGetValue(ip, out t))
                {
                    if (--t.ConexionesVivas <= 0) _conexiones.Remove(ip);
                }
            }
        }

        RpcResponse Procesar(string json)
        {
            try
            {
                RpcRequest req = Json.Read<RpcRequest>(json);
                object repo;
                Type interfaz;
                // Both lookups must succeed. An unknown interface name becomes an error response,
                // not an exception.
                if (!_reposPorNombre.TryGetValue(req.Interfaz, out repo) || !_tiposPorNombre.TryGetValue(req.Interfaz, out interfaz))
                    return new RpcResponse { Ok = false, Error = "Interfaz no disponible: " + req.Interfaz };

                int cuantos = req.Args == null ? 0 : req.Args.Count;
                MethodInfo mi = EncontrarMetodo(interfaz, req.Metodo, cuantos);
                if (mi == null) return new RpcResponse { Ok = false, Error = "Método no encontrado: " + req.Metodo };

                ParameterInfo[] ps = mi.GetParameters();
                object[] args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    // A missing or false ArgNulo flag means the argument is deserialized.
                    // Json.Read also converts UTC dates back to local time.
                    if (req.ArgNulo != null && i < req.ArgNulo.Count && req.ArgNulo[i]) args[i] = null;
                    else args[i] = Json.Read(req.Args[i], ps[i].ParameterType);
                }
                // The repository runs on this connection's thread, so calls from different
                // terminals may run concurrently.
                object r = mi.Invoke(repo, args);
                // A null result is flagged with ResultadoNulo so the client returns null without
                // parsing anything.
                return new RpcResponse { Ok = true, ResultadoNulo = r == null, Resultado = r == null ? null : Json.Write(r) };
            }
            catch (TargetInvocationException tie)
            {
                // Unwraps the reflection wrapper so the terminal sees the repository's own
                // exception message.
                return new RpcResponse { Ok = false, Error = (tie.InnerException ?? tie).Message };
            }
            catch (Exception ex)
            {
                return new RpcResponse { Ok = false, Error = ex.Message };
            }
        }

        static MethodInfo EncontrarMetodo(Type interfaz, string nombre, int numArgs)
        {
            // Matches by name and parameter count only, so among same-count overloads the first
            // one GetMethods reports wins. Only methods GetMethods returns for the interface type
            // itself are candidates.
            foreach (MethodInfo mi in interfaz.GetMethods())
                if (mi.Name == nombre && mi.GetParameters().Length == numArgs) return mi;
            return null;
        }
    }
}
