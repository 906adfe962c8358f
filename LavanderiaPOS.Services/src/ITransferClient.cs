/*
 * One async call sends data to a route with a token and an epoch string, and returns a
 * TransferReply; the cancellation token defaults to none.
 */
using System.Threading;
using System.Threading.Tasks;
using Dalrarel.Access.Transfers;

namespace LavanderiaPOS.Services
{
    public interface ITransferClient
    {
        Task<TransferReply> RequestAsync(
            string route,
            string token,
            object data,
            string epoch,
            CancellationToken cancellation = default);
    }
}
