/*
 * Declares read operations for billing promotion apply items: an unpaged list and a paged list,
 * both filtered by BillingPromotionApplyItemQueryModel, and a lookup by id. All of them return
 * entities.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingPromotionApplyItem
{
    public interface IBillingPromotionApplyItemRepository
    {
        /// <summary>
        /// Returns a plain sequence; GetPageAsync takes the same query model type and returns a
        /// Pagination wrapper instead.
        /// </summary>
        Task<IEnumerable<BillingPromotionApplyItemEntity>> ListAllAsync(
            Guid applicationId,
            BillingPromotionApplyItemQueryModel queryModel);
        Task<Pagination<BillingPromotionApplyItemEntity>> GetPageAsync(
            Guid applicationId,
            BillingPromotionApplyItemQueryModel queryModel);
        Task<BillingPromotionApplyItemEntity> FindAsync(Guid applicationId, Guid id);
    }
}
