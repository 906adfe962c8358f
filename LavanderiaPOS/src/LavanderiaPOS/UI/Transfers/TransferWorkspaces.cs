using System.Collections.Generic;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.UI.Transfers
{
    /// <summary>What MisSucursalesForm reads and changes: the state, the branches of the account and the alert hours.</summary>
    public interface ITransferBranchWorkspace
    {
        TransferWorkspaceState State();
        bool Can(string permission);
        Task SyncAsync();
        Task<List<TransferPeer>> DirectoryAsync();
        void SetAlertHours(int hours);
    }

    /// <summary>What TraspasosForm needs to dispatch, keep drafts and receive.</summary>
    public interface ITransferWorkspace
    {
        TransferWorkspaceState State();
        bool Can(string permission);
        List<TransferDocument> List();
        TransferDocument Detail(string id);
        List<Servicio> Products(string search);
        Task<List<TransferPeer>> PeersAsync();
        Task EnableAsync(CloudReply owner);
        Task SyncAsync();
        Task CancelDraftAsync(string id);
        Task<TransferDocument> DispatchAsync(string branch, List<TransferSendSelection> lines, string note, string operationId);
        TransferDocument SaveDraft(string branch, List<TransferSendSelection> lines, string note, string operationId);
        Task DispatchDraftAsync(string id);
        void CancelDraft(string id);
        Task ReceiveAsync(string id, List<TransferReceiveSelection> lines, string note, string operationId);
    }

    /// <summary>Returns of what this branch received; TraspasosForm offers them when its workspace has them.</summary>
    public interface ITransferReturnWorkspace
    {
        Task<TransferReply> ReturnOptionsAsync(string id);
        Task<TransferDocument> ReturnAsync(string id, List<TransferReturnLine> lines, string reason, string operationId);
    }
}
