/*
 * Declares the service-level contract for billing promotion accounts, exposing
 * BillingPromotionAccountModel instead of entities. It declares paging, lookup by id, save, patch
 * and delete, all with applicationId first. Only save and patch take an actorId. Save, patch and
 * delete each have a batch overload.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingPromotionAccount
{
    public interface IBillingPromotionAccountServices
    {
        /// <summary>
        /// Paging is the only multi-record read this interface declares.
        /// </summary>
        Task<Pagination<BillingPromotionAccountModel>> GetPageAsync(
            Guid applicationId,
            BillingPromotionAccountQueryModel model);
        Task<BillingPromotionAccountModel> FindAsync(Guid applicationId, Guid id);
        Task<BillingPromotionAccountModel> SaveAsync(Guid applicationId, BillingPromotionAccountModel model, Guid actorId);
        Task<IEnumerable<BillingPromotionAccountModel>> SaveAsync(Guid applicationId, IEnumerable<BillingPromotionAccountModel> models, Guid actorId);

        Task<BillingPromotionAccountModel> PatchUpdateAsync(Guid applicationId, BillingPromotionAccountPatchModel model, Guid actorId);
        Task<IEnumerable<BillingPromotionAccountModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingPromotionAccountPatchModel> models, Guid actorId);
        /// <summary>
        /// Delete takes no actorId, unlike save and patch.
        /// </summary>
        Task<BillingPromotionAccountModel> DeleteAsync(Guid applicationId, Guid id);
        Task<IEnumerable<BillingPromotionAccountModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
