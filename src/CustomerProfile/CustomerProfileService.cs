/*
 * Manages customer profiles for an application by wrapping an injected repository and converting
 * its entities to and from models with AutoMapperUtils. Reads go to the repository and come back
 * mapped. SaveAsync first checks that the profile code is not held by another profile. It then
 * generates a customer code for new profiles and clears the default flag on the customer's other
 * defaults before it persists.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using CustomerProfileEntity = GALREVAN.ZalroLio.Entities.CustomerProfile.CustomerProfileEntity;
using GALREVAN.ZalroLio.Entities.Model.CustomerProfile;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.CustomerProfile
{
    public class CustomerProfileService : ICustomerProfileService
    {
        /// <summary>
        /// Sole data source; every read and write in this service goes through this repository.
        /// </summary>
        private readonly ICustomerProfileRepository _iCustomerProfileRepository;

        public CustomerProfileService(
            ICustomerProfileRepository iCustomerProfileRepository
            )
        {
            _iCustomerProfileRepository = iCustomerProfileRepository;
        }

        public virtual async Task<CustomerProfileModel> FindByAliasAsync(Guid applicationId, string code)
        {
            // The list query may match loosely, so the exact case-insensitive comparison below
            // picks the one profile whose code equals the alias.
            var result = AutoMapperUtils.AutoMap<CustomerProfileEntity, Entities.Model.CustomerProfile.CustomerProfileModel>(
                (await _iCustomerProfileRepository.ListAllAsync(applicationId, new CustomerProfileQueryModel { Code = code })).ToList());

            // An empty list returns null, which IsCodeAvailable reads as the code being free.
            if (!result.Any())
            {
                return null;
            }

            // If the list is non-empty but no code matches exactly, FirstOrDefault also yields
            // null.
            return result.FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        }

        public virtual async Task<CustomerProfileModel> FindAsync(Guid applicationId, Guid id)
        {
            var customerProfile = await _iCustomerProfileRepository
                .FindAsync(applicationId, id);

            return AutoMapperUtils.AutoMap<CustomerProfileEntity, Entities.Model.CustomerProfile.CustomerProfileModel > (customerProfile);

        }

        public virtual async Task<Pagination<CustomerProfileModel>> GetPageAsync(Guid applicationId, CustomerProfileQueryModel queryModel)
        {
            var result = await _iCustomerProfileRepository
                .GetPageAsync(applicationId, queryModel);

            return AutoMapperUtils.AutoMap<CustomerProfileEntity, Entities.Model.CustomerProfile.CustomerProfileModel>(result);
        }

        /// <summary>
        /// Steps run in order: code check, mapping, existing-profile lookup, customer-code
        /// generation, default clearing, then the repository save of the mapped entity.
        /// </summary>
        public virtual async Task<CustomerProfileModel> SaveAsync(Guid applicationId, CustomerProfileModel entity, RequestUser actor)
        {
            if (!await IsCodeAvailable(applicationId, entity.Code, entity.Id))
            {
                throw new ArgumentException("CodeExists");
            }

            var dataEntity = AutoMapperUtils.AutoMap<Entities.Model.CustomerProfile.CustomerProfileModel, CustomerProfileEntity>(entity);

            // Only an id other than Guid.Empty triggers a lookup; an empty id leaves
            // customerProfile null, so the profile is handled as new.
            var customerProfile = entity.Id != Guid.Empty ? await this.FindAsync(applicationId, entity.Id) : null;

            if (customerProfile is null && !string.IsNullOrWhiteSpace( entity.Customer))
            {
                dataEntity.CustomerCode = await GenerateCustomerCodeAsync(applicationId, entity.Customer);
            }

            // Each other default profile of the same CustomerId is resaved with IsDefault false
            // through this method. Those nested saves have the flag false, so they do not recurse
            // further.
            if (entity.IsDefault == true)
            {
                var defaults = await GetPageAsync(applicationId, new Entities.Model.CustomerProfile.CustomerProfileQueryModel
                {
                    CustomerId = entity.CustomerId,
                    IsDefault = true
                });

                if (defaults is not null && defaults.Content.Any())
                {
                    foreach (var item in defaults.Content)
                    {
                        // The profile being saved is skipped here because the final repository
                        // save writes its flag.
                        if (item.Id == entity.Id)
                        {
                            continue;
                        }
                        item.IsDefault = false;
                        // The nested save reruns the code check against the item's own id, which
                        // passes when the item still holds its own code.
                        await this.SaveAsync(applicationId, item, actor);
                    }
                }
            }

            return AutoMapperUtils.AutoMap<CustomerProfileEntity, Entities.Model.CustomerProfile.CustomerProfileModel>(
                await this._iCustomerProfileRepository.SaveAsync(applicationId, dataEntity, actor.UserId));
        }

        /// <summary>
        /// Builds a unique customer code by suffixing the highest numeric suffix plus one. For
        /// customer "ACME" with existing codes "ACME", "ACME.2" and "ACMEX", the scores are 0, 2
        /// and -1. The maximum is 2, so the result is "ACME.3".
        /// </summary>
        private async Task<string> GenerateCustomerCodeAsync(Guid applicationId, string customer)
        {
            CustomerProfileQueryModel queryModel = new CustomerProfileQueryModel() { Customer = customer };
            List<CustomerProfileEntity> customers = (await _iCustomerProfileRepository.ListAllAsync(applicationId, queryModel)).ToList();
            if (!customers.Any())
            {
                // With no profiles for this customer, the bare customer value is used unchanged.
                return customer;
            }
            int maxSuffix = customers.Select(x =>
            {
                if (string.Equals(x.CustomerCode, customer, StringComparison.OrdinalIgnoreCase))
                {
                    return 0;
                }
                // Only codes of the form customer + "." + integer contribute a suffix. Anything
                // else scores -1, so if every row scores -1 the result ends in ".0".
                if (x.CustomerCode?.StartsWith(customer + ".") == true &&
                    int.TryParse(x.CustomerCode.Substring(customer.Length + 1), out int suffix))
                {
                    return suffix;
                }
                return -1;
            }).Max();

            return $"{customer}.{maxSuffix + 1}";
        }

        public virtual async Task<CustomerProfileModel> DeleteAsync(Guid applicationId, Guid id)
        {
            return AutoMapperUtils.AutoMap<CustomerProfileEntity, Entities.Model.CustomerProfile.CustomerProfileModel>(
                await this._iCustomerProfileRepository.DeleteAsync(applicationId, id));
        }

        public virtual async Task<IEnumerable<CustomerProfileModel>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids, RequestUser actor)
        {
            return AutoMapperUtils.AutoMap<CustomerProfileEntity, Entities.Model.CustomerProfile.CustomerProfileModel>(
                (await _iCustomerProfileRepository.DeleteManyAsync(applicationId, ids)).ToList());
        }

        /// <summary>
        /// A code is available when no profile holds it exactly. It is also available when the
        /// caller passes the id of the profile that already holds it.
        /// </summary>
        private async Task<bool> IsCodeAvailable(Guid applicationId, string alias, Guid? id)
        {
            var data = await this.FindByAliasAsync(applicationId, alias);
            if (data == null)
            {
                return true;
            }
            else if (id == Guid.Empty || id == null)
            {
                // A new profile (no id) cannot take a code that already exists.
                return false;
            }
            else
            {
                // For an update, the match must be the same record, otherwise another profile owns
                // the code.
                return data.Id == id;
            }
        }
    }

}
