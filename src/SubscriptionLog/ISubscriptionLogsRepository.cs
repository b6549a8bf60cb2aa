/*
 * Declares storage for subscription log records with the same five operations as the fee log
 * repository: single and bulk save with an actor Guid, list, page and find.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.Logs;
using GALREVAN.ZalroLio.Entities.Model.Logs;

namespace GALREVAN.ZalroLio.Business.SubscriptionLog
{
    public interface ISubscriptionLogsRepository
    {
        Task<SubscriptionLogsEntity> SaveAsync(Guid applicationId, SubscriptionLogsEntity record, Guid actorId);

        Task<IEnumerable<SubscriptionLogsEntity>> SaveAsync(Guid applicationId, IEnumerable<SubscriptionLogsEntity> records, Guid actorId);

        Task<IEnumerable<SubscriptionLogsEntity>> ListAllAsync(Guid applicationId, SubscriptionLogsQueryModel queryModel);

        Task<Pagination<SubscriptionLogsEntity>> GetPageAsync(Guid applicationId, SubscriptionLogsQueryModel queryModel);

        /// <summary>
        /// Find is the only method here not scoped by an application id.
        /// </summary>
        Task<SubscriptionLogsEntity> FindAsync(Guid id);
    }
}
