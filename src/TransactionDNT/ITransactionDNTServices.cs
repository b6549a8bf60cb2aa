/*
 * Declares the asynchronous service contract for DNT transaction records, all exchanged as
 * TransactionDNTModel. It covers paged queries, lookup by id, single and batch save, patch and
 * delete, mapping for a billing period, and removal of old transactions by billing period. Every
 * member takes an applicationId.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionDNT;

public interface ITransactionDNTServices
{
	Task<Pagination<TransactionDNTModel>> GetPageDetailsAsync(Guid applicationId, TransactionDNTQueryModel model);
	Task<Pagination<TransactionDNTModel>> GetPageAsync(Guid applicationId, TransactionDNTQueryModel model);
	Task<TransactionDNTModel> FindAsync(Guid applicationId, Guid id);
	Task<TransactionDNTModel> SaveAsync(Guid applicationId, TransactionDNTModel model, Guid actorId);
	Task<IEnumerable<TransactionDNTModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionDNTModel> models, Guid actorId);
	Task<TransactionDNTModel> PatchUpdateAsync(Guid applicationId, TransactionDNTPatchModel model, Guid actorId);
	Task<IEnumerable<TransactionDNTModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionDNTPatchModel> models, Guid actorId);
	Task<TransactionDNTModel> DeleteAsync(Guid applicationId, Guid id);
	Task<IEnumerable<TransactionDNTModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
	/// <summary>
	/// Takes the date range and invoice date first, then the billing period, application and actor
	/// ids. Because these are all DateTime or Guid, passing two of the same type in swapped order
	/// still compiles.
	/// </summary>
	Task MapTransactionAsync(DateTime startDate, DateTime endDate, DateTime invoiceDate, Guid billingPeriodId, Guid applicationId, Guid actorId);
	Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId);
	/// <summary>
	/// Batch form of the overload above. The parameter keeps a singular name even though it is a
	/// sequence of billing period ids.
	/// </summary>
	Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodId);
}
