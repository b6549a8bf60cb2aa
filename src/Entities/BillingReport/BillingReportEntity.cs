using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// The record of a billing report for a customer (MaKH), its account (MaKT), a charge type
    /// (LoaiCuoc) and a month (Thang).
    /// </summary>
    [Table("BillingReport")]
    public class BillingReportEntity : BaseEntity
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string MaKH { get; set; }
        public string MaKT { get; set; }
        public int LoaiCuoc { get; set; }
        public DateTime Thang { get; set; }
    }
}
