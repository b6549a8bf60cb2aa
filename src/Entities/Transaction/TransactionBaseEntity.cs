/*
 * Declares the columns shared by the Transaction and TransactionStaging tables. TransactionEntity
 * adds nothing, and TransactionStagingEntity adds only XD_KH. A column added here appears in both
 * mapped types, so both tables must change with it. Each row carries its carrier-file kind in
 * TransactionType and may link to a billing period and a process.
 */
using System;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities.Transaction
{
    /// <summary>
    /// Columns shared by a billing transaction and its staging row.
    /// </summary>
    public abstract class TransactionBaseEntity : BaseEntity
    {
        /// <summary>
        /// This id is non-nullable, unlike BillingPeriodId and ProcessId, so every row holds a
        /// TransactionId value.
        /// </summary>
        public Guid TransactionId { get; set; }
        public Guid? BillingPeriodId { get; set; }
        public Guid? ProcessId { get; set; }
        /// <summary>
        /// Spellings that share one enum value, such as VT02 and Vt02, give identical values here.
        /// </summary>
        public ProductConfigTypeEnum TransactionType { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string MATB { get; set; }
        public string MAKH { get; set; }
        public string MAKT { get; set; }
        public string MAKT_CU { get; set; }
        public string MACS_KM { get; set; }
        public string MAHS { get; set; }
        public string MASP { get; set; }
        public string MSGREF { get; set; }
        public string FROM_IMN { get; set; }
        public string TO_IMN { get; set; }
        public string SOURCE { get; set; }
        public string DES { get; set; }
        public string AREA { get; set; }
        public string LES { get; set; }
        public string LOAITIEN { get; set; }
        public string DONVI { get; set; }
        public string DVTINH { get; set; }
        public string DVCP { get; set; }
        public string UNIT { get; set; }
        public string MUA { get; set; }
        public string NAM { get; set; }
        public DateTime? THANG { get; set; }
        public DateTime? NGAYGD { get; set; }
        /// <summary>
        /// The amount fields are non-nullable decimals, so an amount that was never set reads as
        /// zero, not null.
        /// </summary>
        public decimal BITNUM { get; set; }
        public decimal SOLUONG { get; set; }
        public decimal HESO { get; set; }
        public decimal CHIPHI { get; set; }
        public decimal DONGIA { get; set; }
        public decimal DONGIAVAT { get; set; }
        public decimal DONGIAVATBOSUNG { get; set; }
        public decimal THANHTIEN { get; set; }
        public decimal TRUOCTHUE { get; set; }
        public decimal GIAMTRU { get; set; }
        public decimal THUEVAT { get; set; }
        public decimal CONLAI { get; set; }
        public decimal VAT { get; set; }
        /// <summary>
        /// HASVAT reads as false when it was never set. IsSkipped is nullable, so it can stay
        /// unset.
        /// </summary>
        public bool HASVAT { get; set; }
        public bool? IsSkipped { get; set; }
        public string Exception { get; set; }
        public string ExceptionDetails { get; set; }
    }
}
