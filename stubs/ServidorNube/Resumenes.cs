// Stand-in for the maker's online services: the daily summary of each branch (one per branch and date) and the
// latest inventory snapshot each branch publishes, read by the owner from another branch.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Reports;

namespace ServidorNube
{
    public sealed partial class Servidor
    {
        [Ruta("POST", Respaldos + "device/daily-summary")]
        private Respuesta PublicarResumen(Solicitud s)
        {
            var equipo = EquipoDe(s);
            var resumen = s.Leer<CloudDailySummary>();
            if (!DateTime.TryParseExact(resumen.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) throw new ErrorNube(400, "La fecha del resumen no es válida.");
            resumen.BranchId = equipo.BranchId;
            File.WriteAllBytes(Path.Combine(Carpeta("resumenes", equipo.BranchId), resumen.Date + ".json"), WireJson.Encode(resumen));
            return Respuesta.Json(resumen);
        }

        [Ruta("GET", Respaldos + "branches/{id}/daily-summary")]
        private Respuesta LeerResumen(Solicitud s)
        {
            var sucursal = SucursalDe(Dueno(s), s.Parametros["id"]).Datos;
            string fecha = s.Consulta["date"];
            if (!DateTime.TryParseExact(fecha, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) throw new ErrorNube(400, "La fecha del resumen no es válida.");
            string archivo = Path.Combine(datos, "resumenes", sucursal.Id, fecha + ".json");
            if (!File.Exists(archivo)) throw new ErrorNube(404, sucursal.Name + " todavía no ha enviado un resumen para ese día.");
            return Respuesta.Texto(File.ReadAllBytes(archivo));
        }

        /// <summary>Guarda la última foto del inventario de la sucursal tal como llegó, con el BranchId de este equipo.</summary>
        [Ruta("POST", Respaldos + "device/inventory")]
        private Respuesta PublicarInventario(Solicitud s)
        {
            var equipo = EquipoDe(s);
            var json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
            Dictionary<string, object> inventario;
            try { inventario = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(s.Cuerpo)); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { throw new ErrorNube(400, "El inventario no es un JSON válido."); }
            if (inventario == null || !inventario.TryGetValue("Items", out object articulos) || !(articulos is IList)) throw new ErrorNube(400, "El inventario no trae la lista de artículos.");
            inventario["BranchId"] = equipo.BranchId;
            File.WriteAllText(Path.Combine(Carpeta("inventario"), equipo.BranchId + ".json"), json.Serialize(inventario));
            return Respuesta.Json(new CloudReply { State = "stored" });
        }

        [Ruta("GET", Respaldos + "branches/{id}/inventory")]
        private Respuesta LeerInventario(Solicitud s)
        {
            var sucursal = SucursalDe(Dueno(s), s.Parametros["id"]).Datos;
            string archivo = Path.Combine(datos, "inventario", sucursal.Id + ".json");
            if (!File.Exists(archivo)) throw new ErrorNube(404, sucursal.Name + " todavía no publica su inventario. Se publica desde su computadora principal.");
            return Respuesta.Texto(File.ReadAllBytes(archivo));
        }
    }
}
