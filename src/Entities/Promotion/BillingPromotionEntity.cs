using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// A billing promotion of an application.
    /// </summary>
    [Table("BillingPromotion")]
    public class BillingPromotionEntity : BaseEntity
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
