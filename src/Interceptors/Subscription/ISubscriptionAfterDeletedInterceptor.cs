/*
 * Memberless interface that binds the framework's after-deleted interceptor to
 * SubscriptionBaseModel, not the subscription entity.
 */
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.ZalroLio.Models.Subscription;

namespace GALREVAN.ZalroLio.Business.Interceptors.Subscription
{
    public interface ISubscriptionAfterDeletedInterceptor : IAfterDeletedInterceptor<SubscriptionBaseModel>
    {
    }
}
