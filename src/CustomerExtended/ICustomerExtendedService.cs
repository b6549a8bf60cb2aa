/*
 * Declares two operations for extended customer data: lookup by a string code, returning a model,
 * and saving an extended profile entity for a RequestUser.
 */
using GALREVAN.Framework.Business;
using GALREVAN.ZalroLio.Entities.CustomerProfileExtended;
using GALREVAN.ZalroLio.Entities.Model.CustomerExtended;

namespace GALREVAN.ZalroLio.Business.CustomerExtended
{
    public interface ICustomerExtendedService
    {
        Task<CustomerExtendedModel> GetCustomerByCode(Guid applicationId, string code);
        /// <summary>
        /// Takes and returns the entity type rather than a model, unlike GetCustomerByCode.
        /// </summary>
        Task<CustomerProfileExtendedEntity> SaveCustomerProfileExtended(Guid applicationId, CustomerProfileExtendedEntity entity, RequestUser actorId);
    }
}
