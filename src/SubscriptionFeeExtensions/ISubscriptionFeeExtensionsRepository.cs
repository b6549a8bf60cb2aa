/*
 * Declares data access for subscription fee extension entities, with the same shape as the
 * subscription fee repository. It finds by id, lists all rows or one page from a
 * SubscriptionFeeExtensionsQueryModel, saves with an actor Guid, and deletes one or many, each
 * under an application id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.SubscriptionFeeExtensions;
using GALREVAN.ZalroLio.Models.SubscriptionFeeExtensions;

namespace GALREVAN.ZalroLio.Business.SubscriptionFeeExtensions
{
    public interface ISubscriptionFeeExtensionsRepository
    {
        Task<SubscriptionFeeExtensionsEntity> FindAsync(Guid applicationId, Guid id);

        Task<IEnumerable<SubscriptionFeeExtensionsEntity>> ListAllAsync(Guid applicationId, SubscriptionFeeExtensionsQueryModel queryModel);

        Task<Pagination<SubscriptionFeeExtensionsEntity>> GetPageAsync(Guid applicationId, SubscriptionFeeExtensionsQueryModel queryModel);

        Task<SubscriptionFeeExtensionsEntity> SaveAsync(Guid applicationId, SubscriptionFeeExtensionsEntity entity, Guid actorId);

        Task<SubscriptionFeeExtensionsEntity> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<SubscriptionFeeExtensionsEntity>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
