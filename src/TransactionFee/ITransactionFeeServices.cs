/*
 * Declares the asynchronous service contract for fee transactions, all exchanged as
 * TransactionFeeModel. It covers paged and detailed-page queries, lookup, single and batch save,
 * patch and delete, mapping for a billing period, and old-transaction removal. Every member is
 * scoped by an applicationId.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionFee
{
	public interface ITransactionFeeServices
	{

		/// <summary>
		/// Has the same query model and return type as GetPageAsync, so the compiler will not catch
		/// a call to the wrong one.
		/// </summary>
		Task<Pagination<TransactionFeeModel>> GetPageDetailsAsync(Guid applicationId, TransactionFeeQueryModel model);
		Task<Pagination<TransactionFeeModel>> GetPageAsync(Guid applicationId, TransactionFeeQueryModel model);
		Task<TransactionFeeModel> FindAsync(Guid applicationId, Guid id);
		Task<TransactionFeeModel> SaveAsync(Guid applicationId, TransactionFeeModel model, Guid actorId);
		Task<IEnumerable<TransactionFeeModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionFeeModel> models, Guid actorId);
		Task<TransactionFeeModel> PatchUpdateAsync(Guid applicationId, TransactionFeePatchModel model, Guid actorId);
		Task<IEnumerable<TransactionFeeModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionFeePatchModel> models, Guid actorId);
		Task<TransactionFeeModel> DeleteAsync(Guid applicationId, Guid id);
		Task<IEnumerable<TransactionFeeModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
		/// <summary>
		/// The dates come before the ids, and all three ids are Guids, so swapping billingPeriodId,
		/// applicationId and actorId still compiles.
		/// </summary>
		Task MapTransactionAsync(DateTime startDate, DateTime endDate, DateTime invoiceDate, Guid billingPeriodId, Guid applicationId, Guid actorId);
		Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId);
		Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodId);
	}
}
