/*
 * Declares the service-level contract for billing promotion rule condition configs, working in
 * models rather than entities. It declares paging, lookup by id, save, patch and delete, each with
 * applicationId first. Save and patch take an actorId and have batch overloads, as does delete.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingPromotionRuleConditionConfig
{
    public interface IBillingPromotionRuleConditionConfigServices
    {
        /// <summary>
        /// Paging is the only multi-record read declared here; it takes the same query model type
        /// as the repository.
        /// </summary>
        Task<Pagination<BillingPromotionRuleConditionConfigModel>> GetPageAsync(
            Guid applicationId,
            BillingPromotionRuleConditionConfigQueryModel model);
        Task<BillingPromotionRuleConditionConfigModel> FindAsync(Guid applicationId, Guid id);
        Task<BillingPromotionRuleConditionConfigModel> SaveAsync(Guid applicationId, BillingPromotionRuleConditionConfigModel model, Guid actorId);
        Task<IEnumerable<BillingPromotionRuleConditionConfigModel>> SaveAsync(Guid applicationId, IEnumerable<BillingPromotionRuleConditionConfigModel> models, Guid actorId);

        /// <summary>
        /// Takes the patch model type, the same one the repository's patch uses, and returns a full
        /// model.
        /// </summary>
        Task<BillingPromotionRuleConditionConfigModel> PatchUpdateAsync(Guid applicationId, BillingPromotionRuleConditionConfigPatchModel model, Guid actorId);
        Task<IEnumerable<BillingPromotionRuleConditionConfigModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingPromotionRuleConditionConfigPatchModel> models, Guid actorId);
        /// <summary>
        /// Delete takes no actorId, unlike save and patch.
        /// </summary>
        Task<BillingPromotionRuleConditionConfigModel> DeleteAsync(Guid applicationId, Guid id);
        Task<IEnumerable<BillingPromotionRuleConditionConfigModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
