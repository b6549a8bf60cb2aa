/*
 * Declares the service contract for subscription fee logs, mirroring the log repository's methods
 * with SubscriptionFeeLogsModel in place of the entity; the actor is still passed as a Guid.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.Model.Logs;

namespace GALREVAN.ZalroLio.Business.SubscriptionFeeLog
{
    public interface ISubscriptionFeeLogsService
    {
        Task<Pagination<SubscriptionFeeLogsModel>> GetPageAsync(Guid applicationId, SubscriptionFeeLogsQueryModel model);

        Task<IEnumerable<SubscriptionFeeLogsModel>> ListAllAsync(Guid applicationId, SubscriptionFeeLogsQueryModel model);

        Task<SubscriptionFeeLogsModel> FindAsync(Guid id);

        Task<SubscriptionFeeLogsModel> SaveAsync(Guid applicationId, SubscriptionFeeLogsModel model, Guid actorId);

        /// <summary>
        /// This is the bulk overload of SaveAsync; the parameter's element type alone distinguishes
        /// it from the single-record form.
        /// </summary>
        Task<IEnumerable<SubscriptionFeeLogsModel>> SaveAsync(Guid applicationId, IEnumerable<SubscriptionFeeLogsModel> models, Guid actorId);
    }
}
