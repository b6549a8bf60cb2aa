/*
 * Declares the asynchronous data contract for fee transactions. Its reads and writes work on
 * TransactionFeeEntity, while the detailed page returns TransactionFeeModel. Writes take an
 * actorId, and every member takes an applicationId.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionFee
{
	/// <summary>
	/// Mirrors ITransactionFeeServices member for member, except that this contract returns
	/// entities and adds ListAllAsync.
	/// </summary>
	public interface ITransactionFeeRepository
	{
		Task<TransactionFeeEntity> SaveAsync(Guid applicationId, TransactionFeeEntity record, Guid actorId);
		Task<IEnumerable<TransactionFeeEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionFeeEntity> records, Guid actorId);
		Task<TransactionFeeEntity> PatchUpdateAsync(Guid applicationId, TransactionFeePatchModel record, Guid actorId);
		Task<IEnumerable<TransactionFeeEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionFeePatchModel> records, Guid actorId);
		/// <summary>
		/// Returns every match for the query as a plain sequence. GetPageAsync takes the same query
		/// model and returns a Pagination instead.
		/// </summary>
		Task<IEnumerable<TransactionFeeEntity>> ListAllAsync(Guid applicationId, TransactionFeeQueryModel queryModel);
		Task<Pagination<TransactionFeeEntity>> GetPageAsync(Guid applicationId, TransactionFeeQueryModel queryModel);
		Task<TransactionFeeEntity> FindAsync(Guid applicationId, Guid id);
		Task<TransactionFeeEntity> DeleteAsync(Guid applicationId, Guid id);
		Task<IEnumerable<TransactionFeeEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
		/// <summary>
		/// Uses the same parameter order as the service's MapTransactionAsync: dates first, then
		/// the billing period, application and actor ids.
		/// </summary>
		Task MapTransactionAsync(DateTime startDate, DateTime endDate, DateTime invoiceDate, Guid billingPeriodId, Guid applicationId, Guid actorId);
		Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId);
		Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodId);
		/// <summary>
		/// The only read here that returns TransactionFeeModel rather than the entity type.
		/// </summary>
		Task<Pagination<TransactionFeeModel>> GetPageDetailsAsync(Guid applicationId, TransactionFeeQueryModel model);

	}
}
