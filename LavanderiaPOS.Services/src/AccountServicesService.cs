// Configuración de servicios en un solo paso. Rutas, todas en la raíz de respaldos (.../lavanderia-local-respaldos/api/v1/,
// CloudBackupClient), salvo la recuperación de acceso, que va por EmailAccessService (ver sus rutas):
//   POST shared/account/{register|login|reset} CloudAuthRequest {Email, Password, NewPassword}
//        -> CloudReply {State "challenge-requested", OperationId, Message}; el código de seis dígitos llega por correo.
//   POST shared/account/confirm CloudAuthRequest {OperationId, Code} -> CloudReply {State "verified", Email, Token, AccountId}.
//   GET  branches (Bearer dueño) -> CloudReply {Branches}; POST branches/link: CloudBackupService.Link.
//   POST shared/services/activate (Bearer dueño) ServicesActivationRequest {Plan, ReportConsent}
//        -> ServicesActivationReply {Reports: ReportResponse {ClientId, BranchId, State}}. Plan describe los informes
//        elegidos y la identidad de informes de esta base; ReportConsent es un SignedRequest (operación "shared/enroll",
//        contenido SharedReportConsent {SetupId, PlanHash = Plan.Hash(), Timestamp}) firmado con la llave de la identidad
//        de informes (RSA PKCS#1 v1.5, SHA-256, sobre ClientId, Operation y Payload separados por saltos de línea), que el
//        servicio comprueba con Plan.ReportIdentity.Modulus/Exponent. Con esa firma y el dueño verificado, el servicio
//        registra el cliente de informes (ClientId = SignedRequest.ClientIdOf) para el correo del plan sin otro código.
// Este servicio no comprueba firmas del servidor; las del servicio de acceso las comprueba EmailAccessService.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using Dalrarel.Access.SharedServices;
using LavanderiaPOS.Data;
using LavanderiaPOS.Services.Tenancy;

namespace LavanderiaPOS.Services
{
    [Flags]
    public enum AccountAuthorizationActions
    {
        None = 0,
        LinkBranch = 1,
        PrepareReports = 2,
        EnableTransfers = 4,
        VerifyRecovery = 8
    }

    /// <summary>
    /// What the local administrator authorized with the local password for one services setup: the chosen services,
    /// only while the same user stays signed in and for a limited time.
    /// </summary>
    public sealed class AccountServicesAuthorization
    {
        readonly OnlineLocalSession session;
        readonly long revision;
        readonly int userId;
        readonly DateTime until;
        public AccountAuthorizationActions Actions { get; }

        internal AccountServicesAuthorization(OnlineLocalSession session, int userId, AccountAuthorizationActions actions, TimeSpan lifetime)
        {
            this.session = session;
            revision = session.Revision;
            this.userId = userId;
            Actions = actions;
            until = DateTime.UtcNow + lifetime;
        }

        public void Require(AccountAuthorizationActions action)
        {
            if (session.Revision != revision || session.UsuarioActual?.Id != userId || DateTime.UtcNow >= until)
                throw new InvalidOperationException("La autorización de esta configuración venció. Vuelve a empezar y escribe tu contraseña local.");
            if ((Actions & action) != action) throw new InvalidOperationException("Ese servicio no está entre los que elegiste.");
        }
    }

    /// <summary>
    /// Account, branch and the chosen services in one flow: the owner's shared account is verified with an e-mailed
    /// code, then this computer is authorized as the branch's primary, the e-mail reports and transfers are activated,
    /// and the local user's recovery e-mail is confirmed with a second code. A step that fails can be retried without
    /// another account code.
    /// </summary>
    public sealed class AccountServicesService : IAccountBranchServicesFlow
    {
        readonly OnlineLocalSession session;
        readonly OnlineLocalAuth auth;
        readonly OnlineLocalConfig config;
        readonly EmailAccessService access;
        readonly EmailReportService reports;
        readonly CloudBackupService cloud;
        readonly CloudBackupClient remote;
        readonly TimeSpan lifetime;
        Func<CloudReply, AccountServicesAuthorization, Task> transfers;

        /// <summary>Receives each verified owner and the OwnerAccountSession mask it was checked for.</summary>
        public Action<CloudReply, int> AccountVerified { get; set; }

