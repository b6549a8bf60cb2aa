/*
 * Holds optional filters: application scope, an id list, Code, full-text and multi-term search,
 * invoice and order dates and an IsVerified flag, plus paging that defaults to page 1 of size 20
 * and a sort string.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.ZalroLio.Models
{
    public class OrderReconciliationQueryModel
    {
        public Guid? ApplicationId { get; set; }
        public IEnumerable<Guid> ListId { get; set; }
        public string Code { get; set; }
        public string FullTextSearch { get; set; }
        public List<string> ListTextSearch { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public DateTime? OrderDate { get; set; }
        public bool? IsVerified { get; set; }
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
        public string Sort { get; set; }
    }
}
