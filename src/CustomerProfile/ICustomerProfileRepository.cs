/*
 * Declares persistence for customer profile entities: lookup by id, a full list, a paged list, a
 * single save, and delete. Every method takes an applicationId first. Delete comes as a single-id
 * form and a DeleteManyAsync form that takes many ids.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.CustomerProfile;
using GALREVAN.ZalroLio.Entities.Model.CustomerProfile;

namespace GALREVAN.ZalroLio.Business.CustomerProfile
{
    public interface ICustomerProfileRepository
    {
        Task<CustomerProfileEntity> FindAsync(Guid applicationId, Guid id);
        Task<IEnumerable<CustomerProfileEntity>> ListAllAsync(Guid applicationId, CustomerProfileQueryModel queryModel);
        Task<Pagination<CustomerProfileEntity>> GetPageAsync(
            Guid applicationId,
            CustomerProfileQueryModel queryModel);
        /// <summary>
        /// Save takes a Guid actorId, while the service layer's save takes a RequestUser.
        /// </summary>
        Task<CustomerProfileEntity> SaveAsync(Guid applicationId, CustomerProfileEntity entity, Guid actorId);
        Task<CustomerProfileEntity> DeleteAsync(Guid applicationId, Guid id);
        /// <summary>
        /// Batch delete is named DeleteManyAsync rather than an overload of DeleteAsync, and it
        /// takes no actor.
        /// </summary>
        Task<IEnumerable<CustomerProfileEntity>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
