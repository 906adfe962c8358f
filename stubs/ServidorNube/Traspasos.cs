// Stand-in for the maker's online services: the transfer relay between the branches of one account (the routes that
// TransferClient.cs lists). It keeps each document with a change counter, so each branch pulls what changed with its
// cursor; every operation applies once by its id, and the epoch of the last enable decides which copy may send.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dalrarel.Access.Transfers;

namespace ServidorNube
{
    public sealed partial class Estado
    {
        public List<Habilitacion> Habilitaciones { get; set; } = new List<Habilitacion>();
        public List<Traspaso> Traspasos { get; set; } = new List<Traspaso>();
        /// <summary>El último cambio de un traspaso; el cursor de sync cuenta sobre él.</summary>
        public long CambioTraspasos { get; set; }
    }

    /// <summary>Los traspasos de una sucursal: la época de su última habilitación y su última sincronización.</summary>
    public sealed class Habilitacion { public string BranchId { get; set; } public string DeviceId { get; set; } public string Epoch { get; set; } public bool Enabled { get; set; } public string LastSyncUtc { get; set; } }
    /// <summary>Un documento, su cambio y las recepciones (OperationId) ya aplicadas.</summary>
    public sealed class Traspaso { public TransferDocument Documento { get; set; } public long Cambio { get; set; } public List<string> Recepciones { get; set; } = new List<string>(); }

    public sealed partial class Servidor
    {
        public const string Traspasos = "lavanderia-local-traspasos/api/v1/";

        [Ruta("POST", Traspasos + "transfers/enable")]
        private Respuesta HabilitarTraspasos(Solicitud s)
        {
            var contexto = s.Leer<TransferContext>();
            var sucursal = SucursalDe(Dueno(s), contexto.BranchId);
            if (!estado.Equipos.Any(e => e.Id == contexto.DeviceId && e.BranchId == sucursal.Datos.Id && !e.Revocado))
                throw new ErrorNube(409, "Esta computadora no es la principal autorizada de la sucursal " + sucursal.Datos.Name + ".");
            string epoca = s.Encabezados["X-Transfer-Epoch"];
            if (string.IsNullOrEmpty(epoca)) throw new ErrorNube(400, "Falta la época de los traspasos.");
            var habilitacion = HabilitacionDe(sucursal.Datos.Id);
            if (habilitacion == null) estado.Habilitaciones.Add(habilitacion = new Habilitacion { BranchId = sucursal.Datos.Id });
            habilitacion.DeviceId = contexto.DeviceId; habilitacion.Epoch = epoca; habilitacion.Enabled = true;
            return Respuesta.Json(new TransferReply { State = "enabled", Context = contexto });
        }

        [Ruta("POST", Traspasos + "transfers/disable")]
        private Respuesta PausarTraspasos(Solicitud s)
        {
            var contexto = s.Leer<TransferContext>();
            var habilitacion = HabilitacionDe(SucursalDe(Dueno(s), contexto.BranchId).Datos.Id);
            if (habilitacion != null) habilitacion.Enabled = false;
            return Respuesta.Json(new TransferReply { State = "disabled", Context = contexto });
        }

        [Ruta("GET", Traspasos + "transfers/branches")]
        private Respuesta SucursalesTraspasos(Solicitud s)
        {
            var equipo = EquipoDe(s);
            return Respuesta.Json(new TransferReply
            {
                Peers = estado.Sucursales.Where(x => x.AccountId == equipo.AccountId).Select(x => new TransferPeer
                {
                    BranchId = x.Datos.Id, BranchName = x.Datos.Name, BusinessName = x.Datos.Business,
                    Enabled = HabilitacionDe(x.Datos.Id)?.Enabled == true, LastSyncUtc = HabilitacionDe(x.Datos.Id)?.LastSyncUtc,
                    Pending = estado.Traspasos.Count(t => t.Documento.DestinationBranchId == x.Datos.Id && (t.Documento.Status == "in_transit" || t.Documento.Status == "partial"))
                }).ToList()
            });
        }

