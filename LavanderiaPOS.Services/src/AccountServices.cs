/*
 * Declares an account-setup flow as interfaces only. Prepare turns email setup choices, a local
 * password and an authorization PIN into an AccountServicesPreparation, which Start, Confirm and
 * Retry all take. The branch variant adds SelectBusiness, which takes that same preparation with a
 * business id or a flag to create a new business.
 */
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using LavanderiaPOS.Data;
using LavanderiaPOS.Data.Repositories;
using LavanderiaPOS.Services.Tenancy;

namespace LavanderiaPOS.Services
{
    public interface IAccountServicesFlow
    {
        AccountServicesDefaults Defaults();
        AccountServicesPreparation Prepare(EmailServicesSetupDraft choices, string localPassword, string authorizationPin);
        Task<CloudReply> Start(AccountServicesPreparation prepared, string mode, string password, string confirmation);
        Task<AccountServicesResult> Confirm(AccountServicesPreparation prepared, string operationId, string code);
        Task<AccountServicesResult> Retry(AccountServicesPreparation prepared);
    }

    public interface IAccountBranchServicesFlow : IAccountServicesFlow
    {
        Task<AccountServicesResult> SelectBusiness(AccountServicesPreparation prepared, string businessId, bool createNew);
    }
}
