using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Transaction;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// A billing transaction of a subscriber in a month.
    /// </summary>
    [Table("Transaction")]
    public class TransactionEntity : TransactionBaseEntity
    {
    }
}
