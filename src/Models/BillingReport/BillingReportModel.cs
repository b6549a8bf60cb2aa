using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    public class BillingReportModel : BillingReportEntity
    {
        /// <summary>
        /// The report's file is stored in the file module under the record's Id, not sent in Files.
        /// </summary>
        public bool IsUploadFile { get; set; }
        /// <summary>
        /// The file sent to the gateway, Base64-encoded.
        /// </summary>
        public string Files { get; set; }
        public DateTime NgayPH { get; set; }
        public int TuDong { get; set; }
        public string NguoiCN { get; set; }
        public DateTime NgayCN { get; set; }
    }
}
