/*
 * Declares the columns shared by the TransactionVizada and TransactionVizadaStaging tables.
 * Neither subclass adds anything, so the two tables hold the same fields, and a field added here
 * appears in both. Each row carries its line kind in TransactionVizadaType, a required transaction
 * link, an optional billing-period link, and Row and FilePath back to the source line.
 */
using System;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// Columns shared by a Vizada record and its staging row: the fields of a "02" line of the file.
    /// </summary>
    public abstract class TransactionVizadaBaseEntity : BaseEntity
    {
        public Guid TransactionId { get; set; }
        public Guid? BillingPeriodId { get; set; }
        public TransactionVizadaType TransactionVizadaType { get; set; }
        public int Row { get; set; }
        public string FilePath { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool? IsSkipped { get; set; }
        public string CES { get; set; }
        public DateTime? CALLTIME { get; set; }
        public string CALSIG { get; set; }
        public string NAMORG { get; set; }
        public string NAMDES { get; set; }
        public string CDKIND { get; set; }
        /// <summary>
        /// Integer fields such as CDFACI, NUMWRD and CALLDIR are non-nullable, so a value that was
        /// never set reads as zero. SBAC is the only nullable integer.
        /// </summary>
        public int CDFACI { get; set; }
        public int NUMWRD { get; set; }
        public decimal TXAMOUN { get; set; }
        public decimal BITNUM { get; set; }
        public string MERENU { get; set; }
        public int CHARAT { get; set; }
        public decimal TAXTOT { get; set; }
        public int DECIMN { get; set; }
        public string SHORTCD { get; set; }
        public string UNIT { get; set; }
        public int CONSEC { get; set; }
        public string ORIGTECH { get; set; }
        public string DESTTECH { get; set; }
        public string SVCMAIN { get; set; }
        public string SVCSUB { get; set; }
        public int CALLDIR { get; set; }
        public decimal DISCAMT { get; set; }
        public string DISCTYP { get; set; }
        public string CURRCD { get; set; }
        public int? SBAC { get; set; }
        public string CNTRYCD { get; set; }
        /// <summary>
        /// TIMSEC is a nullable time span, while SATSEC and BDURSEC are plain integers.
        /// </summary>
        public TimeSpan? TIMSEC { get; set; }
        public int SATSEC { get; set; }
        public int BDURSEC { get; set; }
        public string USFAPPL { get; set; }
    }
}
