using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// One row of the monthly summary that the ETL writes: a customer's amount in one service group.
    /// </summary>
    [Table("TransactionSummaries")]
    public class TransactionSummariesEntity : BaseEntity
    {
        public DateTime THANG { get; set; }
        public string MaHS { get; set; }
        public string MAKT { get; set; }
        public string TenKH { get; set; }
        public string DIACHI { get; set; }
        public NHOMEnum NHOM { get; set; }
        public decimal? THANHTIENVND { get; set; }
    }
}
