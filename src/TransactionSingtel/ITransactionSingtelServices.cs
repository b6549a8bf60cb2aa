/*
 * Service-level contract for Singtel transactions. It mirrors the repository but exchanges models
 * instead of entities. All members take the application id first, and writes also take an actor
 * id. It adds file-based processing that returns a billing-period patch model.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionSingtel
{
    public interface ITransactionSingtelServices
    {
        Task<Pagination<TransactionSingtelModel>> GetPageDetailsAsync(Guid applicationId, TransactionSingtelQueryModel model);

        Task<Pagination<TransactionSingtelModel>> GetPageAsync(Guid applicationId, TransactionSingtelQueryModel model);

        Task<TransactionSingtelModel> FindAsync(Guid applicationId, Guid id);

        Task<TransactionSingtelModel> SaveAsync(Guid applicationId, TransactionSingtelModel model, Guid actorId);

        Task<IEnumerable<TransactionSingtelModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionSingtelModel> models, Guid actorId);

        Task<TransactionSingtelModel> PatchUpdateAsync(Guid applicationId, TransactionSingtelPatchModel model, Guid actorId);

        Task<IEnumerable<TransactionSingtelModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionSingtelPatchModel> models, Guid actorId);

        Task<TransactionSingtelModel> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<TransactionSingtelModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);

        /// <summary>
        /// The only member that takes a file path, and the only one returning
        /// BillingPeriodPatchModel rather than a transaction model. It also needs the actor, the
        /// billing period and the invoice date together.
        /// </summary>
        Task<BillingPeriodPatchModel> ProcessTransaction(Guid applicationId, Guid actorId, Guid billingPeriodId, string filePath, DateTime invoiceDate);

        /// <summary>
        /// Same arguments, in the same order, as the repository's MapTransactionAsync.
        /// </summary>
        Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate);

        Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId);
        Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodId);
    }

}
