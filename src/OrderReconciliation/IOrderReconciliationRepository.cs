/*
 * Declares storage access for order reconciliation records, and every member except SyncOrder is
 * scoped by an applicationId. Alongside single and batch save, patch and delete, a listing, paging
 * and a lookup, it adds FindAndSaveAsync over a batch of entities and a parameterless SyncOrder
 * that returns a bool. Unlike the IMN and Mmsi repositories, FindAsync here also requires an
 * applicationId.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Logging;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.OrderReconciliation
{
    public interface IOrderReconciliationRepository
    {
        Task<OrderReconciliationEntity> SaveAsync(Guid applicationId, OrderReconciliationEntity record, Guid actorId);

        Task<IEnumerable<OrderReconciliationEntity>> SaveAsync(Guid applicationId, IEnumerable<OrderReconciliationEntity> records, Guid actorId);

        Task<OrderReconciliationEntity> PatchUpdateAsync(Guid applicationId, OrderReconciliationPatchModel record, Guid actorId);

        Task<IEnumerable<OrderReconciliationEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<OrderReconciliationPatchModel> records, Guid actorId);

        Task<IEnumerable<OrderReconciliationEntity>> ListAllAsync(Guid applicationId, OrderReconciliationQueryModel queryModel);

        Task<Pagination<OrderReconciliationEntity>> GetPageAsync(Guid applicationId, OrderReconciliationQueryModel queryModel);

        Task<OrderReconciliationEntity> FindAsync(Guid applicationId, Guid id);

        Task<OrderReconciliationEntity> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<OrderReconciliationEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);

        /// <summary>
        /// FindAndSaveAsync takes and returns a batch of entities together with an actorId, in the
        /// same way as the batch SaveAsync overload.
        /// </summary>
        Task<IEnumerable<OrderReconciliationEntity>> FindAndSaveAsync(Guid applicationId, IEnumerable<OrderReconciliationEntity> records, Guid actorId);

        /// <summary>
        /// SyncOrder takes no applicationId or actorId. IOrderReconciliationService declares a
        /// SyncOrder with this same signature.
        /// </summary>
        Task<bool> SyncOrder();
    }
}
