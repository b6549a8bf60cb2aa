/*
 * Declares asynchronous reads for subscription and promotion transaction groups. It returns pages,
 * full lists or a SummaryTransactionGroupModel, and every member is driven by a
 * TransactionGroupQueryModel.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionGroupSubscription
{

	/// <summary>
	/// Unlike the other repositories here, no member takes an applicationId, so any scoping must
	/// come from the query model.
	/// </summary>
	public interface ITransactionGroupRepostiory
	{

		Task<Pagination<TransactionGroupSubscriptionModel>> GetTransactionGroupSubscription(TransactionGroupQueryModel transactionGroupSubscriptionQueryModel);

		Task<Pagination<TransactionGroupPromotionModel>> GetTransactionGroupPromotion(TransactionGroupQueryModel transactionGroupSubscriptionQueryModel);

		/// <summary>
		/// Unpaged counterpart of GetTransactionGroupSubscription, using the same query model.
		/// </summary>
		Task<IEnumerable<TransactionGroupSubscriptionModel>> ListTransactionGroupSubscription(TransactionGroupQueryModel transactionGroupSubscriptionQueryModel);

		Task<IEnumerable<TransactionGroupPromotionModel>> ListTransactionGroupPromotion(TransactionGroupQueryModel transactionGroupSubscriptionQueryModel);

		Task<SummaryTransactionGroupModel> SummaryTransactionGroupSubscription(TransactionGroupQueryModel transactionGroupSubscriptionQueryModel);

	}
}
