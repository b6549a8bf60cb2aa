/*
 * Service-level contract for VTDTB transactions. It exchanges models instead of entities and has
 * no file processing or billing-period delete.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionVTDTB
{
    public interface ITransactionVTDTBServices
    {
        Task<Pagination<TransactionVTDTBModel>> GetPageDetailsAsync(Guid applicationId, TransactionVTDTBQueryModel model);

        Task<Pagination<TransactionVTDTBModel>> GetPageAsync(Guid applicationId, TransactionVTDTBQueryModel model);

        Task<TransactionVTDTBModel> FindAsync(Guid applicationId, Guid id);

        /// <summary>
        /// Writes take the actor id last, after the model.
        /// </summary>
        Task<TransactionVTDTBModel> SaveAsync(Guid applicationId, TransactionVTDTBModel model, Guid actorId);

        Task<IEnumerable<TransactionVTDTBModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionVTDTBModel> models, Guid actorId);

        Task<TransactionVTDTBModel> PatchUpdateAsync(Guid applicationId, TransactionVTDTBPatchModel model, Guid actorId);

        Task<IEnumerable<TransactionVTDTBModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionVTDTBPatchModel> models, Guid actorId);

        Task<TransactionVTDTBModel> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<TransactionVTDTBModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);

        /// <summary>
        /// Same parameter order and default as the repository's MapTransactionAsync, so the
        /// arguments can be passed through unchanged.
        /// </summary>
        Task MapTransactionAsync(DateTime invoiceDate, Guid billingPeriodId, Guid applicationId, Guid actorId, string loaiGiaoDich = "1234");
    }
}
