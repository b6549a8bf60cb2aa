/*
 * Declares the billing promotion service over BillingPromotionModel, covering paging, two lookups,
 * saves, patches, deletes and the invoice-date ETLBillingTransaction. Saves and DeleteManyAsync
 * take a RequestUser. Patches take a Guid actorId, and the plain DeleteAsync overloads take no
 * actor at all.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.Promotion
{
    public interface IBillingPromotionServices
    {
        Task<BillingPromotionModel> FindDetailAsync(Guid applicationId, Guid id);
        Task<Pagination<BillingPromotionModel>> GetPageAsync(Guid applicationId, BillingPromotionQueryModel model);

        Task<BillingPromotionModel> FindAsync(Guid applicationId, Guid id);

        Task<BillingPromotionModel> SaveAsync(Guid applicationId, BillingPromotionModel model, RequestUser actor);

        Task<IEnumerable<BillingPromotionModel>> SaveAsync(Guid applicationId, IEnumerable<BillingPromotionModel> models, RequestUser actor);

        Task<BillingPromotionModel> PatchUpdateAsync(Guid applicationId, BillingPromotionPatchModel model, Guid actorId);

        Task<IEnumerable<BillingPromotionModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingPromotionPatchModel> models, Guid actorId);

        Task<BillingPromotionModel> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<BillingPromotionModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
        /// <summary>
        /// DeleteManyAsync takes the same list of ids as the batch DeleteAsync above but adds a
        /// RequestUser for the acting user.
        /// </summary>
        Task<IEnumerable<BillingPromotionModel>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids, RequestUser actor);
        /// <summary>
        /// Has the same signature as the repository's ETLBillingTransaction.
        /// </summary>
        Task ETLBillingTransaction(Guid applicationId, DateTime invoiceDate);
    }
}
