/*
 * Declares the asynchronous data contract for KDDI transactions. It offers entity-level save,
 * patch, list, page, find and delete, two mapping calls, removal of old transactions by one or
 * many billing periods, and detailed and staging pages of TransactionKDDIModel. Every member takes
 * an applicationId.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionKDDI
{
	public interface ITransactionKDDIRepository
	{
		Task<TransactionKDDIEntity> SaveAsync(Guid applicationId, TransactionKDDIEntity record, Guid actorId);
		Task<IEnumerable<TransactionKDDIEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionKDDIEntity> records, Guid actorId);
		Task<TransactionKDDIEntity> PatchUpdateAsync(Guid applicationId, TransactionKDDIPatchModel record, Guid actorId);
		Task<IEnumerable<TransactionKDDIEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionKDDIPatchModel> records, Guid actorId);
		Task<IEnumerable<TransactionKDDIEntity>> ListAllAsync(Guid applicationId, TransactionKDDIQueryModel queryModel);
		Task<Pagination<TransactionKDDIEntity>> GetPageAsync(Guid applicationId, TransactionKDDIQueryModel queryModel);
		Task<TransactionKDDIEntity> FindAsync(Guid applicationId, Guid id);
		Task<TransactionKDDIEntity> DeleteAsync(Guid applicationId, Guid id);
		Task<IEnumerable<TransactionKDDIEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
		/// <summary>
		/// Has the same parameters as MapTransactionProductConfigAsync below. Only the method name
		/// tells the two mapping calls apart.
		/// </summary>
		Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate);

		/// <summary>
		/// Appears only in this repository contract, not in ITransactionKDDIServices.
		/// </summary>
		Task MapTransactionProductConfigAsync(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate);

		Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId);

		/// <summary>
		/// Batch form taking many billing period ids, despite the singular parameter name.
		/// </summary>
		Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodId);
		Task<Pagination<TransactionKDDIModel>> GetPageDetailsAsync(Guid applicationId, TransactionKDDIQueryModel model);

		/// <summary>
		/// Has the same shape as GetPageDetailsAsync. The staging choice is made by name alone.
		/// </summary>
		Task<Pagination<TransactionKDDIModel>> GetPageDetailsStagingAsync(Guid applicationId, TransactionKDDIQueryModel model);
	}
}
