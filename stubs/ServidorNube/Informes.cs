// Stand-in for the maker's online services: the e-mail reports (the routes that ReportIdentity.cs lists) and the
// one-stop activation of shared/services/activate. Each installation signs its requests with its own key; the
// address is confirmed with a six-digit code written to the outbox, and each report is kept in <datos>/informes/ and
// written as readable text to the outbox instead of being e-mailed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Dalrarel.Access;
using Dalrarel.Access.Reports;
using Dalrarel.Access.SharedServices;

namespace ServidorNube
{
    public sealed partial class Estado
    {
        public List<AltaInformes> AltasInformes { get; set; } = new List<AltaInformes>();
        public List<ClienteInformes> ClientesInformes { get; set; } = new List<ClienteInformes>();
        /// <summary>Id de cada informe recibido y el cliente que lo envió.</summary>
        public List<InformeRecibido> InformesRecibidos { get; set; } = new List<InformeRecibido>();
    }

    /// <summary>Un enroll/start que espera su código.</summary>
    public sealed class AltaInformes { public string Id { get; set; } public string ClientId { get; set; } public Enrollment Datos { get; set; } public string CodigoHash { get; set; } public string VenceUtc { get; set; } public int Intentos { get; set; } }
    /// <summary>
    /// La llave que firma los informes de una sucursal. BranchId es la sucursal de informes de la base DatabaseId: un
    /// alta nueva de la misma base la conserva y retira la llave anterior.
    /// </summary>
    public sealed class ClienteInformes { public string ClientId { get; set; } public string Modulus { get; set; } public string Exponent { get; set; } public string BranchId { get; set; } public string DatabaseId { get; set; } public string Email { get; set; } public string Business { get; set; } public string Branch { get; set; } public string AccountId { get; set; } }
    public sealed class InformeRecibido { public string Id { get; set; } public string ClientId { get; set; } public string RecibidoUtc { get; set; } }

    public sealed partial class Servidor
    {
        public const string Informes = "lavanderia-local-informes/api/v1/";

        [Ruta("POST", Informes + "enroll/start")]
        private Respuesta IniciarAltaInformes(Solicitud s)
        {
            var firmada = s.Leer<SignedRequest>();
            var alta = firmada.Read<Enrollment>();
            if (firmada.Operation != "enroll/start" || firmada.ClientId != SignedRequest.ClientIdOf(alta.Modulus, alta.Exponent) || !firmada.Verify(alta.Modulus, alta.Exponent))
                throw new ErrorNube(401, "La solicitud no está firmada por la llave que presenta.");
            Reciente(alta.Timestamp);
            string correo = (alta.Email ?? "").Trim().ToLowerInvariant();
            if (correo.IndexOf('@') <= 0) throw new ErrorNube(400, "Escribe un correo válido.");
            if (!Guid.TryParseExact(alta.DatabaseId, "N", out _)) throw new ErrorNube(400, "Identificador de base inválido.");
            string codigo = SeisDigitos();
            var pendiente = new AltaInformes { Id = Guid.NewGuid().ToString("N"), ClientId = firmada.ClientId, Datos = alta, VenceUtc = Dentro(TimeSpan.FromMinutes(10)) };
            pendiente.CodigoHash = AccessTokens.Hash(pendiente.Id + codigo);
            estado.AltasInformes.RemoveAll(a => Vencido(a.VenceUtc) || a.ClientId == pendiente.ClientId);
            estado.AltasInformes.Add(pendiente);
            Buzon(correo, "Autoriza los informes de " + alta.Business, "Tu código para recibir los informes de " + alta.Business + " · " + alta.Branch + " es " + codigo + ". Vence en diez minutos.");
            return Respuesta.Json(new ReportResponse { RequestId = pendiente.Id, ClientId = pendiente.ClientId, State = "challenge-requested",
                Message = "Enviamos un código de seis dígitos a " + correo + ". Escríbelo para activar los informes." });
        }

