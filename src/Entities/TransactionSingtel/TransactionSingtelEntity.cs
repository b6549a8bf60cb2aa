/*
 * Maps one row of the TransactionSingtel table: a record of a Singtel file, linked to its
 * transaction and, optionally, to a billing period. Row and FilePath point back to the source
 * line. The service code fields come first, and the rest hold the file's call, charge and message
 * columns, most of them nullable.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// A call record of a Singtel file, with the service codes its transaction is mapped by.
    /// </summary>
    [Table("TransactionSingtel")]
    public class TransactionSingtelEntity : BaseEntity
    {
        public Guid TransactionId { get; set; }
        public Guid? BillingPeriodId { get; set; }
        public int Row { get; set; }
        public string FilePath { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// This flag is nullable, so a record can carry no skip decision at all.
        /// </summary>
        public bool? IsSkipped { get; set; }
        public string CDKIND { get; set; }
        public string CALLDIR { get; set; }
        public string SVCMAIN { get; set; }
        public string SVCSUB { get; set; }
        public string ORIGTECH { get; set; }
        public string DESTECH { get; set; }
        /// <summary>
        /// Year and Month are separate integers, not a date, so a month is matched only by both
        /// numbers together.
        /// </summary>
        public int? Year { get; set; }
        public int? Month { get; set; }
        public string MobileName { get; set; }
        public string IMN { get; set; }
        public string Service { get; set; }
        public string UIC { get; set; }
        public DateTime? CallDate { get; set; }
        public string AccountNo { get; set; }
        public string DestRegion { get; set; }
        public string DestNo { get; set; }
        public string Destination { get; set; }
        public int? Duration { get; set; }
        public string Unit { get; set; }
        /// <summary>
        /// TimeOn is text, not a time value, so no time parsing applies to it here.
        /// </summary>
        public string TimeOn { get; set; }
        /// <summary>
        /// The charges are nullable decimals, unlike the non-nullable amounts of the KDDI and InmC
        /// records, so a missing charge stays null.
        /// </summary>
        public decimal? TrafficCharge { get; set; }
        public decimal? Discount { get; set; }
        public decimal? OtherCharge { get; set; }
        public decimal? Amount { get; set; }
        public string Tier { get; set; }
        public string Region { get; set; }
        public string Currency { get; set; }
        public string RefNo { get; set; }
        public string MessageFrom { get; set; }
        public string MessageTo { get; set; }
        public string MessageCc { get; set; }
        public string MessageSubject { get; set; }
    }
}