        /// <summary>Without a lifetime an authorization lasts thirty minutes.</summary>
        public AccountServicesService(SqliteConnectionFactory factory, OnlineLocalSession session, OnlineLocalAuth auth,
            OnlineLocalConfig config, EmailAccessService access, EmailReportService reports, CloudBackupService cloud,
            CloudBackupClient remote = null, TimeSpan? lifetime = null)
        {
            this.session = session;
            this.auth = auth;
            this.config = config;
            this.access = access;
            this.reports = reports;
            this.cloud = cloud;
            this.remote = remote ?? new CloudBackupClient(AppServices.RaizNube() + "lavanderia-local-respaldos/api/v1/");
            this.lifetime = lifetime ?? TimeSpan.FromMinutes(30);
        }

        /// <summary>How transfers are turned on once the branch is authorized.</summary>
        public void ConfigureTransfers(Func<CloudReply, AccountServicesAuthorization, Task> enable) { transfers = enable; }

        public AccountServicesDefaults Defaults()
        {
            return new AccountServicesDefaults
            {
                Email = config.Get("nube.correo", config.Get(EmailServicesSetupDraft.EmailKey)),
                Branch = config.Get("nube.sucursal-nombre", config.Get(EmailServicesSetupDraft.BranchKey, "Principal")),
                NeedsLocalPassword = true,
                Summary = "Un solo correo para recuperar tu acceso, recibir informes y respaldar en la nube. Activa sólo lo que necesites; puedes cambiarlo después."
            };
        }

        public AccountServicesPreparation Prepare(EmailServicesSetupDraft choices, string localPassword, string authorizationPin)
        {
            if (choices == null) throw new ArgumentException("Elige al menos un servicio o selecciona Omitir y empezar.");
            // This system has no authorization PIN; OnlineLocalAuth refuses one with its explanation.
            if (!string.IsNullOrEmpty(authorizationPin)) auth.AutorizarPorPin(authorizationPin, "config.cambiar");
            var user = session.UsuarioActual ?? throw new InvalidOperationException("Inicia sesión con un administrador para configurar los servicios.");
            if (auth.Login(user.NombreUsuario, localPassword ?? "")?.Id != user.Id) throw new ArgumentException("Tu contraseña local no es correcta.");
            if (!auth.ObtenerPermisos(user.Id).Contains("config.cambiar")) throw new InvalidOperationException("Tu usuario no puede configurar los servicios de la cuenta.");
            var actions = (choices.Cloud ? AccountAuthorizationActions.LinkBranch : 0) | (choices.Reports ? AccountAuthorizationActions.PrepareReports : 0) |
                (choices.Transfers ? AccountAuthorizationActions.EnableTransfers : 0) | (choices.Recovery ? AccountAuthorizationActions.VerifyRecovery : 0);
            return new AccountServicesPreparation
            {
                Choices = choices,
                Authorization = new AccountServicesAuthorization(session, user.Id, actions, lifetime),
                SetupId = Guid.NewGuid().ToString("N")
            };
        }

        public async Task<CloudReply> Start(AccountServicesPreparation prepared, string mode, string password, string confirmation)
        {
            Require(prepared, AccountAuthorizationActions.None);
            var email = CloudAccountValidation.Validate(mode, prepared.Choices.Email, password, confirmation);
            prepared.Owner = null; prepared.OperationId = null;
            // The mode is part of the route; Validate allows only register, login and reset.
            var reply = await remote.Request("shared/account/" + mode, null, new CloudAuthRequest { Email = email, Password = password, NewPassword = password });
            if (reply.State != "challenge-requested" || !Guid.TryParseExact(reply.OperationId, "N", out _))
                throw new InvalidOperationException("Revisa el correo, la contraseña y la opción de cuenta. No se solicitó un código válido.");
            prepared.Mode = mode; prepared.OperationId = reply.OperationId;
            return reply;
        }