        [Ruta("POST", Informes + "enroll/confirm")]
        private Respuesta ConfirmarAltaInformes(Solicitud s)
        {
            var firmada = s.Leer<SignedRequest>();
            var confirmacion = firmada.Read<Confirmation>();
            var pendiente = estado.AltasInformes.FirstOrDefault(a => a.Id == confirmacion.RequestId && a.ClientId == firmada.ClientId && !Vencido(a.VenceUtc))
                ?? throw new ErrorNube(410, "El código venció o ya se usó. Solicita uno nuevo.");
            if (firmada.Operation != "enroll/confirm" || !firmada.Verify(pendiente.Datos.Modulus, pendiente.Datos.Exponent))
                throw new ErrorNube(401, "La confirmación no está firmada por la llave que pidió el código.");
            Reciente(confirmacion.Timestamp);
            if (AccessTokens.Hash(pendiente.Id + confirmacion.Code) != pendiente.CodigoHash)
            {
                if (++pendiente.Intentos >= 5) estado.AltasInformes.Remove(pendiente);
                throw new ErrorNube(400, "El código no es correcto. Revisa los seis números del correo más reciente.");
            }
            estado.AltasInformes.Remove(pendiente);
            var alta = pendiente.Datos;
            var cliente = RegistrarInformes(pendiente.ClientId, alta.Modulus, alta.Exponent, alta.DatabaseId, alta.Email.Trim().ToLowerInvariant(), alta.Business, alta.Branch, null);
            return Respuesta.Json(new ReportResponse { RequestId = pendiente.Id, ClientId = cliente.ClientId, BranchId = cliente.BranchId, State = "verified",
                Message = "Correo verificado. Los informes se enviarán a " + cliente.Email + "." });
        }

        /// <summary>Guarda el documento y lo "envía": su texto queda en el buzón del destinatario. El mismo Id no se guarda dos veces.</summary>
        [Ruta("POST", Informes + "reports")]
        private Respuesta RecibirInforme(Solicitud s)
        {
            var firmada = s.Leer<SignedRequest>();
            var cliente = ClienteFirmante(firmada, "reports");
            var informe = firmada.Read<ReportDocument>();
            if (string.IsNullOrEmpty(informe.Id) || informe.Id.Length != 64 || informe.Id.Any(ch => !Uri.IsHexDigit(ch))) throw new ErrorNube(400, "Identificador de informe inválido.");
            if (informe.BranchId != cliente.BranchId) throw new ErrorNube(403, "El informe no corresponde a la sucursal de esta llave.");
            if (!estado.InformesRecibidos.Any(r => r.Id == informe.Id))
            {
                File.WriteAllText(Path.Combine(Carpeta("informes", cliente.BranchId), informe.Id + ".json"), firmada.Payload);
                Buzon(cliente.Email, Titulo(informe) + " · " + cliente.Business + " · " + cliente.Branch, Texto(informe, cliente));
                estado.InformesRecibidos.Add(new InformeRecibido { Id = informe.Id, ClientId = cliente.ClientId, RecibidoUtc = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture) });
            }
            return Respuesta.Json(new ReportResponse { RequestId = informe.Id, ClientId = cliente.ClientId, BranchId = cliente.BranchId, State = "sent", Message = "Informe enviado a " + cliente.Email + "." });
        }

        [Ruta("POST", Informes + "status")]
        private Respuesta EstadoInforme(Solicitud s)
        {
            var firmada = s.Leer<SignedRequest>();
            var cliente = ClienteFirmante(firmada, "status");
            var consulta = firmada.Read<ReportStatusRequest>();
            var recibido = estado.InformesRecibidos.FirstOrDefault(r => r.Id == consulta.Id && r.ClientId == cliente.ClientId);
            return Respuesta.Json(new ReportResponse { RequestId = consulta.Id, ClientId = cliente.ClientId, BranchId = cliente.BranchId,
                State = recibido != null ? "sent" : "failed", Message = recibido != null ? "Informe enviado el " + recibido.RecibidoUtc + "." : "El servicio no recibió este informe." });
        }

