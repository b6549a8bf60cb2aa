using System;
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// A transaction entered by hand for a billing period, with the carrier row it comes from.
    /// </summary>
    public class TransactionCreateAdvancedAsyncModel
    {
        public Guid BillingPeriodId { get; set; }
        public ProductConfigTypeEnum TransactionType { get; set; }
        public string SubscriptionNumber { get; set; }
        public string Mobile { get; set; }
        public string ProductionCode { get; set; }
        public string Leso { get; set; }
        public string Charges { get; set; }
        public decimal? Number { get; set; }
        public string Unit { get; set; }
    }
}
