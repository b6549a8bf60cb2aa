/*
 * Declares persistence operations for billing report records, in BillingReportEntity form. Every
 * method takes an applicationId first, and save and patch also take an actorId. Save, patch and
 * delete each come in single-record and batch overloads. Reads are a full list or a paged list
 * driven by BillingReportQueryModel, plus a lookup by id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingReport
{
    public interface IBillingReportRepository
    {
        Task<BillingReportEntity> SaveAsync(Guid applicationId, BillingReportEntity record, Guid actorId);
        Task<IEnumerable<BillingReportEntity>> SaveAsync(Guid applicationId, IEnumerable<BillingReportEntity> records, Guid actorId);
        /// <summary>
        /// Patch input is a BillingReportPatchModel rather than an entity, but the result is the
        /// entity type.
        /// </summary>
        Task<BillingReportEntity> PatchUpdateAsync(Guid applicationId, BillingReportPatchModel record, Guid actorId);
        Task<IEnumerable<BillingReportEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingReportPatchModel> records, Guid actorId);
        Task<IEnumerable<BillingReportEntity>> ListAllAsync(
            Guid applicationId,
            BillingReportQueryModel queryModel);
        /// <summary>
        /// Takes the same query model type as ListAllAsync and wraps the results in Pagination.
        /// </summary>
        Task<Pagination<BillingReportEntity>> GetPageAsync(
            Guid applicationId,
            BillingReportQueryModel queryModel);
        Task<BillingReportEntity> FindAsync(Guid applicationId, Guid id);
        /// <summary>
        /// Delete returns the entity; the batch overload returns a sequence of entities for the
        /// given ids.
        /// </summary>
        Task<BillingReportEntity> DeleteAsync(Guid applicationId, Guid id);
        Task<IEnumerable<BillingReportEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
