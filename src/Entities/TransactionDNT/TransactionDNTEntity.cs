/*
 * Maps one row of the TransactionDNT table: a record that points to its transaction through the
 * required TransactionId and may point to a billing period. TransactionType holds its carrier-file
 * kind.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// A DNT record of a billing period, linked to its transaction.
    /// </summary>
    [Table("TransactionDNT")]
    public class TransactionDNTEntity : BaseEntity
    {
        public Guid TransactionId { get; set; }
        public Guid? BillingPeriodId { get; set; }
        public ProductConfigTypeEnum TransactionType { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string MATB { get; set; }
        public string MAKH { get; set; }
        public string MAHS { get; set; }
    }
}
