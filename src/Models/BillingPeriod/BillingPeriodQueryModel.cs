/*
 * Holds optional filters for a list query: application scope, an id list, Code, full-text and
 * multi-term search, a ProductConfigTypeEnum value, a year and three dates, plus a sort string and
 * paging that defaults to page 1 of size 20.
 */
using System;
using System.Collections.Generic;
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    public class BillingPeriodQueryModel
    {
        public Guid? ApplicationId { get; set; }
        public IEnumerable<Guid> ListId { get; set; }
        public string Code { get; set; }
        public string FullTextSearch { get; set; }
        public List<string> ListTextSearch { get; set; }
        public ProductConfigTypeEnum? ProductConfigType { get; set; }
        public int? Year { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public DateTime? BillingDate { get; set; }
        public DateTime? StartDate { get; set; }
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
        public string Sort { get; set; }
    }
}
