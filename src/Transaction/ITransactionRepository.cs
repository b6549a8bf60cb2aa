/*
 * Declares the data-access contract for transactions: CRUD over TransactionEntity, partial updates
 * through TransactionPatchModel, aggregate totals, and billing-run steps (calculate, map, process,
 * move) keyed by application, billing period and invoice date. BuildQuery returns an IQueryable,
 * so callers can add filters before the query executes.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System.Linq.Expressions;

namespace GALREVAN.ZalroLio.Business.Transaction
{
    public interface ITransactionRepository
    {
        Task<TransactionEntity> SaveAsync(Guid applicationId, TransactionEntity record, Guid actorId);

        Task<IEnumerable<TransactionEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionEntity> records, Guid actorId);

        /// <summary>
        /// Patch updates take a TransactionPatchModel rather than an entity and return the
        /// resulting entity.
        /// </summary>
        Task<TransactionEntity> PatchUpdateAsync(Guid applicationId, TransactionPatchModel record, Guid actorId);

        Task<IEnumerable<TransactionEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionPatchModel> records, Guid actorId);

        Task<IEnumerable<TransactionEntity>> ListAllAsync(Guid applicationId, TransactionQueryModel queryModel);

        Task<Pagination<TransactionEntity>> GetPageAsync(Guid applicationId, TransactionQueryModel queryModel);

        Task<TransactionEntity> FindAsync(Guid applicationId, Guid id);

        Task<TransactionEntity> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<TransactionEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
        
        Task<List<TransactionGroupTotalByCustomerModel>> GetSumTotalByCustomer(Guid applicationId, DateTime date);
        
        Task<TransactionSummaryTotal> SummaryTotal(Guid applicationId, TransactionQueryModel transactionQueryModel);
        
        /// <summary>
        /// processId defaults to null and calculatePromotion to false. The invoice date is required
        /// here but is nullable in MapTransaction and ProcessTransaction.
        /// </summary>
        Task<int> CalculateTransaction(Guid applicationId, Guid? billingPeriodId, DateTime invoiceDate, Guid actorId, Guid? processId = null, bool calculatePromotion = false);
        
        Task MapTransaction(Guid applicationId, Guid? billingPeriodId, DateTime? invoiceDate);
        
        Task<int> ProcessTransaction(Guid applicationId, Guid? billingPeriodId, DateTime? invoiceDate);
        
        Task MoveTransaction(Guid applicationId, Guid billingPeriodId);

        /// <summary>
        /// This takes a required process id, which CalculateTransaction accepts only optionally,
        /// and returns a string.
        /// </summary>
        Task<string> GetCalculateTransaction(Guid applicationId, Guid processId, DateTime invoiceDate);
        
        IQueryable<TransactionEntity> BuildQuery(Guid applicationId, TransactionQueryModel queryModel);
        
        /// <summary>
        /// It takes the application as appId and a list named matb, and returns a sequence of
        /// strings.
        /// </summary>
        Task<IEnumerable<string>> CheckExistSubscriptionCodeInTransaction(Guid appId, List<string> matb);

    }
}
