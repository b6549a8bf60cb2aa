using System;

namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// The fields of a promotion account that a patch may change; unset fields stay as stored.
    /// </summary>
    public class BillingPromotionAccountPatchModel
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string PromotionName { get; set; }
        public string Unit { get; set; }
    }
}
