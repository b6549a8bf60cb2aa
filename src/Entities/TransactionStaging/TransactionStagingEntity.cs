using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Transaction;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// A transaction read from a carrier file, held until it is moved into the transactions.
    /// </summary>
    [Table("TransactionStaging")]
    public class TransactionStagingEntity : TransactionBaseEntity
    {
        public string XD_KH { get; set; }
    }
}
