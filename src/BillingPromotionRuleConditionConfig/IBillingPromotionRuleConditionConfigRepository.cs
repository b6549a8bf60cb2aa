/*
 * Declares persistence operations for billing promotion rule condition config records, in
 * BillingPromotionRuleConditionConfigEntity form. Every method takes an applicationId first, and
 * save and patch also take an actorId. Save, patch and delete each have a single-record overload
 * and a batch overload. Reads are a full list or a paged list driven by
 * BillingPromotionRuleConditionConfigQueryModel, plus a lookup by id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingPromotionRuleConditionConfig
{
    public interface IBillingPromotionRuleConditionConfigRepository
    {
        Task<BillingPromotionRuleConditionConfigEntity> SaveAsync(Guid applicationId, BillingPromotionRuleConditionConfigEntity record, Guid actorId);
        Task<IEnumerable<BillingPromotionRuleConditionConfigEntity>> SaveAsync(Guid applicationId, IEnumerable<BillingPromotionRuleConditionConfigEntity> records, Guid actorId);
        /// <summary>
        /// Patch input is a BillingPromotionRuleConditionConfigPatchModel rather than an entity,
        /// but the result is the entity type.
        /// </summary>
        Task<BillingPromotionRuleConditionConfigEntity> PatchUpdateAsync(Guid applicationId, BillingPromotionRuleConditionConfigPatchModel record, Guid actorId);
        Task<IEnumerable<BillingPromotionRuleConditionConfigEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingPromotionRuleConditionConfigPatchModel> records, Guid actorId);
        Task<IEnumerable<BillingPromotionRuleConditionConfigEntity>> ListAllAsync(
            Guid applicationId,
            BillingPromotionRuleConditionConfigQueryModel queryModel);
        /// <summary>
        /// Takes the same query model type as ListAllAsync and returns a Pagination wrapper instead
        /// of a plain sequence.
        /// </summary>
        Task<Pagination<BillingPromotionRuleConditionConfigEntity>> GetPageAsync(
            Guid applicationId,
            BillingPromotionRuleConditionConfigQueryModel queryModel);
        Task<BillingPromotionRuleConditionConfigEntity> FindAsync(Guid applicationId, Guid id);
        /// <summary>
        /// Delete returns the entity; the batch overload takes a sequence of ids and returns a
        /// sequence of entities.
        /// </summary>
        Task<BillingPromotionRuleConditionConfigEntity> DeleteAsync(Guid applicationId, Guid id);
        Task<IEnumerable<BillingPromotionRuleConditionConfigEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
