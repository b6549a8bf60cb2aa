/*
 * Declares the business-facing transaction contract, with the same CRUD, patch, summary and
 * billing-run operations as ITransactionRepository but exchanging TransactionModel instead of
 * entities. It adds tariff detail paging and lookup, plus CreateAdvancedAsync. It omits BuildQuery
 * and per-customer totals, so no IQueryable reaches its callers.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.Transaction
{
    public interface ITransactionServices
    {

        Task<Pagination<TransactionModel>> GetPageAsync(Guid applicationId, TransactionQueryModel model);

        Task<IEnumerable<TransactionModel>> ListAllAsync(Guid applicationId, TransactionQueryModel model);

        Task<TransactionModel> FindAsync(Guid applicationId, Guid id);

        Task<TransactionModel> SaveAsync(Guid applicationId, TransactionModel model, Guid actorId);

        Task<IEnumerable<TransactionModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionModel> models, Guid actorId);

        Task<TransactionModel> PatchUpdateAsync(Guid applicationId, TransactionPatchModel model, Guid actorId);

        Task<IEnumerable<TransactionModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionPatchModel> models,
            Guid actorId);

        Task<TransactionModel> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<TransactionModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
        
        /// <summary>
        /// Tariff details are paged with subscription query criteria rather than a
        /// TransactionQueryModel.
        /// </summary>
        Task<Pagination<ViewTariffDetailsModel>> GetViewTariffDetails(Guid applicationId, Subscription.SubscriptionQueryModel model);
        Task<ViewTariffDetailsModel> FindTariffDetails(Guid applicationId, Guid id);

        /// <summary>
        /// It is named SummaryTotalAsync here, while the repository counterpart is SummaryTotal
        /// with the same parameters.
        /// </summary>
        Task<TransactionSummaryTotal> SummaryTotalAsync(Guid applicationId, TransactionQueryModel transactionQueryModel);
        
        /// <summary>
        /// The billing-run signatures match the repository's exactly, including the optional
        /// processId and calculatePromotion defaults.
        /// </summary>
        Task<int> CalculateTransaction(Guid applicationId, Guid? billingPeriodId, DateTime invoiceDate, Guid actorId, Guid? processId = null, bool calculatePromotion = false);
        
        Task MapTransaction(Guid applicationId, Guid? billingPeriodId, DateTime? invoiceDate);
        
        Task<int> ProcessTransaction(Guid applicationId, Guid? billingPeriodId, DateTime? invoiceDate);
        
        Task MoveTransaction(Guid applicationId, Guid billingPeriodId);
        
        /// <summary>
        /// Creation from a TransactionCreateAdvancedAsyncModel exists only at the service level; no
        /// repository method here takes that model.
        /// </summary>
        Task<TransactionModel> CreateAdvancedAsync(Guid applicationId, TransactionCreateAdvancedAsyncModel model, Guid actorId);

        Task<IEnumerable<string>> CheckExistSubscriptionCodeInTransaction(Guid appId, List<string> matb);
        
        Task<string> GetCalculateTransaction(Guid applicationId, Guid processId, DateTime invoiceDate);

    }
}
