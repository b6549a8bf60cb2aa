/*
 * Declares storage access for billing promotions: single and batch save, patch and delete, a full
 * listing, a paged query, and two lookups by applicationId and id named FindAsync and
 * FindDetailAsync. It also declares ETLBillingTransaction, which takes an invoice date and returns
 * a Task with no result.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.Promotion
{
    public interface IBillingPromotionRepository
    {
        Task<BillingPromotionEntity> SaveAsync(Guid applicationId, BillingPromotionEntity record, Guid actorId);

        Task<IEnumerable<BillingPromotionEntity>> SaveAsync(Guid applicationId, IEnumerable<BillingPromotionEntity> records, Guid actorId);

        Task<BillingPromotionEntity> PatchUpdateAsync(Guid applicationId, BillingPromotionPatchModel record, Guid actorId);

        Task<IEnumerable<BillingPromotionEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingPromotionPatchModel> records, Guid actorId);

        Task<IEnumerable<BillingPromotionEntity>> ListAllAsync(Guid applicationId, BillingPromotionQueryModel queryModel);

        Task<Pagination<BillingPromotionEntity>> GetPageAsync(Guid applicationId, BillingPromotionQueryModel queryModel);

        Task<BillingPromotionEntity> FindAsync(Guid applicationId, Guid id);

        Task<BillingPromotionEntity> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<BillingPromotionEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
        /// <summary>
        /// FindDetailAsync has the same parameters and return type as FindAsync, so at this level
        /// the two differ only in name.
        /// </summary>
        Task<BillingPromotionEntity> FindDetailAsync(Guid applicationId, Guid id);
        /// <summary>
        /// Because it returns a bare Task, an awaiting caller gets no result value, and a failure
        /// shows only as a faulted task.
        /// </summary>
        Task ETLBillingTransaction(Guid applicationId, DateTime invoiceDate);
    }
}
