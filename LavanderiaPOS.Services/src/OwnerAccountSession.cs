using System;
using Dalrarel.Access.Backups;

namespace LavanderiaPOS.Services
{
    /// <summary>
    /// The shared-account owner verified during the current local sign-in, kept only in memory. It is forgotten
    /// when the local session changes (AppServices.UsuarioActual calls Clear) and once its lifetime has passed.
    /// </summary>
    public sealed class OwnerAccountSession
    {
        /// <summary>
        /// Mask bit: the owner was checked against the account bound to this base before it was remembered. Asking
        /// for it checks the binding again, since the base may have been linked since.
        /// </summary>
        public const int Cuenta = 1;
        readonly Func<string> boundAccount;
        readonly TimeSpan lifetime;
        readonly object gate = new object();
        CloudReply owner;
        int mask;
        DateTime until;

        /// <summary>Without a lifetime the owner is kept thirty minutes.</summary>
        public OwnerAccountSession(OnlineLocalSession session, Func<string> boundAccount, TimeSpan? lifetime = null)
        {
            this.boundAccount = boundAccount;
            this.lifetime = lifetime ?? TimeSpan.FromMinutes(30);
        }

        public CloudReply Current() { return Current(0); }

        /// <summary>The remembered owner when it was remembered with every bit of mask, else null.</summary>
        public CloudReply Current(int mask)
        {
            lock (gate)
            {
                if (owner == null || DateTime.UtcNow >= until || (this.mask & mask) != mask)
                    return null;
                if ((mask & Cuenta) != 0)
                {
                    var bound = boundAccount();
                    if (!string.IsNullOrEmpty(bound) && bound != owner.AccountId) return null;
                }
                return Copia(owner);
            }
        }

        /// <summary>CloudBackupForm remembers an owner only after checking the bound account.</summary>
        public void Remember(CloudReply owner) { Remember(owner, Cuenta); }

        public void Remember(CloudReply owner, int mask)
        {
            lock (gate)
            {
                this.owner = Copia(owner);
                this.mask = mask;
                until = DateTime.UtcNow + lifetime;
            }
        }

        /// <summary>Each caller gets its own copy: some callers clear the token of the owner they were given.</summary>
        static CloudReply Copia(CloudReply o) => new CloudReply { Token = o.Token, AccountId = o.AccountId, Email = o.Email, State = o.State, OperationId = o.OperationId, Message = o.Message,
            DeviceToken = o.DeviceToken, DeviceId = o.DeviceId, BackupId = o.BackupId, Branch = o.Branch, Branches = o.Branches, Backups = o.Backups };

        public void Clear()
        {
            lock (gate) owner = null;
        }
    }
}
