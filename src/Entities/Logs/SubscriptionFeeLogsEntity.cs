/*
 * Maps a row of SubscriptionFeeLogs: the subscription fee's Id and a Version number beside copies
 * of the fee's code, name, subscription, cycle, dates and two integer states.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities.Logs
{
    /// <summary>
    /// A numbered snapshot of a subscription fee, written after each save.
    /// </summary>
    [Table("SubscriptionFeeLogs")]
    public class SubscriptionFeeLogsEntity : BaseEntity
    {
        public Guid? SubscriptionFeeId { get; set; }
        /// <summary>
        /// Nullable int; this class does not assign it, so the number comes from whatever code
        /// writes the row.
        /// </summary>
        public int? Version { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public Guid? SubscriptionId { get; set; }
        public string SubscriptionName { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public Guid? CycleTypeId { get; set; }
        public string CycleTypeName { get; set; }
        public int? NumOfTimes { get; set; }
        public DateTime? LastCalDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        /// <summary>
        /// Status and ActivationStatus are plain nullable ints, not enums.
        /// </summary>
        public int? Status { get; set; }
        public int? ActivationStatus { get; set; }
    }
}
