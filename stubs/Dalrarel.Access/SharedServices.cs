// Stand-in for the maker's Dalrarel.Access client library (served by no registry), written from its callers in
// Mi Lavandería POS: only the members they use.
using System.Text;
using Dalrarel.Access.Reports;

namespace Dalrarel.Access.SharedServices
{
    /// <summary>Servicios que el dueño elige para una sucursal en un solo paso.</summary>
    public sealed class ServicesPlan
    {
        public string SetupId { get; set; }
        public string Product { get; set; }
        public ReportIdentityContext ReportIdentity { get; set; }
        public bool Cuts { get; set; }
        public bool Daily { get; set; }
        public bool Weekly { get; set; }
        public bool Alerts { get; set; }
        public int Hour { get; set; }
        public string ReportRecipient { get; set; }
        public string Email { get; set; }
        public string Business { get; set; }
        public string Branch { get; set; }

        /// <summary>SHA-256 del plan en JSON: el consentimiento firmado queda atado a este plan exacto.</summary>
        public string Hash()
        {
            return AccessTokens.Hash(Encoding.UTF8.GetString(WireJson.Encode(this)));
        }
    }

    public sealed class SharedReportConsent
    {
        public string SetupId { get; set; }
        public string PlanHash { get; set; }
        public long Timestamp { get; set; }
    }

    public sealed class ServicesActivationRequest
    {
        public ServicesPlan Plan { get; set; }
        /// <summary>Consentimiento firmado por la identidad de informes (EmailReportService.SharedConsent).</summary>
        public SignedRequest ReportConsent { get; set; }
    }

    public sealed class ServicesActivationReply
    {
        /// <summary>Confirmación del servicio de informes, la que recibe EmailReportService.ApplyShared.</summary>
        public ReportResponse Reports { get; set; }
    }
}
