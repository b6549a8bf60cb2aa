/*
 * Declares conversions between BillingPeriodEntity and BillingPeriodModel in both directions, each
 * taking an applicationId and returning a Task that callers must await.
 */
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingPeriod
{
    public interface IBillingPeriodModelFactory
    {
        Task<BillingPeriodModel> ConvertBillingPeriodModel(Guid applicationId, BillingPeriodEntity billingPeriodEntity);
        Task<BillingPeriodEntity> ConvertBillingEntity(Guid applicationId, BillingPeriodModel billingPeriodModel);
        /// <summary>
        /// Batch form of the entity-to-model conversion: it accepts any IEnumerable of entities and
        /// returns a concrete List of models.
        /// </summary>
        Task<List<BillingPeriodModel>> ConvertBillingPeriodModel(Guid applicationId, IEnumerable<BillingPeriodEntity> billingPeriodEntities);
    }
}
