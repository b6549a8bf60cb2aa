/*
 * Declares persistence operations for billing period records, working in BillingPeriodEntity
 * values rather than models. Every method takes an applicationId first, and save and patch also
 * take an actorId. Save, patch and delete each come as a single-record overload and a batch
 * overload. Reads come as a full list, a paged list or a lookup by id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingPeriod
{
    public interface IBillingPeriodRepository
    {
        Task<BillingPeriodEntity> SaveAsync(Guid applicationId, BillingPeriodEntity record, Guid actorId);
        Task<IEnumerable<BillingPeriodEntity>> SaveAsync(Guid applicationId, IEnumerable<BillingPeriodEntity> records, Guid actorId);
        /// <summary>
        /// Patch input is a BillingPeriodPatchModel rather than an entity, but the result is still
        /// the entity type.
        /// </summary>
        Task<BillingPeriodEntity> PatchUpdateAsync(Guid applicationId, BillingPeriodPatchModel record, Guid actorId);
        Task<IEnumerable<BillingPeriodEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingPeriodPatchModel> records, Guid actorId);
        Task<IEnumerable<BillingPeriodEntity>> ListAllAsync(
            Guid applicationId,
            BillingPeriodQueryModel queryModel);
        /// <summary>
        /// Takes the same query model type as ListAllAsync; the difference is the Pagination
        /// wrapper around the results instead of a plain sequence.
        /// </summary>
        Task<Pagination<BillingPeriodEntity>> GetPageAsync(
            Guid applicationId,
            BillingPeriodQueryModel queryModel);
        Task<BillingPeriodEntity> FindAsync(Guid applicationId, Guid id);
        /// <summary>
        /// Delete returns the entity rather than void or bool, and the batch overload returns a
        /// sequence of entities for the ids given.
        /// </summary>
        Task<BillingPeriodEntity> DeleteAsync(Guid applicationId, Guid id);
        Task<IEnumerable<BillingPeriodEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
