/*
 * Reuses every SubscriptionFeeLogsEntity field unchanged under a model type of its own.
 */
using GALREVAN.ZalroLio.Entities.Logs;

namespace GALREVAN.ZalroLio.Entities.Model.Logs
{
    public class SubscriptionFeeLogsModel : SubscriptionFeeLogsEntity
    {
    }
}
