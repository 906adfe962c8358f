/*
 * Reads weights from a serial scale and reports the latest one only while it is recent. Conectar
 * opens a transport whose DatosDisponibles event drives Recibir; Recibir adds the text to a frame
 * buffer and parses each frame it returns. For the polling profile, a scheduled callback (every
 * 500 ms by default) sends "P" through Consultar. Desconectar bumps a generation counter, and
 * together with a reference check on _port this makes callbacks from an older connection ignore
 * themselves. All shared state is guarded by _lock, and the port factory, clock and scheduler can
 * be injected.
 */
using System;
using System.IO.Ports;

namespace LavanderiaPOS.Services
{
    public sealed class BasculaSerial : IDisposable
    {
        public const string PerfilContinuo = "continuo", PerfilRhinoBar8Rs = "rhino-bar8rs";
        /// <summary>
        /// Factory for the transport, clock (UTC by default), and a scheduler whose returned
        /// IDisposable stops the repeating request.
        /// </summary>
        private readonly Func<string, int, IBasculaSerialTransport> _crearPuerto;
        private readonly Func<DateTime> _reloj;
        private readonly Func<Action, IDisposable> _programar;
        private IBasculaSerialTransport _port; private EventHandler _suscripcion; private IDisposable _consulta;
        /// <summary>
        /// _valido reflects only the last parsed frame; _disposed blocks further Conectar calls.
        /// </summary>
        private decimal _peso; private bool _valido, _disposed;
        private DateTime _ultimoValido, _ultimoByte;
        /// <summary>
        /// _generacion increases on every Desconectar; _solicitando is a 0/1 flag changed with
        /// Interlocked so only one request write runs at a time.
        /// </summary>
        private int _generacion, _solicitando;
        /// <summary>
        /// The default timer fires first after 500 ms, then every 500 ms on a thread-pool thread.
        /// </summary>
        public BasculaSerial() : this(
            (puerto, baud) => new PuertoBascula(puerto, baud),
            () => DateTime.UtcNow,
            accion => new System.Threading.Timer(_ => accion(), null, 500, 500)) { }
        private readonly object _lock = new object();
        private LavanderiaPOS.Core.BasculaFrameBuffer _tramas = new LavanderiaPOS.Core.BasculaFrameBuffer();
        /// <summary>
        /// The capacity limit in kg: 5000 by default and 40 for the polling profile, set in
        /// Conectar.
        /// </summary>
        private decimal _maximoKg = 5000m;
        private string _unidad = "kg";
        private string _estado = "Esperando peso de la báscula.";

        public BasculaSerial(Func<string, int, IBasculaSerialTransport> crearPuerto, Func<DateTime> reloj, Func<Action, IDisposable> programar)
        {
            _crearPuerto = crearPuerto ?? throw new ArgumentNullException(nameof(crearPuerto));
            _reloj = reloj ?? throw new ArgumentNullException(nameof(reloj));
            _programar = programar ?? throw new ArgumentNullException(nameof(programar));
        }

        /// <summary>
        /// Returns 0 when there is no recent reading; use TryLeerPeso to tell that apart from a
        /// real zero.
        /// </summary>
        public decimal PesoActual { get { decimal kg; return TryLeerPeso(out kg) ? kg : 0; } }
        public bool Conectada { get { lock (_lock) return PuertoAbierto(); } }
        public bool RecibiendoDatos { get { decimal kg; return TryLeerPeso(out kg); } }
        /// <summary>
        /// True when any bytes arrived in the last 3 seconds, even if none formed a valid frame.
        /// </summary>
        public bool RecibiendoBytes { get { lock (_lock) return PuertoAbierto() && Reciente(_ultimoByte); } }
        public string PuertoActual { get { lock (_lock) return _port?.PortName; } }
        public string EstadoLectura
        {
            get
            {
                // A reading that was valid but has gone stale shows the stale message; in every
                // other open state the last status text is shown.
                lock (_lock)
                    return PuertoAbierto() ? (_valido && !Reciente(_ultimoValido) ? "Sin peso reciente. Revisa la conexión o captura los kilos." : _estado)
                        : "Báscula sin conexión.";
            }
        }

        /// <summary>Devuelve el último peso y si existe una lectura reciente.</summary>
        public bool TryLeerPeso(out decimal kg)
        {
            lock (_lock)
            {
                // A reading is current only if it was valid, the port is open, and it is less than
                // 3 seconds old.
                bool vigente = _valido && PuertoAbierto() && Reciente(_ultimoValido);
                kg = vigente ? _peso : 0;
                return vigente;
            }
        }

