using System;

namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// A billing period patch with the header values of a KDDI file.
    /// </summary>
    public class BillingPeriodPatchKDDIModel : BillingPeriodPatchModel
    {
        public DateTime? CREATN { get; set; }
        public string CDAAIC { get; set; }
        public string CDAAIC2 { get; set; }
    }
}
