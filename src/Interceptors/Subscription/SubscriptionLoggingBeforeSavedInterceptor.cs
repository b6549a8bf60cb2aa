/*
 * Runs before a subscription is saved and does nothing: Intercept returns a completed task and the
 * class takes no constructor dependencies.
 */
using System;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.ZalroLio.Models.Subscription;
namespace GALREVAN.ZalroLio.Business.Interceptors.Subscription
{
    public class SubscriptionLoggingBeforeSavedInterceptor : ISubscriptionBeforeSavedInterceptor
    {
        public int Order { get; set; }

        public Task Intercept(Guid applicationId, SubscriptionBaseModel oldNodeEntity, SubscriptionBaseModel updatedNodeEntity, RequestUser actor)
        {
            return Task.CompletedTask;
        }
    }
}
