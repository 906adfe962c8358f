using System;

namespace LavanderiaPOS.Core.Licensing
{
    /// <summary>
    /// Solicitud de recuperación de acceso: el usuario que la pide, la fecha (UTC) en que
    /// se hizo y el equipo desde el que se hizo.
    /// </summary>
    public class SolicitudRecuperacion
    {
        public string Usuario { get; set; }
        /// <summary>
        /// This holds UTC. Compare it only with UTC values.
        /// </summary>
        public DateTime FechaUtc { get; set; }
        public byte[] Equipo { get; set; }
    }
}
