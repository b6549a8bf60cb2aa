using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// A promotion applied to one product of a customer's subscription; the promotion procedures
    /// write these rows.
    /// </summary>
    [Table("BillingPromotionApplyItem")]
    public class BillingPromotionApplyItemEntity : BaseEntity
    {
        public string ProductCode { get; set; }
        public string CustomerCode { get; set; }
        public string SubscriptionCode { get; set; }
    }
}
