/*
 * Maps one row of the SubscriptionFees table: a fee linked to a subscription by SubscriptionId,
 * with its dates, cycle type, counters and status codes. Metadata is kept as JSON text, and
 * MetadataObjs converts it on every access.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.ZalroLio.Entities.Base;
using Newtonsoft.Json;

namespace GALREVAN.ZalroLio.Entities.SubscriptionFee
{
    /// <summary>
    /// A fee charged on a subscription, repeated by its cycle type from StartDate.
    /// </summary>
    [Table("SubscriptionFees")]
    public class SubscriptionFeeEntity : BaseEntity
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public int? Type { get; set; }
        public string Classify { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// SubscriptionId is nullable, so a fee row can exist without a subscription link.
        /// </summary>
        public Guid? SubscriptionId { get; set; }
        public string SubscriptionName { get; set; }
        public DateTime? LastCalDate { get; set; }
        public int? NumOfTimes { get; set; }
        public Guid? CycleTypeId { get; set; }
        public string CycleTypeName { get; set; }
        public int? Status { get; set; }
        public int? ActivationStatus { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string MetadataJson { get; set; }

        [NotMapped]
        public List<MetadataValue> MetadataObjs
        {
            // The text is parsed on every get. Edits to the returned list reach MetadataJson only
            // when the list is assigned back. Empty text reads as null, and assigning null clears
            // the text.
            get => string.IsNullOrEmpty(MetadataJson) ? null : JsonConvert.DeserializeObject<List<MetadataValue>>(MetadataJson);
            set => MetadataJson = value == null ? null : JsonConvert.SerializeObject(value);
        }
    }
}
