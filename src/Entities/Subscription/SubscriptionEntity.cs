/*
 * Maps one row of the Subscriptions table: a customer's number with its subgroup, charge type,
 * record, market and device details. Metadata is stored as JSON text in MetadataJson, and
 * MetadataObj converts it to and from a list of MetadataValue on every access. The fee list lives
 * in memory only and is not a column.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.ZalroLio.Entities.Base;
using GALREVAN.ZalroLio.Entities.SubscriptionFee;
using Newtonsoft.Json;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// A subscription (a number of a customer), open from StartDate; a set EndDate closes it.
    /// </summary>
    [Table("Subscriptions")]
    public class SubscriptionEntity : BaseEntity
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// Subgroup, customer, charge type and record are each kept as an optional id plus a copied
        /// code and name, and nothing here keeps those copies in step.
        /// </summary>
        public Guid? SubgroupId { get; set; }
        public int? SubgroupCode { get; set; }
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
        public string Description { get; set; }
        public string MaKT { get; set; }
        public string MaCu { get; set; }
        /// <summary>
        /// This is the raw JSON behind MetadataObj. Assigning MetadataObj overwrites it, and
        /// writing it directly changes what the next MetadataObj read returns.
        /// </summary>
        public string MetadataJson { get; set; }

        /// <summary>
        /// This property is not a column, so its data is saved only through MetadataJson.
        /// </summary>
        [NotMapped]
        public List<MetadataValue> MetadataObj
        {
            // Each get parses MetadataJson anew, so changing the returned list leaves MetadataJson
            // as it was until the list is assigned back. Null or empty text reads as null.
            get => string.IsNullOrEmpty(MetadataJson) ? null : JsonConvert.DeserializeObject<List<MetadataValue>>(MetadataJson);
            // Assigning null clears the text. An empty list is stored as "[]", which reads back as
            // an empty list, not null.
            set => MetadataJson = value == null ? null : JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// This is not a column, so saving the subscription does not write these fees; the property
        /// holds only what code sets on it.
        /// </summary>
        [NotMapped]
        public IEnumerable<SubscriptionFeeEntity> SubscriptionFees { get; set; }
    }
}
