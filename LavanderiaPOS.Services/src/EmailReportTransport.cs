/*
 * Declares how a signed report request is built and sent. IReportIdentity exposes an installation
 * id, a client id and Modulus and Exponent strings, and Sign wraps a named operation and its
 * payload into a SignedRequest. IEmailReportTransport posts that request to a route.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Dalrarel.Access.Reports;
using LavanderiaPOS.Data;
using LavanderiaPOS.Data.Repositories;

namespace LavanderiaPOS.Services
{
    public interface IReportIdentity
    {
        bool Exists { get; }
        string InstallationId { get; }
        string Modulus { get; }
        string Exponent { get; }
        string ClientId { get; }
        void Create();
        SignedRequest Sign<T>(string operation, T payload);
    }

    public interface IEmailReportTransport
    {
        Task<ReportResponse> Post(string route, SignedRequest request);
    }
}
