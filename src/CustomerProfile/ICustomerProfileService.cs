/*
 * Declares the service-level contract for customer profiles, working in models and RequestUser
 * actors. It also holds two string constants used as message keys.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.Model.CustomerProfile;

namespace GALREVAN.ZalroLio.Business.CustomerProfile
{
    public interface ICustomerProfileService
    {
        /// <summary>
        /// Constants declared on the interface itself can be read as
        /// ICustomerProfileService.MessageCustomerProfileNotFound without an instance.
        /// </summary>
        public const string MessageCustomerProfileNotFound = "CustomerProfileNotFound";
        public const string MessageCodeExists = "CodeExists";
        Task<CustomerProfileModel> FindAsync(Guid applicationId, Guid id);
        Task<Pagination<CustomerProfileModel>> GetPageAsync(Guid applicationId, CustomerProfileQueryModel queryModel);
        /// <summary>
        /// The model parameter is named entity, but its type is CustomerProfileModel.
        /// </summary>
        Task<CustomerProfileModel> SaveAsync(Guid applicationId, CustomerProfileModel entity, RequestUser actor);
        Task<CustomerProfileModel> DeleteAsync(Guid applicationId, Guid id);
        /// <summary>
        /// DeleteManyAsync takes a RequestUser here, while the single DeleteAsync and the
        /// repository's DeleteManyAsync take no actor.
        /// </summary>
        Task<IEnumerable<CustomerProfileModel>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids, RequestUser actor);
    }
}
