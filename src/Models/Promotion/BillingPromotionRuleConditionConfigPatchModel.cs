using System;

namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// The fields of a rule condition config that a patch may change; unset fields stay as stored.
    /// </summary>
    public class BillingPromotionRuleConditionConfigPatchModel
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
