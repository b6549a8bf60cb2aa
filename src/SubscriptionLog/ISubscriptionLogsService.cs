/*
 * Declares the service contract for subscription logs, mirroring ISubscriptionLogsRepository with
 * SubscriptionLogsModel in place of the entity. Lookup by id is the only call without an
 * application id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.Model.Logs;

namespace GALREVAN.ZalroLio.Business.SubscriptionLog
{
    public interface ISubscriptionLogsService
    {
        Task<Pagination<SubscriptionLogsModel>> GetPageAsync(Guid applicationId, SubscriptionLogsQueryModel model);

        Task<IEnumerable<SubscriptionLogsModel>> ListAllAsync(Guid applicationId, SubscriptionLogsQueryModel model);

        Task<SubscriptionLogsModel> FindAsync(Guid id);

        Task<SubscriptionLogsModel> SaveAsync(Guid applicationId, SubscriptionLogsModel model, Guid actorId);

        Task<IEnumerable<SubscriptionLogsModel>> SaveAsync(Guid applicationId, IEnumerable<SubscriptionLogsModel> models, Guid actorId);
    }
}
