/*
 * Holds optional filters: an id list, a subscription fee id, product id, code and name, a payment
 * channel, an integer Status and full-text search, plus paging that defaults to page 1 of size 20
 * and sort text.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.ZalroLio.Models.SubscriptionFeeExtensions
{
    public class SubscriptionFeeExtensionsQueryModel
    {
        public IEnumerable<Guid> ListId { get; set; }
        public Guid? SubscriptionFeeId { get; set; }
        public Guid? ProductId { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string PaymentChannel { get; set; }
        public int? Status { get; set; }
        public string FullTextSearch { get; set; }
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
        public string Sort { get; set; }
    }
}
