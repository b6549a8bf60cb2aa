/*
 * Service contract for unlock-ledger entries. It adds month and lock checks and per-entry actions
 * on top of the repository's reads and writes. Each action takes an entry id and the acting
 * RequestUser and returns the entry. GetProcessAsync lets callers query a process by id and
 * invoice date.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.Model;
using GALREVAN.ZalroLio.Entities.UnlockLedger;

namespace GALREVAN.ZalroLio.Business.UnlockLedger
{
    public interface IUnlockLedgerService
    {
        Task<Pagination<UnlockLedgerEntitty>> GetPageAsync(Guid applicationId, UnlockLedgerQueryModel queryModel);
        Task<List<UnlockLedgerEntitty>> ListAllAsync(Guid applicationId, UnlockLedgerQueryModel queryModel);
        Task<UnlockLedgerEntitty> FindAsync(Guid applicationId, Guid id);
        /// <summary>
        /// isCreateOrder and isCalculate default to false, so callers that omit them get neither
        /// step requested.
        /// </summary>
        Task<UnlockLedgerEntitty> SaveAsync(Guid applicationId, UnlockLedgerEntitty model, RequestUser actor, bool isCreateOrder = false, bool isCalculate = false);
        Task<UnlockLedgerEntitty> DeleteAsync(Guid applicationId, Guid id);
        Task<IEnumerable<UnlockLedgerEntitty>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
        /// <summary>
        /// userId is nullable here, unlike the RequestUser taken by the write members.
        /// </summary>
        Task<bool> CheckMonthCreated(Guid applicationId, LedgerMonthCheckModel model, Guid? userId);
        /// <summary>
        /// Uses the same month-check model and nullable userId as CheckMonthCreated.
        /// </summary>
        Task<bool> CheckLockStatus(Guid applicationId, LedgerMonthCheckModel model, Guid? userId);
        /// <summary>
        /// This and the next three members share one shape: entry id plus actor, returning the
        /// entry.
        /// </summary>
        Task<UnlockLedgerEntitty> LockAsync(Guid applicationId, Guid id, RequestUser actor);
        Task<UnlockLedgerEntitty> CreateOrdersAsync(Guid applicationId, Guid id, RequestUser actor);
        Task<UnlockLedgerEntitty> GenerateReport(Guid applicationId, Guid id, RequestUser actor);
        Task<UnlockLedgerEntitty> CalculateTransaction(Guid applicationId, Guid id, RequestUser actor);
        Task<UnlockLedgerProcessStatus> GetProcessAsync(Guid applicationId, Guid processId, DateTime invoiceDate);
    }
}
