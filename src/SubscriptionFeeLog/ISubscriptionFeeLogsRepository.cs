/*
 * Declares storage for subscription fee log records. It saves one or many records with an actor
 * Guid, lists or pages them by SubscriptionFeeLogsQueryModel, and fetches one by id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.Logs;
using GALREVAN.ZalroLio.Entities.Model.Logs;

namespace GALREVAN.ZalroLio.Business.SubscriptionFeeLog
{
    public interface ISubscriptionFeeLogsRepository
    {
        Task<SubscriptionFeeLogsEntity> SaveAsync(Guid applicationId, SubscriptionFeeLogsEntity record, Guid actorId);

        Task<IEnumerable<SubscriptionFeeLogsEntity>> SaveAsync(Guid applicationId, IEnumerable<SubscriptionFeeLogsEntity> records, Guid actorId);

        Task<IEnumerable<SubscriptionFeeLogsEntity>> ListAllAsync(Guid applicationId, SubscriptionFeeLogsQueryModel queryModel);

        Task<Pagination<SubscriptionFeeLogsEntity>> GetPageAsync(Guid applicationId, SubscriptionFeeLogsQueryModel queryModel);

        /// <summary>
        /// Lookup takes only the record id, with no application id, unlike every other method here.
        /// </summary>
        Task<SubscriptionFeeLogsEntity> FindAsync(Guid id);
    }
}
