using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// An InmQLT record of a billing period, linked to its transaction.
    /// </summary>
    [Table("TransactionInmQLT")]
    public class TransactionInmQLTEntity : BaseEntity
    {
        public Guid TransactionId { get; set; }
        public Guid? BillingPeriodId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
