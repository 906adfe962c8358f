// Stand-in for the Windows installer of Mi Lavandería (LavanderiaPOS-Setup-<version>.exe, an Inno Setup installer
// that nobody serves here). The installer carries the new build as a zip appended to its own file, followed by the
// zip's length (8 bytes, little endian).
//   Empaquetar: InstaladorSimulado.exe --empaquetar <carpeta de la compilación> <LavanderiaPOS-Setup-<versión>.exe>
//   Instalar, como lo llama el actualizador: LavanderiaPOS-Setup-<versión>.exe /SILENT ... /DIR="<carpeta>" /LOG="<archivo>"
//   copia la compilación sobre DIR y termina con 0; con un error escribe el motivo en LOG y termina con 1.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace InstaladorSimulado
{
    internal static class Instalador
    {
        private static int Main(string[] args)
        {
            string propio = typeof(Instalador).Assembly.Location;
            if (args.Length == 3 && args[0] == "--empaquetar")
            {
                string zip = Path.GetTempFileName();
                File.Delete(zip);
                ZipFile.CreateFromDirectory(args[1], zip);
                using (var salida = File.Create(args[2]))
                {
                    using (var exe = File.OpenRead(propio)) exe.CopyTo(salida);
                    using (var contenido = File.OpenRead(zip)) contenido.CopyTo(salida);
                    salida.Write(BitConverter.GetBytes(new FileInfo(zip).Length), 0, 8);
                }
                File.Delete(zip);
                Console.WriteLine("Instalador listo: " + args[2]);
                return 0;
            }
            string dir = Opcion(args, "/DIR="), log = Opcion(args, "/LOG=");
            try
            {
                if (dir == null) throw new ArgumentException("Falta /DIR=.");
                var bytes = File.ReadAllBytes(propio);
                long largo = BitConverter.ToInt64(bytes, bytes.Length - 8);
                if (largo <= 0 || largo > bytes.Length - 8) throw new InvalidDataException("Este instalador no trae una compilación.");
                using (var zip = new ZipArchive(new MemoryStream(bytes, (int)(bytes.Length - 8 - largo), (int)largo)))
                    foreach (var entrada in zip.Entries.Where(e => e.Name != ""))
                    {
                        string destino = Path.Combine(dir, entrada.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(destino));
                        // Se borra antes de escribir: un archivo en uso (el actualizador) sigue leyendo su copia anterior.
                        File.Delete(destino);
                        entrada.ExtractToFile(destino);
                    }
                Log(log, "Instalado en " + dir);
                return 0;
            }
            catch (Exception ex)
            {
                Log(log, "ERROR: " + ex.Message);
                return 1;
            }
        }

        private static string Opcion(string[] args, string prefijo)
        {
            return args.Where(a => a.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(prefijo.Length).Trim('"')).FirstOrDefault();
        }

        private static void Log(string log, string texto)
        {
            Console.WriteLine(texto);
            if (log != null) File.AppendAllText(log, DateTime.Now.ToString("s") + " " + texto + Environment.NewLine);
        }
    }
}
