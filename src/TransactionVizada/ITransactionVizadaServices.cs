/*
 * Service-level contract for Vizada transactions. Besides model-based CRUD and paging, it parses
 * single records of three kinds from string data and processes whole files for a billing period. A
 * full flag passes through both the parse members and both processing members. Service SaveAsync
 * has no isStaging parameter, unlike the repository's.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionVizada
{
    public interface ITransactionVizadaServices
    {
        Task<Pagination<TransactionVizadaModel>> GetPageDetailsAsync(Guid applicationId, TransactionVizadaQueryModel model);

        /// <summary>
        /// Staging counterpart of GetPageDetailsAsync.
        /// </summary>
        Task<Pagination<TransactionVizadaModel>> GetPageDetailsStagingAsync(Guid applicationId, TransactionVizadaQueryModel model);

        Task<Pagination<TransactionVizadaModel>> GetPageAsync(Guid applicationId, TransactionVizadaQueryModel model);

        Task<TransactionVizadaModel> FindAsync(Guid applicationId, Guid id);

        Task<TransactionVizadaModel> SaveAsync(Guid applicationId, TransactionVizadaModel model, Guid actorId);

        Task<IEnumerable<TransactionVizadaModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionVizadaModel> models, Guid actorId);

        Task<TransactionVizadaModel> PatchUpdateAsync(Guid applicationId, TransactionVizadaPatchModel model, Guid actorId);

        Task<IEnumerable<TransactionVizadaModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionVizadaPatchModel> models, Guid actorId);

        Task<TransactionVizadaModel> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<TransactionVizadaModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);

        /// <summary>
        /// Each Parse member turns one string into a model and takes the same full flag as file
        /// processing.
        /// </summary>
        Task<TransactionVizadaModel> ParseCallEvent(string data, bool full);
        Task<TransactionVizadaModel> ParseSubFee(string data, bool full);
        Task<TransactionVizadaModel> ParseOneTimeFee(string data, bool full);

        /// <summary>
        /// Returns a billing-period patch model; takes the full flag and an invoice date.
        /// </summary>
        Task<BillingPeriodPatchModel> ProcessTransaction(Guid applicationId, Guid actorId, Guid billingPeriodId, string filePath, bool full, DateTime invoiceDate);
        /// <summary>
        /// Same as ProcessTransaction but without an invoice date.
        /// </summary>
        Task<BillingPeriodPatchModel> ProcessTransactionHeader(Guid applicationId, Guid actorId, Guid billingPeriodId, string filePath, bool full);

        /// <summary>
        /// Matches the repository's shape, with no invoice date.
        /// </summary>
        Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId);

        Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId);
        Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodId);
    }

}
