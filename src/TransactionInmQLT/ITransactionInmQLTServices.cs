/*
 * Declares the service contract for QLT transactions as TransactionInmQLTModel. It covers detailed
 * and plain pages, lookup, single and batch save, patch and delete, and mapping for a billing
 * period. Every member is scoped by an applicationId.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionInmQLT
{
	public interface ITransactionInmQLTServices
	{
		Task<Pagination<TransactionInmQLTModel>> GetPageDetailsAsync(Guid applicationId, TransactionInmQLTQueryModel model);

		Task<Pagination<TransactionInmQLTModel>> GetPageAsync(Guid applicationId, TransactionInmQLTQueryModel model);
		Task<TransactionInmQLTModel> FindAsync(Guid applicationId, Guid id);
		Task<TransactionInmQLTModel> SaveAsync(Guid applicationId, TransactionInmQLTModel model, Guid actorId);
		Task<IEnumerable<TransactionInmQLTModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionInmQLTModel> models, Guid actorId);
		Task<TransactionInmQLTModel> PatchUpdateAsync(Guid applicationId, TransactionInmQLTPatchModel model, Guid actorId);
		Task<IEnumerable<TransactionInmQLTModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionInmQLTPatchModel> models, Guid actorId);
		Task<TransactionInmQLTModel> DeleteAsync(Guid applicationId, Guid id);
		Task<IEnumerable<TransactionInmQLTModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
		/// <summary>
		/// Mirrors the repository signature exactly, with the invoice date first and then the
		/// billing period, application and actor ids.
		/// </summary>
		Task MapTransactionAsync(DateTime invoiceDate, Guid billingPeriodId, Guid applicationId, Guid actorId);
	}
}
