/*
 * Declares persistence operations for billing promotion account records, in the same shape as the
 * billing period repository. Every method takes an applicationId first and works in
 * BillingPromotionAccountEntity values. Save and patch also take an actorId. Save, patch and
 * delete come in single-record and batch overloads. Reads are a full list or a paged list, both
 * driven by BillingPromotionAccountQueryModel, plus a lookup by id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingPromotionAccount
{
    public interface IBillingPromotionAccountRepository
    {
        Task<BillingPromotionAccountEntity> SaveAsync(Guid applicationId, BillingPromotionAccountEntity record, Guid actorId);
        Task<IEnumerable<BillingPromotionAccountEntity>> SaveAsync(Guid applicationId, IEnumerable<BillingPromotionAccountEntity> records, Guid actorId);
        /// <summary>
        /// Patch input is a BillingPromotionAccountPatchModel, but the result is the entity type.
        /// </summary>
        Task<BillingPromotionAccountEntity> PatchUpdateAsync(Guid applicationId, BillingPromotionAccountPatchModel record, Guid actorId);
        Task<IEnumerable<BillingPromotionAccountEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingPromotionAccountPatchModel> records, Guid actorId);
        Task<IEnumerable<BillingPromotionAccountEntity>> ListAllAsync(
            Guid applicationId,
            BillingPromotionAccountQueryModel queryModel);
        /// <summary>
        /// Takes the same query model type as ListAllAsync, and wraps the results in Pagination.
        /// </summary>
        Task<Pagination<BillingPromotionAccountEntity>> GetPageAsync(
            Guid applicationId,
            BillingPromotionAccountQueryModel queryModel);
        Task<BillingPromotionAccountEntity> FindAsync(Guid applicationId, Guid id);
        /// <summary>
        /// Returns the entity rather than void or bool; the batch overload returns a sequence of
        /// entities for the ids given.
        /// </summary>
        Task<BillingPromotionAccountEntity> DeleteAsync(Guid applicationId, Guid id);
        Task<IEnumerable<BillingPromotionAccountEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