        [Ruta("POST", Traspasos + "transfers/dispatch")]
        private Respuesta DespacharTraspaso(Solicitud s)
        {
            var equipo = EquipoConEpoca(s);
            var documento = s.Leer<TransferDocument>();
            var previo = Previo(documento, equipo);
            if (previo != null) return Respuesta.Json(new TransferReply { Document = previo.Documento });
            if (documento.ReturnOf != null) throw new ErrorNube(400, "Una devolución se envía por la ruta de su traspaso.");
            if (documento.OriginBranchId != equipo.BranchId) throw new ErrorNube(409, "El envío no sale de la sucursal de esta computadora.");
            if (documento.DestinationBranchId == equipo.BranchId) throw new ErrorNube(409, "Elige otra sucursal como destino.");
            var destino = estado.Sucursales.FirstOrDefault(x => x.AccountId == equipo.AccountId && x.Datos.Id == documento.DestinationBranchId)
                ?? throw new ErrorNube(404, "La sucursal destino no existe en esta cuenta.");
            if (HabilitacionDe(destino.Datos.Id)?.Enabled != true) throw new ErrorNube(409, "La sucursal " + destino.Datos.Name + " no tiene traspasos habilitados.");
            return Respuesta.Json(new TransferReply { Document = Registrar(documento, equipo, "transfer").Documento });
        }

        [Ruta("POST", Traspasos + "transfers/{id}/receive")]
        private Respuesta RecibirTraspaso(Solicitud s)
        {
            var equipo = EquipoConEpoca(s);
            var recepcion = s.Leer<TransferReceiptRequest>();
            var traspaso = TraspasoDe(s.Parametros["id"]);
            var documento = traspaso.Documento;
            if (documento.DestinationBranchId != equipo.BranchId) throw new ErrorNube(409, "Sólo la sucursal destino confirma lo recibido.");
            if (string.IsNullOrEmpty(recepcion.OperationId)) throw new ErrorNube(400, "Falta el identificador de la operación.");
            if (traspaso.Recepciones.Contains(recepcion.OperationId)) return Respuesta.Json(new TransferReply { Document = documento });
            if (recepcion.DocumentId != null && recepcion.DocumentId != documento.Id) throw new ErrorNube(400, "La recepción es de otro traspaso.");
            if (recepcion.Lines == null || recepcion.Lines.Count == 0) throw new ErrorNube(400, "La recepción no trae renglones.");
            // Todo se revisa antes de aplicar, también varias partidas del mismo renglón.
            foreach (var renglon in recepcion.Lines.GroupBy(l => l.LineNumber))
            {
                var linea = documento.Lines.FirstOrDefault(l => l.LineNumber == renglon.Key)
                    ?? throw new ErrorNube(422, "El renglón " + renglon.Key + " no existe en el traspaso.");
                if (renglon.Any(l => l.Quantity <= 0)) throw new ErrorNube(400, "Cada cantidad recibida debe ser mayor que cero.");
                if (linea.ReceivedQuantity + renglon.Sum(l => l.Quantity) > linea.Quantity)
                    throw new ErrorNube(422, "Lo recibido de " + linea.Name + " pasa de lo enviado.");
            }
            foreach (var l in recepcion.Lines)
            {
                var linea = documento.Lines.First(x => x.LineNumber == l.LineNumber);
                linea.ReceivedQuantity += l.Quantity;
                linea.ReceiverProductId = l.ProductId;
            }
            documento.Status = documento.Lines.All(l => l.ReceivedQuantity >= l.Quantity) ? "received" : "partial";
            documento.UpdatedUtc = Ahora();
            traspaso.Recepciones.Add(recepcion.OperationId);
            traspaso.Cambio = ++estado.CambioTraspasos;
            return Respuesta.Json(new TransferReply { Document = documento });
        }

        [Ruta("POST", Traspasos + "transfers/{id}/return")]
        private Respuesta DevolverTraspaso(Solicitud s)
        {
            var equipo = EquipoConEpoca(s);
            var documento = s.Leer<TransferDocument>();
            var previo = Previo(documento, equipo);
            if (previo != null) return Respuesta.Json(new TransferReply { Document = previo.Documento });
            var original = TraspasoDe(s.Parametros["id"]).Documento;
            if (original.DestinationBranchId != equipo.BranchId) throw new ErrorNube(409, "Sólo la sucursal que recibió el traspaso puede devolverlo.");
            if (documento.ReturnOf != original.Id) throw new ErrorNube(400, "La devolución nombra otro traspaso.");
            if (documento.OriginBranchId != original.DestinationBranchId || documento.DestinationBranchId != original.OriginBranchId)
                throw new ErrorNube(409, "La devolución va de la sucursal que recibió a la que envió.");
            var devueltas = estado.Traspasos.Where(t => t.Documento.ReturnOf == original.Id).SelectMany(t => t.Documento.Lines).ToList();
            foreach (var renglon in (documento.Lines ?? new List<TransferLine>()).GroupBy(l => l.SourceLineNumber))
            {
                var linea = original.Lines.FirstOrDefault(l => l.LineNumber == renglon.Key)
                    ?? throw new ErrorNube(422, "El renglón " + renglon.Key + " no existe en el traspaso original.");
                if (renglon.Sum(l => l.Quantity) + devueltas.Where(l => l.SourceLineNumber == renglon.Key).Sum(l => l.Quantity) > linea.ReceivedQuantity)
                    throw new ErrorNube(422, "Sólo puedes devolver lo recibido de " + linea.Name + " que aún no se ha devuelto.");
            }
            return Respuesta.Json(new TransferReply { Document = Registrar(documento, equipo, "return").Documento });
        }

