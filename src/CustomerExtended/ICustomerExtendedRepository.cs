/*
 * Declares storage for extended customer profiles: a filtered full list and a save that takes a
 * RequestUser actor.
 */
using GALREVAN.Framework.Business;
using GALREVAN.ZalroLio.Entities.CustomerProfileExtended;
using GALREVAN.ZalroLio.Entities.Model.CustomerExtended;

namespace GALREVAN.ZalroLio.Business.CustomerExtended
{
    public interface ICustomerExtendedRepository
    {
        Task<IEnumerable<CustomerProfileExtendedEntity>> ListAllAsync(
           Guid applicationId,
           CustomerExtendedQueryModel queryModel);

        /// <summary>
        /// The actor here is a RequestUser even though the parameter is named actorId; the billing
        /// repositories take a Guid instead.
        /// </summary>
        Task<CustomerProfileExtendedEntity> SaveAsync(Guid applicationId, CustomerProfileExtendedEntity entity, RequestUser actorId);
    }
}
