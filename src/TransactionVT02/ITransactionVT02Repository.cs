/*
 * Declares data access for VT02 transaction records, with the same member shapes as the Singtel
 * repository. Every member takes the application id first, and writes add the actor id. Besides
 * entity CRUD and paging, it maps and deletes transactions by billing period.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionVT02
{
    public interface ITransactionVT02Repository
    {
        Task<TransactionVT02Entity> SaveAsync(Guid applicationId, TransactionVT02Entity record, Guid actorId);

        Task<IEnumerable<TransactionVT02Entity>> SaveAsync(Guid applicationId, IEnumerable<TransactionVT02Entity> records, Guid actorId);

        /// <summary>
        /// Input is a patch model, but the result is the full entity.
        /// </summary>
        Task<TransactionVT02Entity> PatchUpdateAsync(Guid applicationId, TransactionVT02PatchModel record, Guid actorId);

        Task<IEnumerable<TransactionVT02Entity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionVT02PatchModel> records, Guid actorId);

        Task<IEnumerable<TransactionVT02Entity>> ListAllAsync(Guid applicationId, TransactionVT02QueryModel queryModel);

        Task<Pagination<TransactionVT02Entity>> GetPageAsync(Guid applicationId, TransactionVT02QueryModel queryModel);

        Task<TransactionVT02Entity> FindAsync(Guid applicationId, Guid id);

        Task<TransactionVT02Entity> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<TransactionVT02Entity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);

        /// <summary>
        /// Takes the application id, billing period and invoice date, with no actor id, matching
        /// the Singtel signature.
        /// </summary>
        Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate);

        Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId);
        /// <summary>
        /// Takes several billing period ids under a singular parameter name.
        /// </summary>
        Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodId);
        /// <summary>
        /// Unlike GetPageAsync, this returns service models rather than entities.
        /// </summary>
        Task<Pagination<TransactionVT02Model>> GetPageDetailsAsync(Guid applicationId, TransactionVT02QueryModel model);
    }
}
