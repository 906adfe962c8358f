using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace LavanderiaPOS.Services.Red
{
    /// <summary>
    /// Cliente multicaja. Descubre el servidor (UDP broadcast al puerto 8734, o IP
    /// manual), abre UNA conexión TCP persistente y, a través de ella, ejecuta cada
    /// llamada a una interfaz de repositorio. Si la conexión se perdió antes de enviar
    /// la petición la reabre y reintenta; ya enviada no la repite, porque el servidor
    /// pudo haberla ejecutado. Si el servidor procesó y respondió con error, la
    /// excepción se relanza tal cual.
    /// </summary>
    public class RemoteInvoker : IDisposable
    {
        readonly RedConfig _cfg;
        TcpClient _cliente;
        NetworkStream _stream;
        IPEndPoint _servidor;
        const int TimeoutConexionMs = 4000;
        const int TimeoutOperacionMs = 8000;
        readonly object _io = new object();

        public RemoteInvoker(RedConfig cfg) { _cfg = cfg; }

        /// <summary>Dirección del servidor ya resuelta (válida tras la primera conexión correcta).</summary>
        public IPEndPoint ServidorActual { get { return _servidor; } }

        /// <summary>Localiza el servidor: primero IP manual (si la hay); si no, beacon UDP.</summary>
        public IPEndPoint Descubrir()
        {
            IPAddress ip;
            if (!string.IsNullOrWhiteSpace(_cfg.ServidorManual) && IPAddress.TryParse(_cfg.ServidorManual.Trim(), out ip))
                return new IPEndPoint(ip, _cfg.PuertoTcp);

            for (int intento = 0; intento < 4; intento++)
            {
                try
                {
                    using (var udp = new UdpClient())
                    {
                        udp.EnableBroadcast = true;
                        udp.Client.ReceiveTimeout = 1500;
                        byte[] q = Encoding.UTF8.GetBytes("LAVANDERIAPOS?");
                        udp.Send(q, q.Length, new IPEndPoint(IPAddress.Broadcast, RedConstantes.PuertoUdpDescubrimiento));
                        var remoto = new IPEndPoint(IPAddress.Any, 0);
                        byte[] r = udp.Receive(ref remoto);     // bloquea hasta el timeout o la respuesta
                        string texto = Encoding.UTF8.GetString(r);
                        if (texto.StartsWith("LAVANDERIAPOS:"))
                        {
                            int puerto;
                            if (int.TryParse(texto.Substring("LAVANDERIAPOS:".Length), out puerto))
                                return new IPEndPoint(remoto.Address, puerto);
                        }
                    }
                }
                catch (SocketException) { /* timeout de este intento; siguiente */ }
            }
            throw new InvalidOperationException("No se encontró el servidor de Lavandería POS en la red. Verifique que el equipo servidor esté encendido y en la misma red.");
        }

        void Conectar()
        {
            if (_servidor == null) _servidor = Descubrir();
            _cliente = new TcpClient { NoDelay = true, SendTimeout = TimeoutOperacionMs, ReceiveTimeout = TimeoutOperacionMs };
            IAsyncResult ar = _cliente.BeginConnect(_servidor.Address, _servidor.Port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(TimeoutConexionMs))
            {
                try { _cliente.Close(); } catch { }
                throw new IOException("Tiempo de espera agotado al conectar con el servidor.");
            }
            _cliente.EndConnect(ar);
            _stream = _cliente.GetStream();
            _stream.ReadTimeout = TimeoutOperacionMs;
            _stream.WriteTimeout = TimeoutOperacionMs;
        }

        void Cerrar()
        {
            try { _stream?.Dispose(); } catch { }
            try { _cliente?.Close(); } catch { }
            _stream = null; _cliente = null;
        }

        /// <summary>Confirma la ruta antes de guardar la configuración de este equipo.</summary>
        public void Probar()
        {
            lock (_io)
            {
                if (_cliente == null || !_cliente.Connected) { Cerrar(); Conectar(); }
            }
        }

        /// <summary>Ejecuta un método del repositorio en el servidor y devuelve su resultado.</summary>
        public object Invoke(Type interfaz, MethodInfo metodo, object[] args)
        {
            var req = new RpcRequest
            {
                Interfaz = interfaz.FullName,
                Metodo = metodo.Name
            };
            if (args != null)
            {
                foreach (var a in args)
                {
                    bool nulo = a == null;
                    req.ArgNulo.Add(nulo);
                    req.Args.Add(nulo ? "" : Json.Write(a));
                }
            }
            RpcResponse resp = EnviarConReintento(req);
            if (!resp.Ok) throw new InvalidOperationException(resp.Error ?? "Error remoto.");
            if (metodo.ReturnType == typeof(void) || resp.ResultadoNulo || resp.Resultado == null) return null;
            return Json.Read(resp.Resultado, metodo.ReturnType);
        }

        RpcResponse EnviarConReintento(RpcRequest req)
        {
            lock (_io)                                  // una sola petición a la vez por conexión
            {
                for (int intento = 0; intento < 2; intento++)
                {
                    bool enviado = false;
                    try
                    {
                        // Una conexión que el servidor ya cerró se reabre antes de enviar.
                        if (_cliente == null || !_cliente.Connected || (_cliente.Client.Poll(0, SelectMode.SelectRead) && _cliente.Available == 0)) { Cerrar(); Conectar(); }
                        Marco.Escribir(_stream, Json.Write(req));
                        enviado = true;
                        string texto = Marco.Leer(_stream);
                        if (texto == null) throw new IOException("El servidor cerró la conexión.");
                        return Json.Read<RpcResponse>(texto);
                    }
                    catch (Exception) when (intento == 0)
                    {
                        // Primer intento falló: conexión caída. Reabrir y reintentar una vez,
                        // sólo si la petición no llegó a enviarse.
                        Cerrar();
                        if (enviado) break;
                    }
                }
                throw new InvalidOperationException("Se perdió la conexión con el servidor.");
            }
        }

        public void Dispose()
        {
            lock (_io) { Cerrar(); }
        }
    }
}
