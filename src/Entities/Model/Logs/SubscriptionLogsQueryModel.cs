/*
 * Carries the filters of a subscription log search: application, an Id list, subscription Id,
 * code, number, free text, and paging that defaults to page 1 of 20.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.ZalroLio.Entities.Model.Logs
{
    public class SubscriptionLogsQueryModel
    {
        public Guid? ApplicationId { get; set; }
        public IEnumerable<Guid> ListId { get; set; }
        public Guid? SubscriptionId { get; set; }
        public string Code { get; set; }
        public string Number { get; set; }
        public List<string> ListTextSearch { get; set; }
        public string FullTextSearch { get; set; }
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
        public string Sort { get; set; }
    }
}