        /// <summary>
        /// El dueño verificado activa los informes sin otro código: el consentimiento debe estar firmado por la llave del
        /// plan, para este plan exacto, y el plan debe ser del correo de la cuenta.
        /// </summary>
        [Ruta("POST", Respaldos + "shared/services/activate")]
        private Respuesta ActivarServicios(Solicitud s)
        {
            var cuenta = Dueno(s);
            var datos = s.Leer<ServicesActivationRequest>();
            var plan = datos.Plan;
            var llaveInformes = plan?.ReportIdentity ?? throw new ErrorNube(400, "El plan no trae la identidad de informes.");
            var consentimiento = datos.ReportConsent ?? throw new ErrorNube(400, "Falta el consentimiento firmado de los informes.");
            if (consentimiento.Operation != "shared/enroll" || consentimiento.ClientId != SignedRequest.ClientIdOf(llaveInformes.Modulus, llaveInformes.Exponent)
                || !consentimiento.Verify(llaveInformes.Modulus, llaveInformes.Exponent))
                throw new ErrorNube(401, "El consentimiento no está firmado por la identidad de informes del plan.");
            var acuerdo = consentimiento.Read<SharedReportConsent>();
            if (acuerdo.SetupId != plan.SetupId || acuerdo.PlanHash != plan.Hash()) throw new ErrorNube(409, "El consentimiento corresponde a otro plan. Prepara otra autorización.");
            Reciente(acuerdo.Timestamp);
            if (plan.Email != cuenta.Email) throw new ErrorNube(403, "El plan no es del correo de esta cuenta.");
            if (!Guid.TryParseExact(llaveInformes.DatabaseId, "N", out _)) throw new ErrorNube(400, "Identificador de base inválido.");
            string destinatario = (plan.ReportRecipient ?? plan.Email).Trim().ToLowerInvariant();
            var cliente = RegistrarInformes(consentimiento.ClientId, llaveInformes.Modulus, llaveInformes.Exponent, llaveInformes.DatabaseId, destinatario, plan.Business, plan.Branch, cuenta.Id);
            var elegidos = new[] { plan.Cuts ? "cada corte de caja" : null, plan.Daily ? "un resumen diario" : null, plan.Weekly ? "un resumen semanal" : null }.Where(x => x != null).ToList();
            string lista = elegidos.Count > 1 ? string.Join(", ", elegidos.Take(elegidos.Count - 1)) + " y " + elegidos.Last() : elegidos.FirstOrDefault();
            Buzon(destinatario, "Informes activados", "Recibirás " + lista + " de " + plan.Business + " · " + plan.Branch + " a partir de las " + plan.Hour + ":00.");
            return Respuesta.Json(new ServicesActivationReply { Reports = new ReportResponse { ClientId = cliente.ClientId, BranchId = cliente.BranchId, State = "verified",
                Message = "Informes activos para " + destinatario + "." } });
        }

        /// <summary>Registra la llave como la de la sucursal de informes de la base; la sucursal se conserva si la base ya tenía una.</summary>
        private ClienteInformes RegistrarInformes(string clientId, string modulus, string exponent, string database, string correo, string negocio, string sucursal, string cuenta)
        {
            var anterior = estado.ClientesInformes.FirstOrDefault(c => c.DatabaseId == database);
            estado.ClientesInformes.RemoveAll(c => c.DatabaseId == database || c.ClientId == clientId);
            var cliente = new ClienteInformes { ClientId = clientId, Modulus = modulus, Exponent = exponent, DatabaseId = database, Email = correo, Business = negocio, Branch = sucursal,
                BranchId = anterior?.BranchId ?? Guid.NewGuid().ToString("N"), AccountId = cuenta ?? anterior?.AccountId };
            estado.ClientesInformes.Add(cliente);
            return cliente;
        }

