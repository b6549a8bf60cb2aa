/*
 * Maps a row of the BillingPeriod table. Beyond the key, audit and JSON metadata fields it
 * inherits from BaseMetadataEntity, it holds a period's invoice data, two amounts, a transaction
 * count, a nullable processing status, the references of the uploaded files and the last exception
 * text.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// A carrier file of a month and the state of its import into transactions.
    /// </summary>
    [Table("BillingPeriod")]
    public class BillingPeriodEntity : BaseMetadataEntity
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public ProductConfigTypeEnum ProductConfigType { get; set; }
        public string InvoiceNumber { get; set; }
        public DateTime InvoiceDate { get; set; }
        public DateTime BillingDate { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? ProcessedDate { get; set; }
        public double AMOUNT { get; set; }
        public double AMOUNT_CALCULATE { get; set; }
        public int TotalTransaction { get; set; }
        /// <summary>
        /// Nullable, so a row can have no status at all, which differs from Pending, the enum's
        /// first value (0).
        /// </summary>
        public BillingPeriodStatusEnum? Status { get; set; }
        public Guid? FileId { get; set; }
        /// <summary>
        /// Held as a single string; nothing in this class parses it into separate ids.
        /// </summary>
        public string ListExtendFileIds { get; set; }
        public string Source { get; set; }
        public string JobId { get; set; }
        public string Exception { get; set; }
    }
}
