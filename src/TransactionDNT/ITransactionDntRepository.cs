/*
 * Declares data access for TransactionDNTEntity records. It offers CRUD and patching through
 * Models.TransactionDNTPatchModel, listing and paging through Models.TransactionDNTQueryModel, and
 * operations keyed by billing period. GetPageDetailsAsync returns Models.TransactionDNTModel pages
 * rather than entities.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using System.Linq.Expressions;

namespace GALREVAN.ZalroLio.Business.TransactionDNT
{
    public interface ITransactionDNTRepository
    {
        Task<TransactionDNTEntity> SaveAsync(Guid applicationId, TransactionDNTEntity record, Guid actorId);

        Task<IEnumerable<TransactionDNTEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionDNTEntity> records, Guid actorId);

        Task<TransactionDNTEntity> PatchUpdateAsync(Guid applicationId, Models.TransactionDNTPatchModel record, Guid actorId);

        Task<IEnumerable<TransactionDNTEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<Models.TransactionDNTPatchModel> records, Guid actorId);

        Task<IEnumerable<TransactionDNTEntity>> ListAllAsync(Guid applicationId, Models.TransactionDNTQueryModel queryModel);

        Task<Pagination<TransactionDNTEntity>> GetPageAsync(Guid applicationId, Models.TransactionDNTQueryModel queryModel);

        Task<TransactionDNTEntity> FindAsync(Guid applicationId, Guid id);

        Task<TransactionDNTEntity> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<TransactionDNTEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);

        /// <summary>
        /// Unlike the other methods, mapping takes the application id after the date range, invoice
        /// date and billing period, so positional calls must follow this order.
        /// </summary>
        Task MapTransactionAsync(DateTime startDate, DateTime endDate, DateTime invoiceDate, Guid billingPeriodId,
            Guid applicationId, Guid actorId);

        Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId);

        /// <summary>
        /// This overload accepts several billing period ids under the singular parameter name
        /// billingPeriodId.
        /// </summary>
        Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodId);
        
        Task<Pagination<Models.TransactionDNTModel>> GetPageDetailsAsync(Guid applicationId, Models.TransactionDNTQueryModel model);
    }
}
