/*
 * Declares data access for VTDTB transaction records. It has entity CRUD, paging and a detail page
 * returning models, each scoped by application id. It has no billing-period delete members, and
 * its mapping call has a different shape from the other transaction repositories.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionVTDTB
{
    public interface ITransactionVTDTBRepository
    {
        Task<TransactionVTDTBEntity> SaveAsync(Guid applicationId, TransactionVTDTBEntity record, Guid actorId);

        Task<IEnumerable<TransactionVTDTBEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionVTDTBEntity> records, Guid actorId);

        Task<TransactionVTDTBEntity> PatchUpdateAsync(Guid applicationId, TransactionVTDTBPatchModel record, Guid actorId);

        Task<IEnumerable<TransactionVTDTBEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionVTDTBPatchModel> records, Guid actorId);

        Task<IEnumerable<TransactionVTDTBEntity>> ListAllAsync(Guid applicationId, TransactionVTDTBQueryModel queryModel);

        Task<Pagination<TransactionVTDTBEntity>> GetPageAsync(Guid applicationId, TransactionVTDTBQueryModel queryModel);

        Task<TransactionVTDTBEntity> FindAsync(Guid applicationId, Guid id);

        Task<TransactionVTDTBEntity> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<TransactionVTDTBEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);

        /// <summary>
        /// Parameter order starts with invoiceDate, not applicationId, and includes an actor id.
        /// loaiGiaoDich takes a fixed string literal when callers omit it. Because these are all
        /// Guid or DateTime values, a swapped argument still compiles.
        /// </summary>
        Task MapTransactionAsync(DateTime invoiceDate, Guid billingPeriodId, Guid applicationId, Guid actorId, string loaiGiaoDich = "1234");
        /// <summary>
        /// Returns service models rather than entities, unlike GetPageAsync.
        /// </summary>
        Task<Pagination<TransactionVTDTBModel>> GetPageDetailsAsync(Guid applicationId, TransactionVTDTBQueryModel model);
    }
}
