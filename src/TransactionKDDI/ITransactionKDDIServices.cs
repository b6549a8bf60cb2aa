/*
 * Declares the service contract for KDDI transactions as TransactionKDDIModel. It covers detailed,
 * staging and plain pages, lookup, save, patch, delete, mapping and old-transaction removal, plus
 * ProcessTransaction, which takes several file paths with a full flag and returns a
 * BillingPeriodPatchModel.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionKDDI
{
	public interface ITransactionKDDIServices
	{
		Task<Pagination<TransactionKDDIModel>> GetPageDetailsAsync(Guid applicationId, TransactionKDDIQueryModel model);

		Task<Pagination<TransactionKDDIModel>> GetPageDetailsStagingAsync(Guid applicationId, TransactionKDDIQueryModel model);

		Task<Pagination<TransactionKDDIModel>> GetPageAsync(Guid applicationId, TransactionKDDIQueryModel model);
		Task<TransactionKDDIModel> FindAsync(Guid applicationId, Guid id);
		Task<TransactionKDDIModel> SaveAsync(Guid applicationId, TransactionKDDIModel model, Guid actorId);
		Task<IEnumerable<TransactionKDDIModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionKDDIModel> models, Guid actorId);
		Task<TransactionKDDIModel> PatchUpdateAsync(Guid applicationId, TransactionKDDIPatchModel model, Guid actorId);
		Task<IEnumerable<TransactionKDDIModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionKDDIPatchModel> models, Guid actorId);
		Task<TransactionKDDIModel> DeleteAsync(Guid applicationId, Guid id);
		Task<IEnumerable<TransactionKDDIModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
		/// <summary>
		/// Takes several file paths and a Boolean full flag, unlike the single path used by InmC.
		/// The result is a BillingPeriodPatchModel rather than transactions.
		/// </summary>
		Task<BillingPeriodPatchModel> ProcessTransaction(
			Guid applicationId,
		   Guid actorId,
		   Guid billingPeriodId,
		   IEnumerable<string> filePaths,
		   Boolean full,
		   DateTime invoiceDate
	   );
		/// <summary>
		/// Exposes only the general mapping call. The repository's product-config mapping has no
		/// counterpart in this contract.
		/// </summary>
		Task MapTransactionAsync(
			Guid applicationId,
			Guid billingPeriodId,
			DateTime invoiceDate
		);

		Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId);

		Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodId);

	}
}