        /// <summary>El cliente registrado que firmó la solicitud de esta operación, o 401.</summary>
        private ClienteInformes ClienteFirmante(SignedRequest firmada, string operacion)
        {
            var cliente = estado.ClientesInformes.FirstOrDefault(c => c.ClientId == firmada.ClientId)
                ?? throw new ErrorNube(401, "Esta computadora ya no está autorizada para enviar informes. Verifica el correo de nuevo.");
            if (firmada.Operation != operacion || !firmada.Verify(cliente.Modulus, cliente.Exponent)) throw new ErrorNube(401, "La solicitud no está firmada por la llave de esta sucursal.");
            return cliente;
        }

        /// <summary>Una solicitud firmada vale diez minutos antes o después de la hora del servidor.</summary>
        private static void Reciente(long timestamp)
        {
            if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timestamp) > 600)
                throw new ErrorNube(400, "La fecha y hora de esta computadora no son correctas. Corrígelas y vuelve a intentar.");
        }

        private static string Titulo(ReportDocument informe)
        {
            switch (informe.Kind)
            {
                case "corte": return "Corte de caja";
                case "diario": return "Informe diario del " + informe.From.Substring(0, 10);
                case "semanal": return "Informe semanal del " + informe.From.Substring(0, 10);
                case "prueba": return "Informe de prueba";
                default: return "Informe " + informe.Kind;
            }
        }

        /// <summary>El informe como lo leería el destinatario en el correo.</summary>
        private static string Texto(ReportDocument r, ClienteInformes cliente)
        {
            var t = new StringBuilder();
            string Monto(decimal valor) => (r.Currency ?? "$") + valor.ToString("N2", CultureInfo.InvariantCulture);
            t.AppendLine(Titulo(r) + " — " + cliente.Business + " · " + cliente.Branch);
            t.AppendLine("Periodo: " + r.From + " a " + r.Until + " · generado " + r.Generated);
            t.AppendLine();
            t.AppendLine("Tickets: " + r.Tickets + "   Ventas: " + Monto(r.Sales));
            t.AppendLine("Efectivo: " + Monto(r.Cash) + "   Tarjeta: " + Monto(r.Card) + "   Transferencia: " + Monto(r.Transfer));
            t.AppendLine("Gastos: " + Monto(r.Expenses) + "   Compras: " + Monto(r.Purchases) + "   Descuentos: " + Monto(r.Discounts));
            t.AppendLine("Saldo por cobrar: " + Monto(r.Outstanding) + "   Utilidad estimada: " + Monto(r.EstimatedProfit));
            if (r.Boxes.Count > 0)
            {
                t.AppendLine();
                t.AppendLine("Cajas:");
                foreach (var b in r.Boxes)
                    t.AppendLine("  " + b.Box + " · " + b.Cashier + " (" + b.State + "): " + b.Tickets + " tickets, ventas " + Monto(b.Sales) + ", efectivo " + Monto(b.Cash) + ", tarjeta " + Monto(b.Card)
                        + ", entradas " + Monto(b.Entries) + ", retiros " + Monto(b.Withdrawals) + (b.CutId > 0 ? ", fondo " + Monto(b.Opening) + ", esperado " + Monto(b.Expected) + ", contado " + Monto(b.Counted) + ", diferencia " + Monto(b.Difference) : ""));
            }
            if (r.Top != null && r.Top.Count > 0)
            {
                t.AppendLine();
                t.AppendLine("Lo más vendido:");
                foreach (var p in r.Top) t.AppendLine("  " + p.Name + ": " + p.Quantity.ToString("0.##", CultureInfo.InvariantCulture) + " · " + Monto(p.Sales));
            }
            if (r.IncludeAlerts) t.AppendLine().AppendLine("Insumos en o bajo su mínimo: " + r.LowStock);
            return t.ToString().TrimEnd();
        }
    }
}
