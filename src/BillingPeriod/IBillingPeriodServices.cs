/*
 * Declares the business-level contract for billing periods, exposed as BillingPeriodModel rather
 * than entities. Besides paging, lookup, save, patch and delete members with the same shape as the
 * repository's, it adds two Calculate overloads and several ProcessJob methods. Each ProcessJob
 * method takes a period name, a model, an applicationId and an actorId, and some also take file
 * paths. PatchJobId takes a period id together with a job id string.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingPeriod
{
    public interface IBillingPeriodServices
    {
        /// <summary>
        /// transactionOnly is optional and defaults to false, so callers that pass only three
        /// arguments get false.
        /// </summary>
        Task<BillingPeriodModel> Calculate(Guid applicationId, Guid id, Guid actorId, bool transactionOnly = false);

        /// <summary>
        /// Overload that takes a model directly instead of an id, and has no transactionOnly flag.
        /// </summary>
        Task<BillingPeriodModel> Calculate(Guid applicationId, BillingPeriodModel model, Guid actorId);

        /// <summary>
        /// The path parameters differ across these methods: ProcessJobVizada takes one filePath,
        /// ProcessJobKDDI takes a string named filePathList, and ProcessJobVTDTB takes no path.
        /// </summary>
        Task ProcessJobVizada(string periodName, string filePath, BillingPeriodModel model, Guid applicationId, Guid actorId);
        Task ProcessJobVTDTB(string periodName, BillingPeriodModel model, Guid applicationId, Guid actorId);
        Task ProcessJobKDDI(string periodName, string filePathList, BillingPeriodModel model, Guid applicationId, Guid actorId);
        /// <summary>
        /// Unlike the other members here, applicationId comes after the id and jobId, so positional
        /// callers must follow this order.
        /// </summary>
        Task PatchJobId(Guid Id, string jobId, Guid applicationId, Guid actorId);

        /// <summary>
        /// Same parameter list as ProcessJobVTDTB, with no file path.
        /// </summary>
        Task ProcessJobFee(string periodName, BillingPeriodModel model, Guid applicationId, Guid actorId);


        Task<Pagination<BillingPeriodModel>> GetPageAsync(
            Guid applicationId,
            BillingPeriodQueryModel model);
        Task<BillingPeriodModel> FindAsync(Guid applicationId, Guid id);
        Task<BillingPeriodModel> SaveAsync(Guid applicationId, BillingPeriodModel model, Guid actorId);
        Task<IEnumerable<BillingPeriodModel>> SaveAsync(Guid applicationId, IEnumerable<BillingPeriodModel> models, Guid actorId);

        Task<BillingPeriodModel> PatchUpdateAsync(Guid applicationId, BillingPeriodPatchModel model, Guid actorId);
        Task<IEnumerable<BillingPeriodModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingPeriodPatchModel> models, Guid actorId);
        /// <summary>
        /// Delete takes no actorId, unlike save and patch.
        /// </summary>
        Task<BillingPeriodModel> DeleteAsync(Guid applicationId, Guid id);
        Task<IEnumerable<BillingPeriodModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
