/*
 * Declares storage access for SubscriptionEntity records, and every member is scoped by an
 * applicationId. It provides a lookup by id, a lookup by number and invoice date, a full listing,
 * a paged query, a single save, and single and batch deletes.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models.Subscription;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.Subscription
{
    public interface ISubscriptionRepository
    {
        Task<SubscriptionEntity> FindAsync(Guid applicationId, Guid id);
        /// <summary>
        /// The lookup key here is a number string paired with an invoice date, not the record id.
        /// </summary>
        Task<SubscriptionEntity> FindByNumberAsync(Guid applicationId, string number, DateTime invoiceDate);
        Task<IEnumerable<SubscriptionEntity>> ListAllAsync(Guid applicationId, SubscriptionQueryModel queryModel);

        Task<Pagination<SubscriptionEntity>> GetPageAsync(Guid applicationId, SubscriptionQueryModel queryModel);

        Task<SubscriptionEntity> SaveAsync(Guid applicationId, SubscriptionEntity entity, Guid actorId);

        Task<SubscriptionEntity> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<SubscriptionEntity>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
