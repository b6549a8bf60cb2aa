/*
 * Declares read operations for billing promotion apply items, returning models from a paged query
 * or a lookup by id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingPromotionApplyItem
{
    public interface IBillingPromotionApplyItemServices
    {
        Task<Pagination<BillingPromotionApplyItemModel>> GetPageAsync(
            Guid applicationId,
            BillingPromotionApplyItemQueryModel model);
        /// <summary>
        /// Looks up a single model by id within the given applicationId.
        /// </summary>
        Task<BillingPromotionApplyItemModel> FindAsync(Guid applicationId, Guid id);
    }
}
