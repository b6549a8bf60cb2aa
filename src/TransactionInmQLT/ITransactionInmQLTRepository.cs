/*
 * Declares the asynchronous data contract for QLT transactions, using TransactionInmQLTEntity for
 * save, patch, list, page, find and delete. It adds mapping for a billing period and a detailed
 * page of TransactionInmQLTModel. There is no old-transaction removal or staging page here.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionInmQLT
{
	public interface ITransactionInmQLTRepository
	{
		Task<TransactionInmQLTEntity> SaveAsync(Guid applicationId, TransactionInmQLTEntity record, Guid actorId);
		Task<IEnumerable<TransactionInmQLTEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionInmQLTEntity> records, Guid actorId);
		Task<TransactionInmQLTEntity> PatchUpdateAsync(Guid applicationId, TransactionInmQLTPatchModel record, Guid actorId);
		Task<IEnumerable<TransactionInmQLTEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionInmQLTPatchModel> records, Guid actorId);
		/// <summary>
		/// Unpaged listing; GetPageAsync takes the same query model and returns a Pagination
		/// instead.
		/// </summary>
		Task<IEnumerable<TransactionInmQLTEntity>> ListAllAsync(Guid applicationId, TransactionInmQLTQueryModel queryModel);
		Task<Pagination<TransactionInmQLTEntity>> GetPageAsync(Guid applicationId, TransactionInmQLTQueryModel queryModel);
		Task<TransactionInmQLTEntity> FindAsync(Guid applicationId, Guid id);
		Task<TransactionInmQLTEntity> DeleteAsync(Guid applicationId, Guid id);
		Task<IEnumerable<TransactionInmQLTEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
		/// <summary>
		/// The invoice date comes first and the three Guid ids follow, so reordering
		/// billingPeriodId, applicationId and actorId still compiles.
		/// </summary>
		Task MapTransactionAsync(DateTime invoiceDate, Guid billingPeriodId, Guid applicationId, Guid actorId);
		Task<Pagination<TransactionInmQLTModel>> GetPageDetailsAsync(Guid applicationId, TransactionInmQLTQueryModel model);

	}
}
