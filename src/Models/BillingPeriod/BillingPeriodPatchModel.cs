using System;
using System.Collections.Generic;
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// The fields of a billing period that a patch may change; unset fields stay as stored.
    /// ExceptionList collects the errors of bad lines of an import.
    /// </summary>
    public class BillingPeriodPatchModel
    {
        public Guid? Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string InvoiceNumber { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public DateTime? BillingDate { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? ProcessedDate { get; set; }
        public double? AMOUNT { get; set; }
        public double? AMOUNT_CALCULATE { get; set; }
        public int? TotalTransaction { get; set; }
        public BillingPeriodStatusEnum? Status { get; set; }
        public Guid? FileId { get; set; }
        public string JobId { get; set; }
        public string Exception { get; set; }
        public List<string> ExceptionList { get; set; }
    }
}
