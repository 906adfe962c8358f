using LavanderiaPOS.Core.Enums;

namespace LavanderiaPOS.Services.Red
{
    public class RedConfig
    {
        /// <summary>Modo de red de este equipo.</summary>
        public ModoRed Modo { get; set; }

        /// <summary>Nombre con el que la terminal se presenta/identifica en red.</summary>
        public string EquipoNombre { get; set; }

        /// <summary>
        /// Solo modo Terminal. IP del servidor si el descubrimiento automático falla o si
        /// se desactiva el descubrimiento; si está vacío se intenta descubrir por broadcast.
        /// </summary>
        public string ServidorManual { get; set; }

        /// <summary>Puerto TCP del servidor (por defecto 8733).</summary>
        public int PuertoTcp { get; set; } = RedConstantes.PuertoTcpDefault;

        public RedConfig()
        {
            EquipoNombre = SafeMachineName();
        }

        static string SafeMachineName()
        {
            try { return System.Environment.MachineName; } catch { return "EQUIPO"; }
        }
    }
}
