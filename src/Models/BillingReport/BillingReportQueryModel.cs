/*
 * Holds optional filters for a list query: Code, full-text and multi-term search, an id list,
 * LoaiCuoc, month and year numbers and application scope, plus paging that defaults to page 1 of
 * size 20 and sort text.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.ZalroLio.Models
{
    public class BillingReportQueryModel
    {
        public string Code { get; set; }
        public string FullTextSearch { get; set; }
        public List<string> ListTextSearch { get; set; }
        public IEnumerable<Guid> ListId { get; set; }
        public int? LoaiCuoc { get; set; }
        public int? Month { get; set; }
        public int? Year { get; set; }
        public Guid? ApplicationId { get; set; }
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
        public string Sort { get; set; }
    }
}
