/*
 * Memberless interface that binds the framework's after-deleted interceptor to the billing
 * promotion model.
 */
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.Interceptors.Promotion
{
    public interface IBillingPromotionAfterDeletedInterceptor : IAfterDeletedInterceptor<BillingPromotionModel>
    {
    }
}
