/*
 * Reuses SubscriptionFeeEntity unchanged as a model type and adds no members.
 */
using GALREVAN.ZalroLio.Entities.SubscriptionFee;

namespace GALREVAN.ZalroLio.Models.Subscription
{
    public class SubscriptionFeeBaseModel : SubscriptionFeeEntity
    {
    }
}
