/*
 * Maps one row of the TransactionKDDI table: a call record of a KDDI file, with its service and
 * type fields and its links to a transaction and, optionally, a billing period. Row and FilePath
 * point back to the source line.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// A call record of a KDDI file, with the service categories its transaction is mapped by.
    /// </summary>
    [Table("TransactionKDDI")]
    public class TransactionKDDIEntity : BaseEntity
    {
        public Guid TransactionId { get; set; }
        public Guid? BillingPeriodId { get; set; }
        public int Row { get; set; }
        public string FilePath { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// This flag is non-nullable here, unlike IsSkipped on the Singtel and Vizada records, so a
        /// value that was never set reads as false.
        /// </summary>
        public bool IsSkipped { get; set; }
        public string SERIAL { get; set; }
        public string REC { get; set; }
        public string REF { get; set; }
        public string SERVICE { get; set; }
        public string TYPE1 { get; set; }
        public string TYPE2 { get; set; }
        /// <summary>
        /// TYPE2 and TYPE2_CORRECT are separate columns, so both values are stored side by side.
        /// </summary>
        public string TYPE2_CORRECT { get; set; }
        public string NUMBER { get; set; }
        public string NAMEKDDI { get; set; }
        public DateTime? DATE { get; set; }
        public string REMARKS { get; set; }
        public string DESTINATION { get; set; }
        /// <summary>
        /// UNIT and CHARGE are non-nullable decimals, so a value that was never set reads as zero.
        /// </summary>
        public decimal UNIT { get; set; }
        public decimal CHARGE { get; set; }
        public string ORG { get; set; }
        public string PACKET { get; set; }
        public string DNID { get; set; }
        public string CDKIND { get; set; }
        public string SVCSUB { get; set; }
        public string SVCMAIN { get; set; }
        public string ORIGTECH { get; set; }
        public string DESTECH { get; set; }
        public string CALLDIR { get; set; }
        public DateTime? CALLTIME { get; set; }
    }
}