        [Ruta("GET", Traspasos + "transfers/sync")]
        private Respuesta SincronizarTraspasos(Solicitud s)
        {
            var equipo = EquipoConEpoca(s);
            if (!long.TryParse(s.Consulta["cursor"] ?? "0", NumberStyles.None, CultureInfo.InvariantCulture, out long cursor)) throw new ErrorNube(400, "Cursor inválido.");
            var cambios = estado.Traspasos
                .Where(t => t.Cambio > cursor && (t.Documento.OriginBranchId == equipo.BranchId || t.Documento.DestinationBranchId == equipo.BranchId))
                .OrderBy(t => t.Cambio).Take(100).ToList();
            HabilitacionDe(equipo.BranchId).LastSyncUtc = Ahora();
            return Respuesta.Json(new TransferReply { Documents = cambios.Select(t => t.Documento).ToList(), Cursor = cambios.Count == 0 ? cursor : cambios.Last().Cambio });
        }

        private Habilitacion HabilitacionDe(string sucursal) => estado.Habilitaciones.FirstOrDefault(h => h.BranchId == sucursal);

        /// <summary>El equipo del token con la época vigente de su sucursal en X-Transfer-Epoch, o 423.</summary>
        private Equipo EquipoConEpoca(Solicitud s)
        {
            var equipo = EquipoDe(s);
            var habilitacion = HabilitacionDe(equipo.BranchId);
            if (habilitacion == null || !habilitacion.Enabled)
                throw new ErrorNube(423, "Los traspasos de esta sucursal no están habilitados. Habilítalos de nuevo con la cuenta del dueño.");
            if (habilitacion.Epoch != s.Encabezados["X-Transfer-Epoch"])
                throw new ErrorNube(423, "Otra copia de esta sucursal habilitó los traspasos después; esta computadora ya no puede enviarlos.");
            return equipo;
        }

        private Traspaso TraspasoDe(string id) => estado.Traspasos.FirstOrDefault(t => t.Documento.Id == id) ?? throw new ErrorNube(404, "No existe el traspaso.");

        /// <summary>El documento ya registrado con el mismo Id (la misma operación), si es de esta sucursal.</summary>
        private Traspaso Previo(TransferDocument documento, Equipo equipo)
        {
            if (!Guid.TryParseExact(documento.Id, "N", out _)) throw new ErrorNube(400, "Identificador de operación inválido.");
            var previo = estado.Traspasos.FirstOrDefault(t => t.Documento.Id == documento.Id);
            if (previo != null && previo.Documento.OriginBranchId != equipo.BranchId) throw new ErrorNube(409, "El identificador ya pertenece a otro traspaso.");
            return previo;
        }

        /// <summary>Guarda un envío nuevo en tránsito, con los nombres de ambas sucursales y nada recibido aún.</summary>
        private Traspaso Registrar(TransferDocument documento, Equipo equipo, string tipo)
        {
            if (documento.Lines == null || documento.Lines.Count == 0 || documento.Lines.Any(l => l.Quantity <= 0))
                throw new ErrorNube(400, "El envío necesita renglones con cantidades mayores que cero.");
            if (documento.Lines.Select(l => l.LineNumber).Distinct().Count() != documento.Lines.Count) throw new ErrorNube(400, "Los renglones del envío se repiten.");
            foreach (var l in documento.Lines) { l.ReceivedQuantity = 0; l.ReservedQuantity = 0; }
            documento.Kind = tipo;
            documento.Status = "in_transit";
            documento.OriginBranchName = SucursalDe(equipo).Datos.Name;
            documento.DestinationBranchName = estado.Sucursales.First(x => x.Datos.Id == documento.DestinationBranchId).Datos.Name;
            documento.CreatedUtc = documento.CreatedUtc ?? Ahora();
            documento.UpdatedUtc = Ahora();
            var traspaso = new Traspaso { Documento = documento, Cambio = ++estado.CambioTraspasos };
            estado.Traspasos.Add(traspaso);
            return traspaso;
        }

        private static string Ahora() => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
    }
}
