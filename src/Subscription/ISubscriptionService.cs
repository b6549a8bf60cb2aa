/*
 * Declares the subscription service over SubscriptionBaseModel, with lookup, paging, listing, save
 * and deletes all scoped by an applicationId. The save and both deletes name the acting user as a
 * RequestUser. The interface also holds two message-code string constants, which callers read as
 * ISubscriptionService.MessageSubscriptionNotFound and ISubscriptionService.MessageCodeExists.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models.Subscription;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.Subscription
{
    public interface ISubscriptionService
    {
        /// <summary>
        /// Because these values are const, they are compiled into any assembly that reads them, so
        /// changing one requires rebuilding those callers.
        /// </summary>
        public const string MessageSubscriptionNotFound = "SubscriptionNotFound";
        public const string MessageCodeExists = "CodeExists";
        Task<SubscriptionBaseModel> FindAsync(Guid applicationId, Guid id);

        /// <summary>
        /// GetPageAsync
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<Pagination<SubscriptionBaseModel>> GetPageAsync(Guid applicationId, SubscriptionQueryModel queryModel);

        /// <summary>
        /// ListAllAsync
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<IEnumerable<SubscriptionBaseModel>> ListAllAsync(Guid applicationId, SubscriptionQueryModel queryModel);

        Task<SubscriptionBaseModel> SaveAsync(Guid applicationId, SubscriptionBaseModel entity, RequestUser actor);

        Task<SubscriptionBaseModel> DeleteAsync(Guid applicationId, Guid id, RequestUser actor);

        Task<IEnumerable<SubscriptionBaseModel>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids, RequestUser actor);
    }
}
