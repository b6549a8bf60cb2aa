/*
 * Declares the service contract for InmC transactions, exchanged as TransactionInmCModel. Beyond
 * the usual pages, lookup, save, patch and delete, it adds ProcessTransaction, which takes a file
 * path for a billing period, plus mapping and removal of old transactions.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionInmC
{
	public interface ITransactionInmCServices
	{
		Task<Pagination<TransactionInmCModel>> GetPageDetailsAsync(Guid applicationId, TransactionInmCQueryModel model);
		/// <summary>
		/// Has the same signature shape as GetPageDetailsAsync. Choose between them by name only.
		/// </summary>
		Task<Pagination<TransactionInmCModel>> GetPageDetailsStagingAsync(Guid applicationId, TransactionInmCQueryModel model);
		Task<Pagination<TransactionInmCModel>> GetPageAsync(Guid applicationId, TransactionInmCQueryModel model);
		Task<TransactionInmCModel> FindAsync(Guid applicationId, Guid id);
		Task<TransactionInmCModel> SaveAsync(Guid applicationId, TransactionInmCModel model, Guid actorId);
		Task<IEnumerable<TransactionInmCModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionInmCModel> models, Guid actorId);
		Task<TransactionInmCModel> PatchUpdateAsync(Guid applicationId, TransactionInmCPatchModel model, Guid actorId);
		Task<IEnumerable<TransactionInmCModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionInmCPatchModel> models, Guid actorId);
		Task<TransactionInmCModel> DeleteAsync(Guid applicationId, Guid id);
		Task<IEnumerable<TransactionInmCModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);

		/// <summary>
		/// Takes a single file path, where the KDDI variant takes a list plus a full flag. It
		/// returns a BillingPeriodPatchModel rather than the transactions themselves.
		/// </summary>
		Task<BillingPeriodPatchModel> ProcessTransaction(
			Guid applicationId,
			Guid actorId,
			Guid billingPeriodId,
			string filePath,
			DateTime invoiceDate
		);
		/// <summary>
		/// Has the same argument order as the repository's MapTransactionAsync: application,
		/// billing period, then invoice date.
		/// </summary>
		Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate);
		Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId);
		Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodId);
	}
}
