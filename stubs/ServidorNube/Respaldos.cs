// Stand-in for the maker's online services: cloud backups. The main computer uploads a package in parts of up to
// 8 MiB, each checked against X-Part-Sha256; complete joins them and checks the size and SHA-256 it announced.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dalrarel.Access.Backups;

namespace ServidorNube
{
    public sealed partial class Estado
    {
        /// <summary>State "uploading" mientras llegan las partes y "complete" cuando quedó verificado.</summary>
        public List<CloudBackup> Respaldos { get; set; } = new List<CloudBackup>();
    }

    public sealed partial class Servidor
    {
        const string Producto = "mi-lavanderia-pos";

        [Ruta("POST", Respaldos + "uploads")]
        private Respuesta IniciarSubida(Solicitud s)
        {
            var sucursal = SucursalDe(EquipoDe(s)).Datos;
            var datos = s.Leer<CloudBackup>();
            if (datos.BranchId != sucursal.Id || datos.DatabaseId != sucursal.DatabaseId) throw new ErrorNube(409, "El respaldo no corresponde a la sucursal de esta computadora.");
            if (datos.Bytes < 1 || datos.Bytes > 512L * 1024 * 1024 || datos.Sha256 == null || datos.Sha256.Length != 64) throw new ErrorNube(400, "El tamaño o el SHA-256 del respaldo no son válidos.");
            // El mismo archivo ya confirmado no se vuelve a recibir.
            var previo = estado.Respaldos.FirstOrDefault(b => b.BranchId == sucursal.Id && b.State == "complete" && b.Sha256 == datos.Sha256);
            if (previo != null) return Respuesta.Json(new CloudReply { State = "complete", BackupId = previo.Id });
            var respaldo = new CloudBackup { Id = Guid.NewGuid().ToString("N"), BranchId = sucursal.Id, DatabaseId = sucursal.DatabaseId, Product = Producto, State = "uploading",
                Bytes = datos.Bytes, Sha256 = datos.Sha256, Version = datos.Version, Schema = datos.Schema };
            estado.Respaldos.Add(respaldo);
            return Respuesta.Json(new CloudReply { State = respaldo.State, BackupId = respaldo.Id });
        }

        [Ruta("PUT", Respaldos + "uploads/{id}/parts/{n}")]
        private Respuesta RecibirParte(Solicitud s)
        {
            var respaldo = Subida(s);
            if (!int.TryParse(s.Parametros["n"], NumberStyles.None, CultureInfo.InvariantCulture, out int parte)) throw new ErrorNube(400, "Número de parte inválido.");
            if (s.Cuerpo.Length < 1 || s.Cuerpo.Length > 8388608) throw new ErrorNube(400, "Cada parte debe tener de 1 byte a 8 MiB.");
            using (var sha = SHA256.Create())
                if (!string.Equals(string.Concat(sha.ComputeHash(s.Cuerpo).Select(b => b.ToString("x2"))), s.Encabezados["X-Part-Sha256"], StringComparison.OrdinalIgnoreCase))
                    throw new ErrorNube(400, "La parte llegó dañada: su SHA-256 no coincide. Vuelve a enviarla.");
            File.WriteAllBytes(Path.Combine(Carpeta("subidas", respaldo.Id), parte + ".part"), s.Cuerpo);
            return Respuesta.Texto(Encoding.UTF8.GetBytes("{}"));
        }

        /// <summary>Une las partes 0, 1, 2... en orden; si el resultado no tiene el tamaño y SHA-256 anunciados, la subida se descarta.</summary>
        [Ruta("POST", Respaldos + "uploads/{id}/complete")]
        private Respuesta CompletarSubida(Solicitud s)
        {
            var respaldo = Subida(s);
            string partes = Carpeta("subidas", respaldo.Id), destino = Path.Combine(Carpeta("respaldos"), respaldo.Id + ".zip");
            using (var salida = File.Create(destino))
                for (int i = 0; File.Exists(Path.Combine(partes, i + ".part")); i++)
                    using (var entrada = File.OpenRead(Path.Combine(partes, i + ".part"))) entrada.CopyTo(salida);
            Directory.Delete(partes, true);
            if (new FileInfo(destino).Length != respaldo.Bytes || BackupArchive.Digest(destino) != respaldo.Sha256)
            {
                File.Delete(destino); estado.Respaldos.Remove(respaldo);
                throw new ErrorNube(422, "El respaldo recibido no coincide con su tamaño o SHA-256. Vuelve a enviarlo.");
            }
            respaldo.State = "complete";
            respaldo.CreatedUtc = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            return Respuesta.Json(new CloudReply { State = "complete", BackupId = respaldo.Id });
        }

        [Ruta("GET", Respaldos + "branches/{id}/backups")]
        private Respuesta RespaldosDeSucursal(Solicitud s)
        {
            var cuenta = Dueno(s);
            var sucursal = SucursalDe(cuenta, s.Parametros["id"]).Datos;
            return Respuesta.Json(new CloudReply { AccountId = cuenta.Id, Branch = sucursal, Backups = Confirmados(sucursal.Id) });
        }

        [Ruta("GET", Respaldos + "device/backups")]
        private Respuesta RespaldosDelDispositivo(Solicitud s)
        {
            var equipo = EquipoDe(s);
            var sucursal = SucursalDe(equipo).Datos;
            return Respuesta.Json(new CloudReply { AccountId = equipo.AccountId, DeviceId = equipo.Id, Branch = sucursal, Backups = Confirmados(sucursal.Id) });
        }

        [Ruta("GET", Respaldos + "backups/{id}/content")]
        private Respuesta DescargarRespaldo(Solicitud s) => Respuesta.Descarga(Path.Combine(datos, "respaldos", RespaldoDe(Dueno(s), s.Parametros["id"]).Id + ".zip"));

        [Ruta("DELETE", Respaldos + "backups/{id}")]
        private Respuesta BorrarRespaldo(Solicitud s)
        {
            var respaldo = RespaldoDe(Dueno(s), s.Parametros["id"]);
            estado.Respaldos.Remove(respaldo);
            File.Delete(Path.Combine(datos, "respaldos", respaldo.Id + ".zip"));
            return Respuesta.Json(new CloudReply { State = "deleted", BackupId = respaldo.Id });
        }

        private List<CloudBackup> Confirmados(string sucursal) => estado.Respaldos.Where(b => b.BranchId == sucursal && b.State == "complete").ToList();

        /// <summary>Una subida abierta de la sucursal de este equipo, o 404.</summary>
        private CloudBackup Subida(Solicitud s)
        {
            var equipo = EquipoDe(s);
            return estado.Respaldos.FirstOrDefault(b => b.Id == s.Parametros["id"] && b.BranchId == equipo.BranchId && b.State == "uploading")
                ?? throw new ErrorNube(404, "La subida no existe o ya terminó. Vuelve a enviar el respaldo.");
        }

        /// <summary>Un respaldo confirmado de una sucursal de la cuenta, o 404.</summary>
        private CloudBackup RespaldoDe(Cuenta cuenta, string id) =>
            estado.Respaldos.FirstOrDefault(b => b.Id == id && b.State == "complete" && estado.Sucursales.Any(x => x.AccountId == cuenta.Id && x.Datos.Id == b.BranchId))
            ?? throw new ErrorNube(404, "La copia no existe en esta cuenta.");
    }
}
