using System;

namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// The fields of a report record that a patch may change; unset fields stay as stored.
    /// </summary>
    public class BillingReportPatchModel
    {
        public Guid? Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string MaKH { get; set; }
        public string MaKT { get; set; }
        public int? LoaiCuoc { get; set; }
        public DateTime? Thang { get; set; }
    }
}
