// The namespace that SubscriptionFee/SubscriptionFeeService.cs imports; nothing in the build uses a
// type of it.
namespace GALREVAN.ZalroLio.ETLBusiness.Servicers.SubscriptionFee
{
}
