/*
 * Flattens a subscription into one object. Subgroup, customer, charge type, record and market each
 * appear as an optional Guid alongside code or name text, and dates, device data, an activity flag
 * and MaKT sit beside them. It also carries a SubscriptionFeeEntity sequence and a list of
 * framework MetadataValue items. Only Id and CreatedOnDate are non-nullable value types, so when
 * unset they hold Guid.Empty and DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.ZalroLio.Entities.SubscriptionFee;

namespace GALREVAN.ZalroLio.Models.Subscription
{
    /// <summary>
    /// A subscription as the services hand it out, with its fees; SubgroupCode is text here.
    /// </summary>
    public class SubscriptionBaseModel
    {
        public Guid Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public Guid? SubgroupId { get; set; }
        public string SubgroupCode { get; set; }
        public string SubgroupName { get; set; }
        public string Classify { get; set; }
        public Guid? CustomerId { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerName { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public Guid? ChargeTypeId { get; set; }
        public string ChargeTypeCode { get; set; }
        public string ChargeTypeName { get; set; }
        public Guid? RecordId { get; set; }
        public string RecordCode { get; set; }
        public string RecordName { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string Device { get; set; }
        public string Serial { get; set; }
        public string ImsiCode { get; set; }
        public bool? IsActive { get; set; }
        public Guid? MarketId { get; set; }
        public string MarketName { get; set; }
        public DateTime CreatedOnDate { get; set; }
        /// <summary>
        /// Declared as IEnumerable, so it offers no Count or indexer, and it stays null unless
        /// assigned.
        /// </summary>
        public IEnumerable<SubscriptionFeeEntity> SubscriptionFees { get; set; }
        public List<MetadataValue> MetadataObj { get; set; }
        public string Description { get; set; }
        public string MaKT { get; set; }
    }
}
