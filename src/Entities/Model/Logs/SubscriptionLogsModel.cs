/*
 * Extends a subscription log entry with the subscription fee entities returned alongside it.
 */
using System.Collections.Generic;
using GALREVAN.ZalroLio.Entities.Logs;
using GALREVAN.ZalroLio.Entities.SubscriptionFee;

namespace GALREVAN.ZalroLio.Entities.Model.Logs
{
    public class SubscriptionLogsModel : SubscriptionLogsEntity
    {
        public IEnumerable<SubscriptionFeeEntity> SubscriptionFees { get; set; }
    }
}
