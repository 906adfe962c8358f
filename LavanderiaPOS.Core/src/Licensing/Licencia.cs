using System;

namespace LavanderiaPOS.Core.Licensing
{
    /// <summary>Lo que dice una licencia firmada (token largo o clave corta).</summary>
    public class LicenciaDatos
    {
        /// <summary>El código del equipo al que pertenece la licencia.</summary>
        public string Equipo { get; set; }
        public string Cliente { get; set; }
        public string Edicion { get; set; }
        /// <summary>Null para una licencia perpetua.</summary>
        public DateTime? Vence { get; set; }
        public int MaxCajas { get; set; }
        public DateTime Emitida { get; set; }
    }

    public enum EstadoLicencia
    {
        Demo,
        DemoVencida,
        Activa,
        Vencida,
        Invalida,
        OtroEquipo
    }

    public class EstadoLicenciaInfo
    {
        public EstadoLicencia Estado { get; set; }
        /// <summary>Null en demo o cuando la licencia no se pudo leer.</summary>
        public LicenciaDatos Licencia { get; set; }
        public int DiasDemoRestantes { get; set; }
        public string Mensaje { get; set; }
    }
}
