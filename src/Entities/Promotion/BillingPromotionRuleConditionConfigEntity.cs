using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// A condition that a promotion rule can test.
    /// </summary>
    [Table("BillingPromotionRuleConditionConfig")]
    public class BillingPromotionRuleConditionConfigEntity : BaseEntity
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
