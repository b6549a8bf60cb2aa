/*
 * Declares data access for unlock-ledger entries. Unlike the transaction repositories, it
 * identifies the actor by RequestUser rather than a Guid. Besides list, page, find, save and bulk
 * delete, it has lookup by a month-check model and a process status query.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.Model;
using GALREVAN.ZalroLio.Entities.UnlockLedger;

namespace GALREVAN.ZalroLio.Business.UnlockLedger
{
    public interface IUnlockLedgerRepository
    {
        /// <summary>
        /// Returns a List rather than an IEnumerable.
        /// </summary>
        Task<List<UnlockLedgerEntitty>> ListAllAsync(Guid applicationId, UnlockLedgerQueryModel queryModel);
        Task<Pagination<UnlockLedgerEntitty>> GetPageAsync(Guid applicationId, UnlockLedgerQueryModel queryModel);
        Task<UnlockLedgerEntitty> FindAsync(Guid applicationId, Guid id);
        /// <summary>
        /// Looks up by LedgerMonthCheckModel instead of by id.
        /// </summary>
        Task<UnlockLedgerEntitty> FindDateAsync(Guid applicationId, LedgerMonthCheckModel model);
        Task<UnlockLedgerEntitty> SaveAsync(Guid applicatonId, UnlockLedgerEntitty model, RequestUser actor);
        Task<IEnumerable<UnlockLedgerEntitty>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
        /// <summary>
        /// Keyed by both process id and invoice date.
        /// </summary>
        Task<UnlockLedgerProcessStatus> GetProcessAsync(Guid applicationId, Guid processId, DateTime invoiceDate);
    }
}
