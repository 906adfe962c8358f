using System;
using System.IO;

namespace LavanderiaPOS.Services.Red
{
    /// <summary>
    /// Persiste la configuración de red de ESTA máquina en un archivo JSON local dentro
    /// de %LOCALAPPDATA%, SEPARADO del Backups.ini (que guarda los modos/credenciales de
    /// base de datos de cada sucursal). Así, migrar la carpeta compartida del instalador
    /// vía Backups.ini no toca el modo ni la IP del servidor de ningún equipo.
    /// </summary>
    public static class RedConfigStore
    {
        static string Ruta()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LavanderiaPOS");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "red.config");
        }

        public static bool Existe()
        {
            return File.Exists(Ruta());
        }

        public static RedConfig Cargar()
        {
            try
            {
                if (!File.Exists(Ruta())) return null;
                var cfg = Json.Read<RedConfig>(File.ReadAllText(Ruta()));
                if (string.IsNullOrWhiteSpace(cfg.EquipoNombre)) cfg.EquipoNombre = Environment.MachineName;
                if (cfg.PuertoTcp <= 0) cfg.PuertoTcp = RedConstantes.PuertoTcpDefault;
                return cfg;
            }
            catch { return null; }
        }

        public static void Guardar(RedConfig cfg)
        {
            File.WriteAllText(Ruta(), Json.Write(cfg));
        }
    }
}
