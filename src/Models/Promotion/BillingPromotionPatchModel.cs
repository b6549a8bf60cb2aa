using System;

namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// The fields of a promotion that a patch may change; unset fields stay as stored.
    /// </summary>
    public class BillingPromotionPatchModel
    {
        public Guid? Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