        /// <summary>
        /// Confirms the account code, or, once the owner is verified, the recovery code; then goes on with the
        /// remaining steps.
        /// </summary>
        public async Task<AccountServicesResult> Confirm(AccountServicesPreparation prepared, string operationId, string code)
        {
            Require(prepared, AccountAuthorizationActions.None);
            code = (code ?? "").Trim();
            if (prepared.Owner == null)
            {
                if (operationId == null || operationId != prepared.OperationId) throw new InvalidOperationException("Solicita primero el código de tu cuenta compartida.");
                if (code.Length != 6 || code.Any(ch => ch < '0' || ch > '9')) throw new ArgumentException("Escribe los seis números del código. Si no llegó, solicítalo de nuevo.");
                var owner = await remote.Request("shared/account/confirm", null, new CloudAuthRequest { OperationId = operationId, Code = code });
                if (owner.State != "verified" || owner.Email != prepared.Choices.Email || string.IsNullOrEmpty(owner.Token) || !Guid.TryParseExact(owner.AccountId, "N", out _))
                    throw new InvalidOperationException("La cuenta todavía no quedó verificada para este correo. Vuelve a solicitar un código.");
                var bound = cloud.BoundAccount;
                if (!string.IsNullOrEmpty(bound) && bound != owner.AccountId)
                    throw new InvalidOperationException("La cuenta no corresponde al dueño de esta sucursal. No se cambió su vínculo.");
                // After a password reset the service withdraws the device authorizations, so this primary
                // authorizes again below.
                if (prepared.Mode == "reset") cloud.RequireDeviceAuthorization();
                prepared.Owner = owner; prepared.OperationId = null;
                AccountVerified?.Invoke(owner, OwnerAccountSession.Cuenta);
            }
            else
            {
                Require(prepared, AccountAuthorizationActions.VerifyRecovery);
                if (operationId == null || operationId != prepared.RecoveryRequestId) throw new InvalidOperationException("Solicita otro código para confirmar tu correo de recuperación.");
                prepared.EmergencyCodes = (await access.Verify(operationId, code)).EmergencyCodes;
                prepared.RecoveryRequestId = null;
            }
            return await Continue(prepared);
        }

        /// <summary>Runs again the steps that have not finished; at the recovery step it sends a new code.</summary>
        public Task<AccountServicesResult> Retry(AccountServicesPreparation prepared)
        {
            Require(prepared, AccountAuthorizationActions.None);
            return Continue(prepared);
        }

        public Task<AccountServicesResult> SelectBusiness(AccountServicesPreparation prepared, string businessId, bool createNew)
        {
            Require(prepared, AccountAuthorizationActions.LinkBranch);
            if (!createNew && prepared.Businesses?.Any(b => b.BusinessId == businessId) != true) throw new ArgumentException("Elige el negocio de esta sucursal.");
            prepared.BusinessId = createNew ? null : businessId;
            prepared.BusinessChosen = true;
            return Continue(prepared);
        }

        static void Require(AccountServicesPreparation prepared, AccountAuthorizationActions action)
        {
            if (prepared?.Authorization == null) throw new InvalidOperationException("Autoriza primero esta configuración.");
            prepared.Authorization.Require(action);
        }

