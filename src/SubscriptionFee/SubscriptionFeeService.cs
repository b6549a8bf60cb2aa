/*
 * Stores and reads subscription fee records for one application, turning repository entities into
 * base models with AutoMap on every read and write. SaveAsync first checks that no other record in
 * the application already holds the code, then loads the stored version for updates, saves the
 * record and passes the before and after models to each registered after-save interceptor.
 * FindByAliasAsync and the private IsCodeAvailable sit on top of ListAllAsync to give the code
 * check. Deletes go straight to the repository and run no interceptors.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using GALREVAN.Framework.Business;
using GALREVAN.ZalroLio.Models.Subscription;
using GALREVAN.ZalroLio.ETLBusiness.Servicers.SubscriptionFee;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Models;
using GALREVAN.ZalroLio.Entities.SubscriptionFee;
using GALREVAN.ZalroLio.Business.Interceptors.SubscriptionFee;

namespace GALREVAN.ZalroLio.Business.SubscriptionFee
{
    public class SubscriptionFeeService : ISubscriptionFeeService
    {
        private readonly ISubscriptionFeeRepository _iSubscriptionFeeRepository;
        /// <summary>
        /// Every after-save hook that was injected; SaveAsync runs them one after another, sorted
        /// by their Order value, once the repository save has finished.
        /// </summary>
        private readonly IEnumerable<ISubscriptionFeeAfterSavedInterceptor> _subscriptionFeeAfterSavedInterceptors;
        public SubscriptionFeeService(ISubscriptionFeeRepository iSubscriptionFeeRepository, IEnumerable<ISubscriptionFeeAfterSavedInterceptor> subscriptionFeeAfterSavedInterceptors)
        {
            _iSubscriptionFeeRepository = iSubscriptionFeeRepository;
            _subscriptionFeeAfterSavedInterceptors = subscriptionFeeAfterSavedInterceptors;
        }


        public virtual async Task<SubscriptionFeeBaseModel>FindByAliasAsync(Guid applicationId, string code)
        {
            var query = new SubscriptionFeeQueryModel()
            {
                Code = code,
            };

            // Looks up through the full list filtered by code, so every match is checked for an
            // exact code.
            var result = await ListAllAsync(applicationId, query);

            // If the filtered list is empty there is nothing to compare, so null is returned
            // without a search.
            if(!result.Any())
                return null;

            // The exact match ignores case, so "ab" finds a record coded "AB". If the list has no
            // exact match, FirstOrDefault gives null.
            return result.FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        }

        public virtual async Task<SubscriptionFeeBaseModel> FindAsync(Guid applicationId, Guid id)
        {
            return (await _iSubscriptionFeeRepository.FindAsync(applicationId, id)).AutoMap<SubscriptionFeeEntity, SubscriptionFeeBaseModel>();
        }

        public virtual async Task<Pagination<SubscriptionFeeBaseModel>> GetPageAsync(Guid applicationId, SubscriptionFeeQueryModel queryModel)
        {
            return (await _iSubscriptionFeeRepository.GetPageAsync(applicationId, queryModel)).AutoMap<SubscriptionFeeEntity, SubscriptionFeeBaseModel>();
        }

        public virtual async Task<IEnumerable<SubscriptionFeeBaseModel>> ListAllAsync(Guid applicationId, SubscriptionFeeQueryModel queryModel)
        {
            return (await _iSubscriptionFeeRepository.ListAllAsync(applicationId, queryModel)).AutoMap<IEnumerable<SubscriptionFeeEntity>, IEnumerable<SubscriptionFeeBaseModel>>();
        }

        public virtual async Task<SubscriptionFeeBaseModel> SaveAsync(Guid applicationId, SubscriptionFeeBaseModel entity, RequestUser actor)
        {
            // Runs before any mapping or loading, so a clashing code stops the save before
            // anything is written or any interceptor runs.
            if (!await IsCodeAvailable(applicationId, entity.Code, entity.Id))
            {
                throw new ArgumentException("CodeExists");
            }

            var record = entity.AutoMap<SubscriptionFeeBaseModel, SubscriptionFeeEntity>();

            // MetadataObjs is assigned straight from the incoming model after mapping, so the
            // record sent to the repository carries the caller's value.
            record.MetadataObjs = entity.MetadataObjs;
            
            // Stays an empty model when the Id is Guid.Empty, so interceptors get a blank old
            // model for new records rather than null.
            var oldEntity = new SubscriptionFeeBaseModel();


            if (entity.Id != Guid.Empty)
            {
                oldEntity = await FindAsync(applicationId, entity.Id);
            }

            // The saved entity is mapped back, so interceptors and the caller see what the
            // repository returned, not the input model.
            var result = (await _iSubscriptionFeeRepository.SaveAsync(applicationId, record, actor.UserId)).AutoMap<SubscriptionFeeEntity, SubscriptionFeeBaseModel>();


            if (_subscriptionFeeAfterSavedInterceptors.Any())
            {
                // Interceptors are awaited in sequence. A lower Order runs first, and an exception
                // stops the rest from running.
                foreach (var interceptor in _subscriptionFeeAfterSavedInterceptors.OrderBy(x => x.Order))
                {
                    await interceptor.Intercept(applicationId, oldEntity, result, actor);
                }
            }

            return result;
        }

        public virtual async Task<SubscriptionFeeBaseModel> DeleteAsync(Guid applicationId, Guid id)
        {
            return (await _iSubscriptionFeeRepository.DeleteAsync(applicationId, id)).AutoMap<SubscriptionFeeEntity, SubscriptionFeeBaseModel>();
        }

        public virtual async Task<IEnumerable<SubscriptionFeeBaseModel>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids, RequestUser actor)
        {
            var deletedIssues = await _iSubscriptionFeeRepository.DeleteManyAsync(applicationId, ids);
            // The deleted entities are collected into a list before mapping, and those mapped
            // models are what the caller gets back.
            var result = deletedIssues.ToList();
            return result.AutoMap<SubscriptionFeeEntity, SubscriptionFeeBaseModel>();
        }

        /// <summary>
        /// The code is free when no record matches it, or when the match is the record being saved.
        /// For example, if "FEE1" belongs to record X, saving X with "FEE1" passes, while a save
        /// with another Id, a null Id or Guid.Empty fails.
        /// </summary>
        private async Task<bool> IsCodeAvailable(Guid applicationId, string alias, Guid? id)
        {
            var record = await FindByAliasAsync(applicationId, alias);
            if (record == null)
                return true;

            if (id != null && id != Guid.Empty)
            {
                return record.Id == id.Value;
            }
            return false;
        }
    }
}
