/*
 * Maps one row of the TransactionInmC table: a message record of an Inmarsat C file, linked to its
 * transaction and, optionally, to a billing period. Row and FilePath point back to the source
 * line, so a record can be traced to its file.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// A message record of an Inmarsat C file, linked to its staging transaction.
    /// </summary>
    [Table("TransactionInmC")]
    public class TransactionInmCEntity : BaseEntity
    {
        public Guid TransactionId { get; set; }
        public Guid? BillingPeriodId { get; set; }
        public int Row { get; set; }
        public string FilePath { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Service { get; set; }
        public string Direction { get; set; }
        public string MsgRef { get; set; }
        /// <summary>
        /// The time fields are nullable, so a record can leave any of them unset.
        /// </summary>
        public DateTime? IMoStart { get; set; }
        public DateTime? IFixStart { get; set; }
        public DateTime? OMoStart { get; set; }
        public string OMES { get; set; }
        public string OFixCallNo { get; set; }
        public string DestZone { get; set; }
        public string DestCountry { get; set; }
        public string Std { get; set; }
        /// <summary>
        /// The three charge fields are non-nullable decimals, so a charge that was never set reads
        /// as zero, not null.
        /// </summary>
        public decimal SChgMsg { get; set; }
        public decimal SChgUnits { get; set; }
        public decimal SChgUnit { get; set; }
        public string Network { get; set; }
        public string Origin { get; set; }
        public string BillCateg { get; set; }
        public string BillEntity { get; set; }
        public string Destinaion { get; set; }
    }
}
