/*
 * Declares the asynchronous data contract for InmC transactions. It offers entity-level save,
 * patch, list, page, find and delete, mapping and old-transaction removal by billing period, and
 * two detailed pages that return TransactionInmCModel. Every member takes an applicationId.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionInmC
{
	public interface ITransactionInmCRepository
	{
		Task<TransactionInmCEntity> SaveAsync(Guid applicationId, TransactionInmCEntity record, Guid actorId);
		Task<IEnumerable<TransactionInmCEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionInmCEntity> records, Guid actorId);
		Task<TransactionInmCEntity> PatchUpdateAsync(Guid applicationId, TransactionInmCPatchModel record, Guid actorId);
		Task<IEnumerable<TransactionInmCEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionInmCPatchModel> records, Guid actorId);
		Task<IEnumerable<TransactionInmCEntity>> ListAllAsync(Guid applicationId, TransactionInmCQueryModel queryModel);
		Task<Pagination<TransactionInmCEntity>> GetPageAsync(Guid applicationId, TransactionInmCQueryModel queryModel);
		Task<TransactionInmCEntity> FindAsync(Guid applicationId, Guid id);
		Task<TransactionInmCEntity> DeleteAsync(Guid applicationId, Guid id);
		Task<IEnumerable<TransactionInmCEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
		/// <summary>
		/// Puts applicationId first and takes no actorId, unlike the fee and QLT mapping calls.
		/// Keep this order in mind when porting a caller between them.
		/// </summary>
		Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate);
		Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId);
		Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodId);
		/// <summary>
		/// Returns models rather than entities, unlike GetPageAsync above.
		/// </summary>
		Task<Pagination<TransactionInmCModel>> GetPageDetailsAsync(Guid applicationId, TransactionInmCQueryModel model);

		/// <summary>
		/// Has the same parameters and return type as GetPageDetailsAsync. Only the method name
		/// selects the staging variant, so a mix-up compiles silently.
		/// </summary>
		Task<Pagination<TransactionInmCModel>> GetPageDetailsStagingAsync(Guid applicationId, TransactionInmCQueryModel model);
	}
}
