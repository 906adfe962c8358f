using Kodomo.Access.Transfers;

namespace LavanderiaPOS.Data.Repositories
{
    /// <summary>
    /// Sync state kept locally for one device and branch.
    /// </summary>
    public sealed class TransferLocalState
    {
        public string AccountId { get; set; }
        public string BusinessId { get; set; }
        public string BranchId { get; set; }
        public string DatabaseId { get; set; }
        public string DeviceId { get; set; }
        public int Generation { get; set; }
        public string Epoch { get; set; }
        public bool Enabled { get; set; }
        public long LocalStockSequence { get; set; }
        public long ServerAckSequence { get; set; }
        public long SyncCursor { get; set; }
        public string BlockedReason { get; set; }
    }

    /// <summary>
    /// One queued outgoing transfer operation.
    /// </summary>
    public sealed class TransferOutboxEntry
    {
        public string OperationId { get; set; }
        public string OperationType { get; set; }
        public string DocumentId { get; set; }
        public string ReceiptId { get; set; }
        public string Payload { get; set; }
        public string PayloadHash { get; set; }
        public string RequestHash { get; set; }
        public long LocalSequence { get; set; }
    }

    /// <summary>
    /// A transfer receipt stored locally.
    /// </summary>
    public sealed class TransferLocalReceipt
    {
        public string Id { get; set; }
        public string DocumentId { get; set; }
        public string Payload { get; set; }
        public string PayloadHash { get; set; }
        public string Phase { get; set; }
        public long? LocalSequence { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// Rebuilt from Payload and PayloadHash on every read, with nothing cached, so a changed
        /// Payload shows on the next access and each read repeats the decode.
        /// </summary>
        public TransferReceiptRequest Request => TransferRepository.Decode<TransferReceiptRequest>(Payload, PayloadHash);
    }
}
