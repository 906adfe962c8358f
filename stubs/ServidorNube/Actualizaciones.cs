// Stand-in for the maker's online services: the release feed. A release is published by putting its installer,
// LavanderiaPOS-Setup-<versión>.exe (see stubs/InstaladorSimulado), in <datos>/actualizaciones/; the feed offers the
// highest version, with a release.json signed by the server's key (the format is described in UpdateTrust.cs).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ServidorNube
{
    public sealed partial class Servidor
    {
        public const string Actualizaciones = "lavanderia-local-actualizaciones/api/v1/";

        [Ruta("GET", Actualizaciones + "releases/latest")]
        private Respuesta UltimaVersion(Solicitud s)
        {
            var version = (from archivo in Directory.GetFiles(Carpeta("actualizaciones"), "LavanderiaPOS-Setup-*.exe")
                           let nombre = Path.GetFileNameWithoutExtension(archivo).Substring("LavanderiaPOS-Setup-".Length)
                           where Version.TryParse(nombre, out _)
                           orderby Version.Parse(nombre) descending
                           select nombre).FirstOrDefault();
            if (version == null) throw new ErrorNube(404, "No hay versiones publicadas.");
            string sha256;
            using (var sha = SHA256.Create())
            using (var instalador = File.OpenRead(Instalador(version)))
                sha256 = string.Concat(sha.ComputeHash(instalador).Select(b => b.ToString("x2")));
            var firma = llave.SignData(Encoding.UTF8.GetBytes(version + "\n" + sha256), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Respuesta.Json(new Publicacion { Version = version, Sha256 = sha256, Signature = Convert.ToBase64String(firma) });
        }

        [Ruta("GET", Actualizaciones + "releases/{version}/setup")]
        private Respuesta DescargarInstalador(Solicitud s)
        {
            string version = s.Parametros["version"];
            if (!Version.TryParse(version, out _) || !File.Exists(Instalador(version))) throw new ErrorNube(404, "No existe la versión " + version + ".");
            return Respuesta.Descarga(Instalador(version));
        }

        private string Instalador(string version) => Path.Combine(Carpeta("actualizaciones"), "LavanderiaPOS-Setup-" + version + ".exe");
    }

    /// <summary>release.json: Signature es la firma de "Version\nSha256".</summary>
    public sealed class Publicacion
    {
        public string Version { get; set; }
        public string Sha256 { get; set; }
        public string Signature { get; set; }
    }
}
