/*
 * Service-level contract for VT02 transactions. It exchanges models instead of entities and
 * otherwise matches the repository's members. It adds ProcessTransaction, which reads from a file
 * path for a billing period and invoice date.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionVT02
{
    public interface ITransactionVT02Services
    {
        Task<Pagination<TransactionVT02Model>> GetPageDetailsAsync(Guid applicationId, TransactionVT02QueryModel model);

        Task<Pagination<TransactionVT02Model>> GetPageAsync(Guid applicationId, TransactionVT02QueryModel model);

        Task<TransactionVT02Model> FindAsync(Guid applicationId, Guid id);

        Task<TransactionVT02Model> SaveAsync(Guid applicationId, TransactionVT02Model model, Guid actorId);

        Task<IEnumerable<TransactionVT02Model>> SaveAsync(Guid applicationId, IEnumerable<TransactionVT02Model> models, Guid actorId);

        Task<TransactionVT02Model> PatchUpdateAsync(Guid applicationId, TransactionVT02PatchModel model, Guid actorId);

        Task<IEnumerable<TransactionVT02Model>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionVT02PatchModel> models, Guid actorId);

        Task<TransactionVT02Model> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<TransactionVT02Model>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);

        /// <summary>
        /// Returns BillingPeriodPatchModel rather than a transaction model. It combines the actor,
        /// billing period, file path and invoice date in one call.
        /// </summary>
        Task<BillingPeriodPatchModel> ProcessTransaction(Guid applicationId, Guid actorId, Guid billingPeriodId, string filePath, DateTime invoiceDate);

        /// <summary>
        /// Argument order matches ITransactionVT02Repository.MapTransactionAsync.
        /// </summary>
        Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate);

        Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId);
        /// <summary>
        /// Takes several billing period ids under a singular parameter name.
        /// </summary>
        Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodId);
    }
}
