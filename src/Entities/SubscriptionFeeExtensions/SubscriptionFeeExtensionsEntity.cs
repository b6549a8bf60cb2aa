/*
 * Maps one row of the SubscriptionFeeExtensions table: a purchase that extends a subscription fee,
 * with its product, quantity, amount, payment channel and order number. It records the fee's
 * start, end and expiry dates before the extension and its start and expiry after it, so both
 * states stay in one row.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities.SubscriptionFeeExtensions
{
    /// <summary>
    /// An extension bought for a subscription fee, with the fee's dates before and after it.
    /// </summary>
    [Table("SubscriptionFeeExtensions")]
    public class SubscriptionFeeExtensionsEntity : BaseEntity
    {
        public Guid? SubscriptionFeeId { get; set; }
        public Guid? ProductId { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public DateTime? ExtensionDate { get; set; }
        public int? Quantity { get; set; }
        public decimal? Amount { get; set; }
        public string Description { get; set; }
        public DateTime? OldStartDate { get; set; }
        public DateTime? OldEndDate { get; set; }
        public DateTime? OldExpireddDate { get; set; }
        public DateTime? NewStartDate { get; set; }
        public DateTime? NewExpiredDate { get; set; }
        public string PaymentChannel { get; set; }
        public int? Status { get; set; }
        public string OrderNumber { get; set; }
    }
}
