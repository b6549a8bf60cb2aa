/*
 * Declares data access for Vizada transaction records. Alongside entity CRUD and paging scoped by
 * application id, it distinguishes staging data from the regular data. Save takes an isStaging
 * flag, and detail paging has a separate staging variant. Mapping comes in two forms, both keyed
 * only by application and billing period.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionVizada
{
    public interface ITransactionVizadaRepository
    {
        /// <summary>
        /// isStaging defaults to false, so callers that omit it save as non-staging.
        /// </summary>
        Task<TransactionVizadaEntity> SaveAsync(Guid applicationId, TransactionVizadaEntity record, Guid actorId, bool isStaging = false);

        Task<IEnumerable<TransactionVizadaEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionVizadaEntity> records, Guid actorId, bool isStaging = false);

        Task<TransactionVizadaEntity> PatchUpdateAsync(Guid applicationId, TransactionVizadaPatchModel record, Guid actorId);

        Task<IEnumerable<TransactionVizadaEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionVizadaPatchModel> records, Guid actorId);

        Task<IEnumerable<TransactionVizadaEntity>> ListAllAsync(Guid applicationId, TransactionVizadaQueryModel queryModel);

        Task<Pagination<TransactionVizadaEntity>> GetPageAsync(Guid applicationId, TransactionVizadaQueryModel queryModel);

        Task<TransactionVizadaEntity> FindAsync(Guid applicationId, Guid id);

        Task<TransactionVizadaEntity> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<TransactionVizadaEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);

        /// <summary>
        /// Unlike the Singtel and VT02 variants, takes no invoice date.
        /// </summary>
        Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId);
        /// <summary>
        /// A second mapping pass over the same application and billing period key.
        /// </summary>
        Task MapTransactionProductConfigAsync(Guid applicationId, Guid billingPeriodId);

        Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId);
        /// <summary>
        /// Takes several billing period ids under a singular parameter name.
        /// </summary>
        Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodId);

        Task<Pagination<TransactionVizadaModel>> GetPageDetailsAsync(Guid applicationId, TransactionVizadaQueryModel model);
        /// <summary>
        /// Staging counterpart of GetPageDetailsAsync, taking the same query model.
        /// </summary>
        Task<Pagination<TransactionVizadaModel>> GetPageDetailsStagingAsync(Guid applicationId, TransactionVizadaQueryModel model);
    }
}
