using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// An account that a promotion credits, with its unit.
    /// </summary>
    [Table("BillingPromotionAccount")]
    public class BillingPromotionAccountEntity : BaseEntity
    {
        public string Name { get; set; }
        public string PromotionName { get; set; }
        public string Unit { get; set; }
    }
}
