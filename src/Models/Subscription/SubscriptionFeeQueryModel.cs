/*
 * Holds optional filters: an id list, Code, subscription and cycle-type ids, integer Type, Status
 * and ActivationStatus codes, and multi-term and full-text search, plus paging that defaults to
 * page 1 of size 20 and sort text.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.ZalroLio.Models.Subscription
{
    public class SubscriptionFeeQueryModel
    {
        public IEnumerable<Guid> ListId { get; set; }
        public string Code { get; set; }
        public Guid? SubscriptionId { get; set; }
        public Guid? CycleTypeId { get; set; }
        public int? Type { get; set; }
        public int? Status { get; set; }
        public int? ActivationStatus { get; set; }
        public List<string> ListTextSearch { get; set; }
        public string FullTextSearch { get; set; }
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
        public string Sort { get; set; }
    }
}
