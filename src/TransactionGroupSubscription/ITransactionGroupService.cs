/*
 * Declares the service contract for transaction group reads, matching ITransactionGroupRepostiory
 * member for member. It offers subscription and promotion pages and lists, plus a summary, all
 * from a TransactionGroupQueryModel.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionGroupSubscription
{

	public interface ITransactionGroupService
	{

		/// <summary>
		/// Paged form of the read. ListTransactionGroupSubscription takes the same query and
		/// returns a plain sequence.
		/// </summary>
		Task<Pagination<TransactionGroupSubscriptionModel>> GetTransactionGroupSubscription(TransactionGroupQueryModel queryModel);

		Task<Pagination<TransactionGroupPromotionModel>> GetTransactionGroupPromotion(TransactionGroupQueryModel transactionGroupSubscriptionQueryModel);

		Task<IEnumerable<TransactionGroupSubscriptionModel>> ListTransactionGroupSubscription(TransactionGroupQueryModel queryModel);

		Task<IEnumerable<TransactionGroupPromotionModel>> ListTransactionGroupPromotion(TransactionGroupQueryModel queryModel);

		/// <summary>
		/// The only member that returns a SummaryTransactionGroupModel instead of a page or a list.
		/// </summary>
		Task<SummaryTransactionGroupModel> SummaryTransactionGroupSubscription(TransactionGroupQueryModel transactionGroupSubscriptionQueryModel);

	}
}
