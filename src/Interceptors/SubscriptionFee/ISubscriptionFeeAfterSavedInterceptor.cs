/*
 * Memberless interface that binds the framework's after-saved interceptor to
 * SubscriptionFeeBaseModel, not the fee entity.
 */
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.ZalroLio.Models.Subscription;

namespace GALREVAN.ZalroLio.Business.Interceptors.SubscriptionFee
{
    public interface ISubscriptionFeeAfterSavedInterceptor : IAfterSavedInterceptor<SubscriptionFeeBaseModel>
    {
    }
}
