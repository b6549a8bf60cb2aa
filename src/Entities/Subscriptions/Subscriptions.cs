// The namespace that Interceptors/SubscriptionFee/SubscriptionFeeChangeLogAfterSavedInterceptor.cs
// imports; nothing in the build uses a type of it.
namespace GALREVAN.ZalroLio.Entities.Subscriptions
{
}
