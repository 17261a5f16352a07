using System.Threading.Tasks;
using System.Threading;
using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    /// <summary>
    /// Contracts for cryptographically appending events to a tamper-evident audit log.
    /// </summary>
    public interface IAuditLedgerService
    {
        /// <summary>
        /// Appends a new event block to the cryptographic audit log.
        /// </summary>
        Task<AuditEventRecord> AppendEventAsync(string eventType, string targetPath, string details, CancellationToken ct = default);

        /// <summary>
        /// Retrieves the latest cryptographically linked events up to a specified limit.
        /// </summary>
        Task<IReadOnlyList<AuditEventRecord>> GetLedgerAsync(int limit = 100, CancellationToken ct = default);

        /// <summary>
        /// Verifies the integrity of the entire audit ledger chain.
        /// Recomputes all hash links to ensure no tampering with historic events has occurred.
        /// </summary>
        Task<AuditLedgerValidationResult> VerifyLedgerIntegrityAsync(CancellationToken ct = default);
    }
}
