/*
 * Holds the filters, text searches, open-or-closed flag, month, paging and sort of a subscription
 * query, with paging set by default to the first page of 20 rows.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.ZalroLio.Business.Subscription
{
    public class SubscriptionQueryModel
    {
        public Guid? Id { get; set; }
        public IEnumerable<Guid> ListId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public string Serial { get; set; }
        public string Classify { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerName { get; set; }
        public Guid? SubgroupId { get; set; }
        public Guid? CustomerId { get; set; }
        public Guid? ChargeTypeId { get; set; }
        public Guid? MarketId { get; set; }
        /// <summary>
        /// true: open subscriptions (no EndDate); false: closed ones.
        /// </summary>
        public bool? IsActive { get; set; }
        public List<string> ListTextSearch { get; set; }
        public string FullTextSearch { get; set; }
        public DateTime? Month { get; set; }
        /// <summary>
        /// These defaults apply only when the object is built without setting these properties;
        /// both stay nullable, so a caller can still set null explicitly.
        /// </summary>
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
        public string Sort { get; set; }
    }
}
