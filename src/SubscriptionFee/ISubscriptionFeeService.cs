/*
 * Declares the business-facing contract for subscription fees. Its operations match the
 * repository's, but it exchanges SubscriptionFeeBaseModel instead of entities and identifies the
 * caller with a RequestUser rather than a Guid.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models.Subscription;

namespace GALREVAN.ZalroLio.Business.SubscriptionFee
{
    public interface ISubscriptionFeeService
    {
        /// <summary>
        /// These message keys are shared constants, reachable by any implementer or caller through
        /// the interface name without repeating the string literals.
        /// </summary>
        public const string MessageSubscriptionFeeNotFound = "SubscriptionFeeNotFound";
        public const string MessageCodeExists = "CodeExists";
        Task<SubscriptionFeeBaseModel> FindAsync(Guid applicationId, Guid id);

        Task<Pagination<SubscriptionFeeBaseModel>> GetPageAsync(Guid applicationId, SubscriptionFeeQueryModel queryModel);

        Task<IEnumerable<SubscriptionFeeBaseModel>> ListAllAsync(Guid applicationId, SubscriptionFeeQueryModel queryModel);

        Task<SubscriptionFeeBaseModel> SaveAsync(Guid applicationId, SubscriptionFeeBaseModel entity, RequestUser actor);

        Task<SubscriptionFeeBaseModel> DeleteAsync(Guid applicationId, Guid id);

        /// <summary>
        /// Unlike the repository's DeleteManyAsync, bulk delete here also receives the acting user,
        /// while the single-item DeleteAsync does not.
        /// </summary>
        Task<IEnumerable<SubscriptionFeeBaseModel>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids, RequestUser actor);
    }
}
