/*
 * Does nothing before a billing promotion is saved: Intercept ignores its arguments and returns an
 * already completed task, so entities pass through unchanged and awaiting callers continue at
 * once.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.ZalroLio.Models;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.Interceptors.Promotion
{
    public class BillingPromotionLoggingBeforeSavedInterceptor : IBillingPromotionBeforeSavedInterceptor
    {
        public int Order { get; set; }

        public Task Intercept(System.Guid applicationId, BillingPromotionModel oldNodeEntity, BillingPromotionModel updatedNodeEntity, RequestUser actor)
        {
            return Task.CompletedTask;
        }
    }
}
