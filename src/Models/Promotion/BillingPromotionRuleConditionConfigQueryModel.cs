/*
 * Holds optional full-text and multi-term search, an id list and application scope, plus paging
 * that defaults to page 1 of size 20 and sort text.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.ZalroLio.Models
{
    public class BillingPromotionRuleConditionConfigQueryModel
    {
        public string FullTextSearch { get; set; }
        public List<string> ListTextSearch { get; set; }
        public IEnumerable<Guid> ListId { get; set; }
        public Guid? ApplicationId { get; set; }
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
        public string Sort { get; set; }
    }
}
