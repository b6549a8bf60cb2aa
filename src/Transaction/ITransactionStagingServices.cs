/*
 * Declares the service contract for staged transactions, returning TransactionModel like
 * ITransactionServices rather than a separate staging model. It mirrors the staging repository's
 * CRUD, patch, summary and billing-run operations and adds CreateAdvancedAsync. It has no
 * ListAllAsync, tariff detail methods or subscription-code check.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.Transaction
{
    public interface ITransactionStagingServices
    {

        Task<Pagination<TransactionModel>> GetPageAsync(Guid applicationId, TransactionQueryModel model);

        Task<TransactionModel> FindAsync(Guid applicationId, Guid id);

        /// <summary>
        /// Save takes the same TransactionModel as the main service, so callers choose the store by
        /// which service they hold, not by model type.
        /// </summary>
        Task<TransactionModel> SaveAsync(Guid applicationId, TransactionModel model, Guid actorId);

        Task<IEnumerable<TransactionModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionModel> models, Guid actorId);

        Task<TransactionModel> PatchUpdateAsync(Guid applicationId, TransactionPatchModel model, Guid actorId);

        Task<IEnumerable<TransactionModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionPatchModel> models,
            Guid actorId);

        Task<TransactionModel> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<TransactionModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);

        Task<TransactionSummaryTotal> SummaryTotalAsync(Guid applicationId, TransactionQueryModel transactionQueryModel);
        
        Task<int> CalculateTransaction(Guid applicationId, Guid? billingPeriodId, DateTime invoiceDate, Guid actorId, Guid? processId = null, bool calculatePromotion = false);
        
        Task MapTransaction(Guid applicationId, Guid? billingPeriodId, DateTime? invoiceDate);
        
        Task<int> ProcessTransaction(Guid applicationId, Guid? billingPeriodId, DateTime? invoiceDate);
        
        Task MoveTransaction(Guid applicationId, Guid billingPeriodId);
        
        Task<TransactionModel> CreateAdvancedAsync(Guid applicationId, TransactionCreateAdvancedAsyncModel model, Guid actorId);
        
        /// <summary>
        /// This requires a process id and an invoice date and returns a string, matching the
        /// staging repository's signature.
        /// </summary>
        Task<string> GetCalculateTransaction(Guid applicationId, Guid processId, DateTime invoiceDate);

    }
}
