/*
 * Reuses SubscriptionFeeExtensionsEntity unchanged as a model type and adds no members.
 */
using GALREVAN.ZalroLio.Entities.SubscriptionFeeExtensions;

namespace GALREVAN.ZalroLio.Models.SubscriptionFeeExtensions
{
    public class SubscriptionFeeExtensionsBaseModel : SubscriptionFeeExtensionsEntity
    {
    }
}
