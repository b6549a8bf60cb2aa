/*
 * Declares the service-level contract for billing reports, exposing BillingReportModel instead of
 * entities. It declares paging, lookup by id, save, patch and delete, all with applicationId
 * first. Only save and patch take an actorId.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingReport
{
    public interface IBillingReportServices
    {
        /// <summary>
        /// Paging is the only multi-record read declared on this interface.
        /// </summary>
        Task<Pagination<BillingReportModel>> GetPageAsync(
            Guid applicationId,
            BillingReportQueryModel model);
        Task<BillingReportModel> FindAsync(Guid applicationId, Guid id);
        Task<BillingReportModel> SaveAsync(Guid applicationId, BillingReportModel model, Guid actorId);
        Task<IEnumerable<BillingReportModel>> SaveAsync(Guid applicationId, IEnumerable<BillingReportModel> models, Guid actorId);

        /// <summary>
        /// Patch takes a BillingReportPatchModel and returns the full model.
        /// </summary>
        Task<BillingReportModel> PatchUpdateAsync(Guid applicationId, BillingReportPatchModel model, Guid actorId);
        Task<IEnumerable<BillingReportModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingReportPatchModel> models, Guid actorId);
        /// <summary>
        /// Delete takes no actorId, unlike save and patch.
        /// </summary>
        Task<BillingReportModel> DeleteAsync(Guid applicationId, Guid id);
        Task<IEnumerable<BillingReportModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
