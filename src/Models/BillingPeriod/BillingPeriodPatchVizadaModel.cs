using System;

namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// A billing period patch with the header values of a Vizada file, also kept as metadata JSON.
    /// </summary>
    public class BillingPeriodPatchVizadaModel : BillingPeriodPatchModel
    {
        public string CDAAIC { get; set; }
        public DateTime? CREATN { get; set; }
        public string REFEREN { get; set; }
        public int? RECLEN { get; set; }
        public string CDAAIC2 { get; set; }
        public string CDDIRE { get; set; }
        public string NATADM { get; set; }
        public string CDCURR { get; set; }
        public string RATCON { get; set; }
        public string DECIMN { get; set; }
        public string YEAMON { get; set; }
        public string CDSUPP { get; set; }
        public string MetadataContent { get; set; }
    }
}
