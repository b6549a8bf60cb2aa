/*
 * Declares data access for Singtel transaction records. It covers saving, patching, querying,
 * paging, lookup and deletion of entities, plus operations keyed by billing period. Every member
 * takes the application id first, so each call is scoped to one application. Write members also
 * take the acting user's id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionSingtel
{
    public interface ITransactionSingtelRepository
    {
        Task<TransactionSingtelEntity> SaveAsync(Guid applicationId, TransactionSingtelEntity record, Guid actorId);

        Task<IEnumerable<TransactionSingtelEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionSingtelEntity> records, Guid actorId);

        /// <summary>
        /// Input is a patch model, but the result is the full entity.
        /// </summary>
        Task<TransactionSingtelEntity> PatchUpdateAsync(Guid applicationId, TransactionSingtelPatchModel record, Guid actorId);

        Task<IEnumerable<TransactionSingtelEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionSingtelPatchModel> records, Guid actorId);

        Task<IEnumerable<TransactionSingtelEntity>> ListAllAsync(Guid applicationId, TransactionSingtelQueryModel queryModel);

        Task<Pagination<TransactionSingtelEntity>> GetPageAsync(Guid applicationId, TransactionSingtelQueryModel queryModel);

        Task<TransactionSingtelEntity> FindAsync(Guid applicationId, Guid id);

        Task<TransactionSingtelEntity> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<TransactionSingtelEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);

        /// <summary>
        /// Unlike GetPageAsync, this yields pages of the service model rather than entities.
        /// </summary>
        Task<Pagination<TransactionSingtelModel>> GetPageDetailsAsync(Guid applicationId, TransactionSingtelQueryModel model);

        Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate);

        Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId);
        /// <summary>
        /// Takes several billing period ids, though the parameter name is singular.
        /// </summary>
        Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodId);

    }
}