        async Task<AccountServicesResult> Continue(AccountServicesPreparation prepared)
        {
            var choices = prepared.Choices;
            var owner = prepared.Owner ?? throw new InvalidOperationException("Verifica primero tu cuenta compartida.");
            if (choices.Cloud && !prepared.Linked)
            {
                Require(prepared, AccountAuthorizationActions.LinkBranch);
                if (cloud.State() == null)
                {
                    var list = await remote.Request("branches", owner.Token);
                    if (list.Branches == null) throw new InvalidOperationException("No se pudo consultar la lista de sucursales.");
                    string database = cloud.DatabaseId(), linked = config.Get("nube.sucursal-id");
                    // The branch of this same base is authorized again, replacing its previous primary. Branches of
                    // other bases are never linked here: they are recovered on a new computer.
                    var existing = list.Branches.FirstOrDefault(b => b.DatabaseId == database && (linked == "" || b.Id == linked));
                    if (existing != null) await cloud.Link(owner, existing.Business, existing.Name, existing);
                    else
                    {
                        if (!prepared.BusinessChosen)
                        {
                            var businesses = list.Branches.GroupBy(b => b.BusinessId).Select(g => g.First()).ToList();
                            if (choices.BranchPurpose == "new-branch" && businesses.Count == 1) prepared.BusinessId = businesses[0].BusinessId;
                            else if (choices.BranchPurpose != "new-business" && businesses.Count > 0)
                            {
                                prepared.Businesses = businesses;
                                return new AccountServicesResult { State = "choose-business", Businesses = businesses,
                                    Message = "Tu cuenta ya tiene negocios. Elige el de esta sucursal o crea uno nuevo." };
                            }
                        }
                        await cloud.Link(owner, config.NegocioNombre, choices.Branch, null, prepared.BusinessId);
                    }
                }
                prepared.Linked = true;
            }
            if (choices.Reports && !prepared.ReportsActive)
            {
                var plan = new ServicesPlan
                {
                    SetupId = prepared.SetupId, Product = "mi-lavanderia-pos",
                    ReportIdentity = reports.PrepareSharedIdentity(prepared.Authorization),
                    Cuts = choices.Cuts, Daily = choices.Daily, Weekly = choices.Weekly, Alerts = choices.Alerts, Hour = choices.Hour,
                    ReportRecipient = choices.Email, Email = owner.Email, Business = config.NegocioNombre, Branch = choices.Branch
                };
                var reply = await remote.ActivateServices(new ServicesActivationRequest { Plan = plan, ReportConsent = reports.SharedConsent(plan, prepared.Authorization) }, owner.Token);
                await reports.ApplyShared(plan, reply.Reports, prepared.Authorization);
                prepared.ReportsActive = true;
            }
            if (choices.Transfers && !prepared.TransfersActive)
            {
                if (transfers == null) throw new InvalidOperationException("Los traspasos no están disponibles en este equipo.");
                await transfers(owner, prepared.Authorization);
                prepared.TransfersActive = true;
            }
            if (choices.Recovery && prepared.EmergencyCodes == null)
            {
                Require(prepared, AccountAuthorizationActions.VerifyRecovery);
                var started = await access.BeginVerification(choices.Email);
                prepared.RecoveryRequestId = started.RequestId;
                return new AccountServicesResult { State = "recovery-code", OperationId = started.RequestId, Message = started.Message };
            }
            var active = new[] { choices.Cloud ? "respaldo en la nube" : null, choices.Reports ? "informes por correo" : null,
                choices.Transfers ? "traspasos entre sucursales" : null, choices.Recovery ? "recuperación de acceso por correo" : null };
            return new AccountServicesResult { State = "complete", EmergencyCodes = prepared.EmergencyCodes,
                Message = "Servicios activos: " + string.Join(", ", active.Where(x => x != null)) + "." };
        }
    }
}

namespace LavanderiaPOS.Services.Tenancy
{
    /// <summary>What the services form shows first.</summary>
    public sealed class AccountServicesDefaults
    {
        public string Email { get; set; }
        public string Branch { get; set; }
        /// <summary>Null, "existing", "new-business" or "new-branch", as in EmailServicesSetupDraft.</summary>
        public string BranchPurpose { get; set; }
        public bool NeedsLocalPassword { get; set; }
        public string Summary { get; set; }
    }

    /// <summary>State of one setup, from Prepare to the last step; the service fills it.</summary>
    public sealed class AccountServicesPreparation
    {
        public EmailServicesSetupDraft Choices { get; internal set; }
        public AccountServicesAuthorization Authorization { get; internal set; }
        public string SetupId { get; internal set; }
        public string Mode { get; internal set; }
        public string OperationId { get; internal set; }
        public CloudReply Owner { get; internal set; }
        public List<CloudBranch> Businesses { get; internal set; }
        public bool BusinessChosen { get; internal set; }
        public string BusinessId { get; internal set; }
        public bool Linked { get; internal set; }
        public bool ReportsActive { get; internal set; }
        public bool TransfersActive { get; internal set; }
        public string RecoveryRequestId { get; internal set; }
        public string[] EmergencyCodes { get; internal set; }
    }

    /// <summary>
    /// State "complete"; "choose-business" (Businesses, answer with SelectBusiness); or "recovery-code" (Confirm with
    /// OperationId and the code e-mailed for the recovery address).
    /// </summary>
    public sealed class AccountServicesResult
    {
        public string State { get; set; }
        public string Message { get; set; }
        public string OperationId { get; set; }
        public List<CloudBranch> Businesses { get; set; }
        /// <summary>The new emergency codes, shown once.</summary>
        public string[] EmergencyCodes { get; set; }
    }
}
