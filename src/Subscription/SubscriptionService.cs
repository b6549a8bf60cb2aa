/*
 * Provides the business operations for subscription records scoped by an application id: lookup by
 * id or code, paging, listing, saving with a unique-code check, and single or bulk deletion. Each
 * operation calls ISubscriptionRepository and maps entities to SubscriptionBaseModel through
 * AutoMapperUtils, and FindAsync also attaches the related fees from the fee repository. Saves and
 * deletes run the injected interceptor collections, sorted by their Order value on every call, so
 * hooks see both the earlier and the resulting state of a record.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Business.Interceptors.Subscription;
using GALREVAN.ZalroLio.Business.SubscriptionFee;
using GALREVAN.ZalroLio.Models.Subscription;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.Subscription
{
    public class SubscriptionService : ISubscriptionService
    {
        private readonly ISubscriptionRepository _iSubscriptionRepository;
        /// <summary>
        /// The three interceptor collections may be empty and are stored unsorted, because each
        /// call site orders them by Order when it runs them.
        /// </summary>
        private readonly IEnumerable<ISubscriptionBeforeSavedInterceptor> _subscriptionBeforeSavedInterceptors;
        private readonly IEnumerable<ISubscriptionAfterSavedInterceptor> _subscriptionAfterSavedInterceptors;
        private readonly IEnumerable<ISubscriptionAfterDeletedInterceptor> _subscriptionAfterDeletedInterceptors;
        private readonly ISubscriptionFeeRepository _subscriptionFeeRepository;

        public SubscriptionService(
            ISubscriptionRepository iSubscriptionRepository,
            IEnumerable<ISubscriptionBeforeSavedInterceptor> subscriptionBeforeSavedInterceptors,
            IEnumerable<ISubscriptionAfterSavedInterceptor> subscriptionAfterSavedInterceptors,
            IEnumerable<ISubscriptionAfterDeletedInterceptor> subscriptionAfterDeletedInterceptors,
            ISubscriptionFeeRepository subscriptionFeeRepository)
        {
            _iSubscriptionRepository = iSubscriptionRepository;
            _subscriptionBeforeSavedInterceptors = subscriptionBeforeSavedInterceptors;
            _subscriptionAfterSavedInterceptors = subscriptionAfterSavedInterceptors;
            _subscriptionAfterDeletedInterceptors = subscriptionAfterDeletedInterceptors;
            _subscriptionFeeRepository = subscriptionFeeRepository;
        }

        /// <summary>
        /// Narrows the candidates through ListAllAsync with the code as the filter, then returns
        /// the first one whose Code equals the given code ignoring case, so a stored "abc" matches
        /// a lookup for "ABC". It returns null when nothing matches.
        /// </summary>
        public virtual async Task<SubscriptionBaseModel> FindByAliasAsync(Guid applicationId, string code)
        {
            var records = await ListAllAsync(applicationId, new SubscriptionQueryModel { Code = code });
            if (!records.Any())
                return null;
            return records.FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        }

        public virtual async Task<SubscriptionBaseModel> FindAsync(Guid applicationId, Guid id)
        {
            // Fees are loaded before the subscription itself. They are attached only when both the
            // fee list and the mapped subscription are non-null; otherwise the model is returned
            // as the factory produced it, which may be null.
            var subscriptionFee = await _subscriptionFeeRepository.ListAllAsync(applicationId, new SubscriptionFeeQueryModel { SubscriptionId = id });
            var result = SubscriptionModelFactory.ToModel(await _iSubscriptionRepository.FindAsync(applicationId, id));
            if(subscriptionFee != null && result != null)
            {
                result.SubscriptionFees = AutoMapperUtils.AutoMap<Entities.SubscriptionFee.SubscriptionFeeEntity, SubscriptionFeeBaseModel>(subscriptionFee.ToList());
            }
            return result;
        }

        public virtual async Task<Pagination<SubscriptionBaseModel>> GetPageAsync(Guid applicationId, SubscriptionQueryModel queryModel)
        {
            return AutoMapperUtils.AutoMap<Entities.SubscriptionEntity, SubscriptionBaseModel>(await _iSubscriptionRepository.GetPageAsync(applicationId, queryModel));
        }

        /// <summary>
        /// Maps each entity one at a time into a new list, so callers get a fully built collection
        /// rather than a deferred query.
        /// </summary>
        public async Task<IEnumerable<SubscriptionBaseModel>> ListAllAsync(Guid applicationId, SubscriptionQueryModel queryModel)
        {
            var list = await _iSubscriptionRepository.ListAllAsync(applicationId, queryModel);

            var result = new List<SubscriptionBaseModel>();

            foreach (var item in list)
            {
                var map = AutoMapperUtils.AutoMap<Entities.SubscriptionEntity, SubscriptionBaseModel>(item);
                result.Add(map);
            }
            return result;
        }

        public virtual async Task<SubscriptionBaseModel> SaveAsync(Guid applicationId, SubscriptionBaseModel entity, RequestUser actor)
        {
            // Rejects a code that another record already holds by throwing ArgumentException;
            // IsCodeAvailable lets an update keep its own code.
            if(!await IsCodeAvailable(applicationId, entity.Code, entity.Id))
            {
                throw new ArgumentException("CodeExists");
            }

            var record = AutoMapperUtils.AutoMap<SubscriptionBaseModel, Entities.SubscriptionEntity>(entity);

            // For a new record with an empty Id, the hooks receive this blank model as the old
            // state rather than null.
            SubscriptionBaseModel oldEntity = new SubscriptionBaseModel();

            if(entity.Id != Guid.Empty)
            {
                oldEntity = await FindAsync(applicationId, entity.Id);
            }

            if (_subscriptionBeforeSavedInterceptors.Any())
            {
                // Before-save hooks receive the old state and the incoming model, while the
                // after-save hooks below receive the model mapped back from what the repository
                // saved.
                foreach (var subscription in _subscriptionBeforeSavedInterceptors.OrderBy(x => x.Order))
                {
                    await subscription.Intercept(applicationId, oldEntity, entity, actor);
                }
            }

            // The acting user's id is passed to the repository together with the record.
            var result = AutoMapperUtils.AutoMap<Entities.SubscriptionEntity, SubscriptionBaseModel>(await _iSubscriptionRepository.SaveAsync(applicationId, record, actor.UserId));

            if (_subscriptionAfterSavedInterceptors.Any())
            {
                foreach (var subscription in _subscriptionAfterSavedInterceptors.OrderBy(x => x.Order))
                {
                    await subscription.Intercept(applicationId, oldEntity, result, actor);
                }
            }

            return result;
        }

        /// <summary>
        /// Single deletes run the after-delete hooks in ascending Order, as DeleteManyAsync does.
        /// </summary>
        public virtual async Task<SubscriptionBaseModel> DeleteAsync(Guid applicationId, Guid id, RequestUser actor)
        {
            var result = AutoMapperUtils.AutoMap<Entities.SubscriptionEntity, SubscriptionBaseModel>(await _iSubscriptionRepository.DeleteAsync(applicationId, id));
            // When the mapped result is null, no hooks run and null is returned to the caller.
            if (result != null)
            {
                foreach (var subscription in _subscriptionAfterDeletedInterceptors.OrderBy(x => x.Order))
                {
                    await subscription.Intercept(applicationId, result, actor);
                }
            }
            return result;
        }

        public virtual async Task<IEnumerable<SubscriptionBaseModel>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids, RequestUser actor)
        {
            // Each deleted entity is mapped separately for the hooks, and every hook runs for one
            // record before the next record starts. The returned list is a separate mapping of the
            // same deleted entities.
            var deletedList = await _iSubscriptionRepository.DeleteManyAsync(applicationId, ids);
            foreach (var res in deletedList)
            {
                foreach (var subscription in _subscriptionAfterDeletedInterceptors.OrderBy(x => x.Order))
                {
                    await subscription.Intercept(applicationId, AutoMapperUtils.AutoMap<Entities.SubscriptionEntity, SubscriptionBaseModel>(res), actor);
                }

            }
            return AutoMapperUtils.AutoMap<Entities.SubscriptionEntity, SubscriptionBaseModel>(deletedList.ToList());
        }

        /// <summary>
        /// A code is free when no record holds it, or when the holder is the record being saved.
        /// For example, if code "A" is held by record X, saving X with "A" returns true. A new
        /// record with a null or empty id gets false, and so does record Y asking for "A".
        /// </summary>
        private async Task<bool> IsCodeAvailable(Guid applicationId, string alias, Guid? id)
        {
            var record = await FindByAliasAsync(applicationId, alias);
            if (record == null) return true;
            if (id != null && id != Guid.Empty)
            {
                return record.Id == id;
            }
            else
            {
                return false;
            }
        }
    }
}