        private bool Reciente(DateTime fecha)
        {
            // Fresh means 0 <= age < 3 seconds: a reading 2.9 s old counts and one 3.0 s old does
            // not. A future timestamp gives a negative age and is stale. DateTime.MinValue, set on
            // disconnect, is always stale.
            var edad = (_reloj() - fecha).TotalSeconds;
            return edad >= 0 && edad < 3;
        }

        private bool PuertoAbierto()
        {
            // An IsOpen call that throws counts as closed.
            try { return _port != null && _port.IsOpen; }
            catch { return false; }
        }

        /// <summary>Lista los puertos COM disponibles en el equipo.</summary>
        public static string[] ListarPuertos()
        {
            // Returns an empty array instead of failing when the ports cannot be listed.
            try { return SerialPort.GetPortNames(); }
            catch { return new string[0]; }
        }

        public void Conectar(string puerto, int baud, string unidad, string perfil = PerfilContinuo)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(BasculaSerial));
            if (string.IsNullOrWhiteSpace(puerto)) throw new ArgumentException("Selecciona el puerto de la báscula.");
            if (LavanderiaPOS.Core.BasculaWeightParser.NormalizarUnidad(unidad) == null) throw new ArgumentException("Selecciona kg, g o lb como unidad de la báscula.");
            // A blank profile defaults to continuous; any other unknown value is rejected.
            if (string.IsNullOrWhiteSpace(perfil)) perfil = PerfilContinuo;
            if (perfil != PerfilContinuo && perfil != PerfilRhinoBar8Rs) throw new ArgumentException("Selecciona un perfil de báscula válido.");
            // Tearing down first bumps the generation, so the value captured next is unique to
            // this connection.
            Desconectar();
            var nuevo = _crearPuerto(puerto, baud);
            int generacion;
            lock (_lock)
            {
                generacion = _generacion; _unidad = unidad;
                _maximoKg = perfil == PerfilRhinoBar8Rs ? 40m : 5000m;
                // The handler captures this port and generation and is stored, so Desconectar can
                // remove the same delegate.
                _port = nuevo; _suscripcion = (_, __) => Recibir(nuevo, generacion); nuevo.DatosDisponibles += _suscripcion;
            }
            // If opening or scheduling fails, the half-built connection is torn down and the
            // exception rethrown.
            try
            {
                // Subscribing before Open means no early data event is missed.
                nuevo.Open();
                if (perfil == PerfilRhinoBar8Rs)
                {
                    // Sends one request right away instead of waiting for the first timer tick.
                    Consultar(nuevo, generacion);
                    var programada = _programar(() => Consultar(nuevo, generacion));
                    lock (_lock)
                    {
                        // If Desconectar ran on another thread meanwhile, the port or generation
                        // no longer match, so the new schedule is disposed rather than left
                        // polling a closed connection.
                        if (ReferenceEquals(_port, nuevo) && _generacion == generacion) _consulta = programada; else programada.Dispose();
                    }
                }
            }
            catch { Desconectar(); throw; }
        }

        private void Consultar(IBasculaSerialTransport port, int generacion)
        {
            // Callbacks from a replaced or disconnected port return without writing.
            lock (_lock) { if (!ReferenceEquals(_port, port) || _generacion != generacion) return; }
            // Skips this tick if an earlier write is still in progress; the 600 ms write timeout
            // is longer than the 500 ms interval.
            if (System.Threading.Interlocked.CompareExchange(ref _solicitando, 1, 0) != 0) return;
            try { port.Write("P"); }
            catch { Invalidar(port, generacion, "No se pudo solicitar el peso. Revisa la conexión."); }
            finally { System.Threading.Interlocked.Exchange(ref _solicitando, 0); }
        }

        private void Recibir(IBasculaSerialTransport port, int generacion)
        {
            string recibido;
            // An empty read returns without updating timestamps; a read error marks the reading
            // invalid.
            try { recibido = port.ReadExisting(); if (string.IsNullOrEmpty(recibido)) return; }
            catch { Invalidar(port, generacion, "No se pudo leer el peso. Revisa la conexión."); return; }
            lock (_lock)
            {
                // Text read from a port that has since been replaced is dropped.
                if (!ReferenceEquals(_port, port) || _generacion != generacion) return;
                _ultimoByte = _reloj();
                // Each frame is parsed in order, so the state afterwards reflects the last frame
                // in this batch.
                foreach (var paquete in _tramas.Agregar(recibido))
                {
                    decimal kg; string motivo;
                    _valido = LavanderiaPOS.Core.BasculaWeightParser.TryDeTrama(paquete, _unidad, out kg, out motivo);
                    // Capacity is checked in kg after parsing; for example, 41 kg on the polling
                    // profile is marked invalid.
                    if (_valido && kg > _maximoKg) { _valido = false; motivo = "El peso excede la capacidad del perfil de báscula seleccionado."; }
                    _peso = _valido ? kg : 0;
                    _estado = _valido ? "Peso recibido correctamente." : motivo;
                    // Only valid frames refresh _ultimoValido, and an invalid frame clears
                    // _valido, so TryLeerPeso fails at once.
                    if (_valido) _ultimoValido = _reloj();
                }
            }
        }

        /// <summary>
        /// Affects state only if the failing port is still the current connection.
        /// </summary>
        private void Invalidar(IBasculaSerialTransport port, int generacion, string estado)
        { lock (_lock) if (ReferenceEquals(_port, port) && _generacion == generacion) { _valido = false; _peso = 0; _estado = estado; } }

        public void Desconectar()
        {
            IBasculaSerialTransport anterior; EventHandler suscripcion; IDisposable consulta;
            lock (_lock)
            {
                // Incremented before anything else, so callbacks already running see a mismatch
                // and ignore themselves.
                _generacion++;
                anterior = _port; suscripcion = _suscripcion; consulta = _consulta; _port = null; _suscripcion = null; _consulta = null;
                _peso = 0; _valido = false;
                _ultimoValido = _ultimoByte = DateTime.MinValue;
                // A new buffer drops any partial text left from the old connection.
                _tramas = new LavanderiaPOS.Core.BasculaFrameBuffer();
                _estado = "Esperando peso de la báscula.";
            }
            // Timer and port are disposed after leaving the lock, so the lock is not held while
            // they shut down; errors from disposing the port are ignored.
            consulta?.Dispose();
            if (anterior != null) { anterior.DatosDisponibles -= suscripcion; try { anterior.Dispose(); } catch { } }
        }

        /// <summary>
        /// After Dispose, Conectar throws ObjectDisposedException, but Desconectar can still be
        /// called.
        /// </summary>
        public void Dispose() { _disposed = true; Desconectar(); }

        private sealed class PuertoBascula : IBasculaSerialTransport
        {
            private readonly SerialPort puerto;
            public event EventHandler DatosDisponibles;
            public PuertoBascula(string nombre, int baud)
            {
                // Opens 8 data bits, no parity, one stop bit, with 600 ms timeouts and DTR and RTS
                // raised.
                puerto = new SerialPort(nombre, baud, Parity.None, 8, StopBits.One)
                { ReadTimeout = 600, WriteTimeout = 600, DtrEnable = true, RtsEnable = true };
                puerto.DataReceived += AlRecibir;
            }
            private void AlRecibir(object sender, SerialDataReceivedEventArgs args) { DatosDisponibles?.Invoke(this, EventArgs.Empty); }
            public bool IsOpen => puerto.IsOpen;
            public string PortName => puerto.PortName;
            public void Open()
            {
                puerto.Open();
                // Mono never raises DataReceived, so there a background loop signals waiting bytes
                // instead. It ends when the port closes.
                if (Type.GetType("Mono.Runtime") != null) new System.Threading.Thread(Vigilar) { IsBackground = true }.Start();
            }
            /// <summary>
            /// Polls every 100 ms; any exception also ends the loop silently.
            /// </summary>
            private void Vigilar()
            {
                try { while (puerto.IsOpen) { if (puerto.BytesToRead > 0) AlRecibir(puerto, null); System.Threading.Thread.Sleep(100); } }
                catch { }
            }
            public string ReadExisting() => puerto.ReadExisting();
            public void Write(string texto) => puerto.Write(texto);
            /// <summary>
            /// Unsubscribes before disposing so no event reaches a disposed wrapper.
            /// </summary>
            public void Dispose() { puerto.DataReceived -= AlRecibir; puerto.Dispose(); }
        }
    }
}
