/*
 * Holds per-machine scale settings, serialized as XML under the user's local application data
 * folder. Cargar returns defaults when the file is missing. On any read, parse or validation
 * failure it returns defaults with ErrorCarga set, and that property is never written to XML.
 * Guardar validates, writes to a uniquely named temporary file, then replaces or moves it onto the
 * target, so the target is never left half-written.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace LavanderiaPOS.Services
{
    /// <summary>Parámetros de la báscula, por equipo. Se guarda en XML local.</summary>
    public sealed class BasculaConfig
    {
        public string Puerto { get; set; } = "";
        public int Baud { get; set; } = 9600;
        public string Unidad { get; set; } = "kg";      // kg | g | lb
        public bool Habilitada { get; set; }
        public string Perfil { get; set; } = BasculaSerial.PerfilContinuo;
        /// <summary>
        /// Marked XmlIgnore so that a load error is shown to the user but never saved.
        /// </summary>
        [XmlIgnore] public string ErrorCarga { get; set; }

        public void Validar()
        {
            // A disabled configuration passes with any other values, so it can be saved with a
            // blank port.
            if (!Habilitada) return;
            if (string.IsNullOrWhiteSpace(Puerto)) throw new ArgumentException("Selecciona el puerto COM de la báscula.");
            // Only these standard rates pass; 14400, for example, is rejected.
            if (Array.IndexOf(new[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 }, Baud) < 0)
                throw new ArgumentException("Selecciona una velocidad válida.");
            // Uses the same unit normalizer that BasculaSerial.Conectar applies.
            if (LavanderiaPOS.Core.BasculaWeightParser.NormalizarUnidad(Unidad) == null)
                throw new ArgumentException("Selecciona kg, g o lb.");
            if (Perfil != BasculaSerial.PerfilContinuo && Perfil != BasculaSerial.PerfilRhinoBar8Rs)
                throw new ArgumentException("Selecciona el perfil de la báscula.");
        }

    }

    public static class BasculaConfigStore
    {
        public static string Ruta => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LavanderiaPOS", "bascula.xml");

        public static BasculaConfig Cargar(string ruta = null)
        {
            try
            {
                ruta = ruta ?? Ruta;
                // Defaults: disabled, blank port, 9600 baud, kg, continuous profile, no error.
                if (!File.Exists(ruta)) return new BasculaConfig();
                using (var f = File.OpenRead(ruta))
                {
                    var configuracion = (BasculaConfig)new XmlSerializer(typeof(BasculaConfig)).Deserialize(f);
                    // Validating on load makes an enabled but invalid file fall into the same
                    // fallback as an unreadable one.
                    configuracion.Validar();
                    return configuracion;
                }
            }
            catch
            {
                // The fallback has Habilitada false, so the scale stays off until valid settings
                // are saved.
                return new BasculaConfig
                {
                    ErrorCarga = "No se pudo leer la configuración. Revisa los datos y vuelve a guardar para habilitar la báscula."
                };
            }
        }

        public static void Guardar(BasculaConfig config, string ruta = null)
        {
            config.Validar();
            ruta = ruta ?? Ruta;
            // GetFullPath ensures a bare file name still yields a real directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta)));
            var temporal = ruta + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The finally removes the temporary file if serialization, replace or move failed.
            try
            {
                using (var f = File.Create(temporal)) new XmlSerializer(typeof(BasculaConfig)).Serialize(f, config);
                // File.Replace requires an existing target, so the first save uses Move instead.
                if (File.Exists(ruta)) File.Replace(temporal, ruta, null); else File.Move(temporal, ruta);
            }
            finally { if (File.Exists(temporal)) File.Delete(temporal); }
        }
    }
}
