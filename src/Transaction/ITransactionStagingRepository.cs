/*
 * Declares a repository for staging transaction entities whose signatures match
 * ITransactionRepository method for method. It uses TransactionStagingEntity in place of
 * TransactionEntity and still reuses the transaction patch and query models. It lacks
 * CheckExistSubscriptionCodeInTransaction.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System.Linq.Expressions;

namespace GALREVAN.ZalroLio.Business.Transaction
{
    public interface ITransactionStagingRepository
    {
        Task<TransactionStagingEntity> SaveAsync(Guid applicationId, TransactionStagingEntity record, Guid actorId);

        Task<IEnumerable<TransactionStagingEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionStagingEntity> records, Guid actorId);

        /// <summary>
        /// Patches use TransactionPatchModel, the same type as the main transaction repository, so
        /// one patch shape serves both stores.
        /// </summary>
        Task<TransactionStagingEntity> PatchUpdateAsync(Guid applicationId, TransactionPatchModel record, Guid actorId);

        Task<IEnumerable<TransactionStagingEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionPatchModel> records, Guid actorId);

        Task<IEnumerable<TransactionStagingEntity>> ListAllAsync(Guid applicationId, TransactionQueryModel queryModel);

        Task<Pagination<TransactionStagingEntity>> GetPageAsync(Guid applicationId, TransactionQueryModel queryModel);

        Task<TransactionStagingEntity> FindAsync(Guid applicationId, Guid id);

        Task<TransactionStagingEntity> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<TransactionStagingEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
        
        /// <summary>
        /// Per-customer totals take a single non-nullable date, whereas MapTransaction and
        /// ProcessTransaction below take a nullable invoice date.
        /// </summary>
        Task<List<TransactionGroupTotalByCustomerModel>> GetSumTotalByCustomer(Guid applicationId, DateTime date);
        
        Task<TransactionSummaryTotal> SummaryTotal(Guid applicationId, TransactionQueryModel transactionQueryModel);
        
        Task<int> CalculateTransaction(Guid applicationId, Guid? billingPeriodId, DateTime invoiceDate, Guid actorId, Guid? processId = null, bool calculatePromotion = false);
        
        Task MapTransaction(Guid applicationId, Guid? billingPeriodId, DateTime? invoiceDate);
        
        Task<int> ProcessTransaction(Guid applicationId, Guid? billingPeriodId, DateTime? invoiceDate);
        
        /// <summary>
        /// Unlike the other billing-run methods, MoveTransaction requires a billing period id and
        /// takes no invoice date.
        /// </summary>
        Task MoveTransaction(Guid applicationId, Guid billingPeriodId);

        Task<string> GetCalculateTransaction(Guid applicationId, Guid processId, DateTime invoiceDate);
        
        /// <summary>
        /// BuildQuery returns a composable IQueryable synchronously; filters the caller adds extend
        /// the query before it runs.
        /// </summary>
        IQueryable<TransactionStagingEntity> BuildQuery(Guid applicationId, TransactionQueryModel queryModel);

    }
}
