/*
 * Declares the order reconciliation service over OrderReconciliationModel. It has paging, lookup,
 * save, patch and delete members, plus sending a single record by email or SMS and the
 * ProcessOrder import. Unlike the IMN and Mmsi services, saves take OrderReconciliationModel
 * itself rather than a separate request model.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.OrderReconciliation
{
    public interface IOrderReconciliationService
    {
        Task<Pagination<OrderReconciliationModel>> GetPageAsync(Guid applicationId, OrderReconciliationQueryModel model);

        Task<OrderReconciliationModel> FindAsync(Guid applicationId, Guid id);

        /// <summary>
        /// Email and SMS sending each target one record by applicationId and id, and each returns
        /// that record's model.
        /// </summary>
        Task<OrderReconciliationModel> SendEmailAsync(Guid applicationId, Guid id);

        Task<OrderReconciliationModel> SendSMSAsync(Guid applicationId, Guid id);

        Task<OrderReconciliationModel> SaveAsync(Guid applicationId, OrderReconciliationModel model, Guid actorId);

        Task<IEnumerable<OrderReconciliationModel>> SaveAsync(Guid applicationId, IEnumerable<OrderReconciliationModel> models, Guid actorId);

        Task<OrderReconciliationModel> PatchUpdateAsync(Guid applicationId, OrderReconciliationPatchModel model, Guid actorId);

        Task<IEnumerable<OrderReconciliationModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<OrderReconciliationPatchModel> models, Guid actorId);

        Task<OrderReconciliationModel> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<OrderReconciliationModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);

        /// <summary>
        /// Hàm ETL đồng bộ Order để lên Bill
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="actorId"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        Task<bool> ProcessOrder(Guid applicationId, Guid actorId, string filePath);
        /// <summary>
        /// This is the same operation as the filePath overload above, but the input is identified
        /// by a Guid file id instead of a path string.
        /// </summary>
        Task<bool> ProcessOrder(Guid applicationId, Guid actorId, Guid fileId);
        /// <summary>
        /// Mirrors the repository's parameterless SyncOrder and likewise reports its outcome only
        /// as a bool.
        /// </summary>
        Task<bool> SyncOrder();
    }
}
