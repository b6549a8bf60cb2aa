/*
 * Declares the service contract for subscription fee extensions, exposing the repository's
 * operations in terms of SubscriptionFeeExtensionsBaseModel and RequestUser. Unlike
 * ISubscriptionFeeService, it defines no message constants.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models.SubscriptionFeeExtensions;

namespace GALREVAN.ZalroLio.Business.SubscriptionFeeExtensions
{
    public interface ISubscriptionFeeExtensionsService
    {
        Task<SubscriptionFeeExtensionsBaseModel> FindAsync(Guid applicationId, Guid id);

        Task<Pagination<SubscriptionFeeExtensionsBaseModel>> GetPageAsync(Guid applicationId, SubscriptionFeeExtensionsQueryModel queryModel);

        Task<IEnumerable<SubscriptionFeeExtensionsBaseModel>> ListAllAsync(Guid applicationId, SubscriptionFeeExtensionsQueryModel queryModel);

        Task<SubscriptionFeeExtensionsBaseModel> SaveAsync(Guid applicationId, SubscriptionFeeExtensionsBaseModel entity, RequestUser actor);

        Task<SubscriptionFeeExtensionsBaseModel> DeleteAsync(Guid applicationId, Guid id);

        /// <summary>
        /// Only save and bulk delete carry the acting user; single DeleteAsync takes no caller
        /// identity.
        /// </summary>
        Task<IEnumerable<SubscriptionFeeExtensionsBaseModel>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids, RequestUser actor);
    }
}
