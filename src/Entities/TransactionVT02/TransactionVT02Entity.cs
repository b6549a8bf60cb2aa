/*
 * Maps one row of the TransactionVT02 table: a charge line of a VT02 file, linked to its
 * transaction and, optionally, to a billing period. Row and FilePath point back to the source
 * line. Several columns have near names, such as LESO and LES, Charges and CUOC, or Month and
 * THANG, and each is stored separately.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// A charge line of a VT02 file, linked to its transaction.
    /// </summary>
    [Table("TransactionVT02")]
    public class TransactionVT02Entity : BaseEntity
    {
        public Guid TransactionId { get; set; }
        public Guid? BillingPeriodId { get; set; }
        public int Row { get; set; }
        public string FilePath { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Mobile { get; set; }
        public string Region { get; set; }
        public string ServiceType { get; set; }
        public string LESO { get; set; }
        /// <summary>
        /// All amounts here are nullable decimals, so an absent amount stays null rather than zero.
        /// </summary>
        public decimal? Charges { get; set; }
        public DateTime? Period { get; set; }
        public DateTime? Month { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string OCEAN { get; set; }
        public string SERVICE { get; set; }
        public string LES { get; set; }
        public decimal? CUOC { get; set; }
        public DateTime? NGAYGD { get; set; }
        public DateTime? THANGGD { get; set; }
        public DateTime? THANG { get; set; }
        public decimal? THANHTIEN { get; set; }
        public string MATB { get; set; }
        public string TENTB { get; set; }
        public string MAHS { get; set; }
    }
}
