// Stand-in for the maker's Dalrarel.Access client library (served by no registry), written from its callers in
// Mi Lavandería POS: only the members they use.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using Dalrarel.Access.Reports;

namespace Dalrarel.Access.Backups
{
    /// <summary>Respuesta de la API de respaldos y de la cuenta compartida; cada ruta llena sólo lo suyo.</summary>
    public sealed class CloudReply
    {
        public string Token { get; set; }
        public string AccountId { get; set; }
        public string Email { get; set; }
        public string State { get; set; }
        public string OperationId { get; set; }
        public string Message { get; set; }
        public string DeviceToken { get; set; }
        public string DeviceId { get; set; }
        public string BackupId { get; set; }
        public CloudBranch Branch { get; set; }
        public List<CloudBranch> Branches { get; set; }
        public List<CloudBackup> Backups { get; set; }
    }

    public sealed class CloudBranch
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Business { get; set; }
        public string BusinessId { get; set; }
        public string DatabaseId { get; set; }
        public int Generation { get; set; }
    }

    public sealed class CloudBackup
    {
        public string Id { get; set; }
        public string BranchId { get; set; }
        public string DatabaseId { get; set; }
        public string Product { get; set; }
        public string State { get; set; }
        public string CreatedUtc { get; set; }
        public long Bytes { get; set; }
        public string Sha256 { get; set; }
        public string Version { get; set; }
        public int Schema { get; set; }
    }

    public sealed class CloudAuthRequest
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string NewPassword { get; set; }
        public string OperationId { get; set; }
        public string Code { get; set; }
    }

    public sealed class CloudLinkRequest
    {
        public string BusinessId { get; set; }
        public string Business { get; set; }
        public string Branch { get; set; }
        public string BranchId { get; set; }
        public string DatabaseId { get; set; }
        public string Machine { get; set; }
        public bool ReplacePrimary { get; set; }
        public SignedRequest ReportProof { get; set; }
    }

    /// <summary>manifest.json de un respaldo completo: quién lo hizo y el tamaño y SHA-256 de cada archivo.</summary>
    public sealed class BackupPackageManifest
    {
        public bool LocalOnly { get; set; }
        public string AccountId { get; set; }
        public string BusinessId { get; set; }
        public string BranchId { get; set; }
        public string DatabaseId { get; set; }
        public string Business { get; set; }
        public string Branch { get; set; }
        public string Version { get; set; }
        public int Schema { get; set; }
        public string CreatedUtc { get; set; }
        public List<string> Reconfigure { get; set; }
        public List<BackupPackageFile> Files { get; set; }
    }

    public sealed class BackupPackageFile
    {
        /// <summary>Ruta relativa dentro del paquete, separada con '/'.</summary>
        public string Path { get; set; }
        public long Bytes { get; set; }
        public string Sha256 { get; set; }
    }

    public static class BackupArchive
    {
        const string ManifestName = "manifest.json";

        /// <summary>SHA-256 del archivo en hexadecimal minúsculo.</summary>
        public static string Digest(string path)
        {
            using (var input = File.OpenRead(path)) return Digest(input);
        }

        /// <summary>SHA-256 del flujo desde su posición actual hasta el final, en hexadecimal minúsculo.</summary>
        public static string Digest(Stream input)
        {
            using (var sha = SHA256.Create()) return AccessTokens.Hex(sha.ComputeHash(input));
        }

        /// <summary>
        /// Sólo rutas relativas con '/': sin raíz, letra de unidad, barra invertida, segmentos vacíos, '.' ni '..'.
        /// </summary>
        public static bool SafePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0 || path.Any(char.IsControl) || System.IO.Path.IsPathRooted(path)) return false;
            return path.Split('/').All(part => part.Length > 0 && part != "." && part != "..");
        }

        /// <summary>
        /// Lee manifest.json y comprueba cada archivo listado (ruta segura, tamaño y SHA-256) y que toda entrada del zip
        /// tenga una ruta segura. Con stage, extrae ahí los archivos listados y comprueba las copias extraídas.
        /// </summary>
        public static BackupPackageManifest Validate(string zip, string stage = null)
        {
            using (var archive = ZipFile.OpenRead(zip))
            {
                var entry = archive.GetEntry(ManifestName) ?? throw new InvalidDataException("El respaldo no contiene su manifiesto.");
                BackupPackageManifest manifest;
                try
                {
                    using (var input = entry.Open())
                    using (var copy = new MemoryStream())
                    {
                        input.CopyTo(copy);
                        manifest = WireJson.Decode<BackupPackageManifest>(copy.ToArray());
                    }
                }
                catch (SerializationException) { throw new InvalidDataException("El manifiesto del respaldo está dañado."); }
                if (manifest?.Files == null || manifest.Files.Count == 0) throw new InvalidDataException("El manifiesto del respaldo no lista archivos.");
                foreach (var item in archive.Entries)
                    if (item.FullName != ManifestName && !SafePath(item.FullName.EndsWith("/") ? item.FullName.TrimEnd('/') : item.FullName))
                        throw new InvalidDataException("El respaldo contiene una ruta no permitida.");
                if (stage != null) Directory.CreateDirectory(stage);
                foreach (var file in manifest.Files)
                {
                    if (file == null || !SafePath(file.Path)) throw new InvalidDataException("El respaldo contiene una ruta no permitida.");
                    var part = archive.GetEntry(file.Path) ?? throw new InvalidDataException("Falta un archivo del respaldo: " + file.Path);
                    if (part.Length != file.Bytes) throw new InvalidDataException("El tamaño de " + file.Path + " no coincide con el manifiesto del respaldo.");
                    string digest;
                    if (stage == null)
                        using (var input = part.Open()) digest = Digest(input);
                    else
                    {
                        var target = System.IO.Path.Combine(stage, file.Path.Replace('/', System.IO.Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                        part.ExtractToFile(target, false);
                        digest = Digest(target);
                    }
                    if (digest != file.Sha256) throw new InvalidDataException("El archivo " + file.Path + " del respaldo está dañado o fue modificado.");
                }
                return manifest;
            }
        }
    }
}
