/*
 * Offers lookup of a customer by exact code and saving of a profile on top of the repository.
 * Lookup reuses the repository's substring filter, then picks a case-insensitive exact match;
 * saving only checks for null before delegating.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.CustomerProfileExtended;
using GALREVAN.ZalroLio.Entities.Model.CustomerExtended;

namespace GALREVAN.ZalroLio.Business.CustomerExtended
{
    public class CustomerExtendedService : ICustomerExtendedService
    {
        private readonly ICustomerExtendedRepository _iCustomerExtendedRepository;
        public CustomerExtendedService(ICustomerExtendedRepository iCustomerExtendedRepository)
        {
            _iCustomerExtendedRepository = iCustomerExtendedRepository;
        }

        public virtual async Task<CustomerExtendedModel> GetCustomerByCode(Guid applicationId, string code)
        {
            // Null, empty or whitespace codes are rejected before any query, since an empty
            // RespartnerCode would apply no filter and list the whole application.
            if(string.IsNullOrWhiteSpace(code))
                 throw new ArgumentException("Code is required.", nameof(code));

            // RespartnerCode is a substring filter, so "AB" also matches "XAB1"; only a result whose
            // code equals the requested code is taken.
            var queryModel = new CustomerExtendedQueryModel 
            { 
                RespartnerCode = code 
            }; 
            var customerList = await _iCustomerExtendedRepository.ListAllAsync(applicationId, queryModel);

            // When several rows share the code ignoring case, the first one returned wins; with no
            // match, entity is null and is passed to the mapper as is.
            var entity = customerList?.FirstOrDefault(x => string.Equals(x.RespartnerCode, code, StringComparison.OrdinalIgnoreCase));
            return AutoMapperUtils.AutoMap<CustomerProfileExtendedEntity, CustomerExtendedModel>(entity);
        }


        public async Task<CustomerProfileExtendedEntity> SaveCustomerProfileExtended(Guid applicationId,CustomerProfileExtendedEntity entity, RequestUser actorId)
        {
            if(entity == null)
                throw new ArgumentNullException(nameof(entity));

            return await _iCustomerExtendedRepository.SaveAsync(applicationId, entity, actorId);
        }
    }
}
