/*
 * Declares data access for subscription fee entities. It covers lookup by id, unpaged and paged
 * queries driven by one query model, save, and single or bulk delete, and every method is scoped
 * by an application id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.SubscriptionFee;
using GALREVAN.ZalroLio.Models.Subscription;

namespace GALREVAN.ZalroLio.Business.SubscriptionFee
{
    public interface ISubscriptionFeeRepository
    {
        Task<SubscriptionFeeEntity> FindAsync(Guid applicationId, Guid id);

        Task<IEnumerable<SubscriptionFeeEntity>> ListAllAsync(Guid applicationId, SubscriptionFeeQueryModel queryModel);

        Task<Pagination<SubscriptionFeeEntity>> GetPageAsync(Guid applicationId, SubscriptionFeeQueryModel queryModel);

        /// <summary>
        /// The actor is passed here as a bare Guid, whereas the service-level save takes a
        /// RequestUser.
        /// </summary>
        Task<SubscriptionFeeEntity> SaveAsync(Guid applicationId, SubscriptionFeeEntity entity, Guid actorId);

        Task<SubscriptionFeeEntity> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<SubscriptionFeeEntity>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
