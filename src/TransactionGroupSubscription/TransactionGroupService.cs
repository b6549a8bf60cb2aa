/*
 * Passes each transaction group request straight to the injected repository with the query model
 * unchanged, adding no filtering, paging, sorting or mapping of its own.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using System.Linq.Expressions;

namespace GALREVAN.ZalroLio.Business.TransactionGroupSubscription
{
    public class TransactionGroupService : ITransactionGroupService
    {
        /// <summary>
        /// The repository does all querying, sorting, paging and product name lookup; the service
        /// holds no other state.
        /// </summary>
        private readonly ITransactionGroupRepostiory _repository;

        public TransactionGroupService(ITransactionGroupRepostiory repository)
        {
            _repository = repository;
        }

        public Task<Pagination<Models.TransactionGroupPromotionModel>> GetTransactionGroupPromotion(Models.TransactionGroupQueryModel transactionGroupSubscriptionQueryModel)
        {
            // Returns the repository task without awaiting it, while the other methods await it
            // and return the same result.
            return _repository.GetTransactionGroupPromotion(transactionGroupSubscriptionQueryModel);
        }
        public async Task<Pagination<Models.TransactionGroupSubscriptionModel>> GetTransactionGroupSubscription(Models.TransactionGroupQueryModel queryModel)
        {
            return await _repository.GetTransactionGroupSubscription(queryModel);
        }

        public async Task<IEnumerable<Models.TransactionGroupSubscriptionModel>> ListTransactionGroupSubscription(Models.TransactionGroupQueryModel queryModel)
        {
            return await _repository.ListTransactionGroupSubscription(queryModel);
        }
        public async Task<IEnumerable<Models.TransactionGroupPromotionModel>> ListTransactionGroupPromotion(Models.TransactionGroupQueryModel queryModel)
        {
            return await _repository.ListTransactionGroupPromotion(queryModel);
        }

        public async Task<Models.SummaryTransactionGroupModel> SummaryTransactionGroupSubscription(Models.TransactionGroupQueryModel transactionGroupSubscriptionQueryModel)
        {
            // The totals cover every filtered row, not one page, so the work grows with the number
            // of matching rows.
            return await _repository.SummaryTransactionGroupSubscription(transactionGroupSubscriptionQueryModel);
        }
    }
}
