/*
 * Extends TransactionEntity with one extra string, GroupProductType.
 */
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionModel : TransactionEntity
    {
        public string GroupProductType { get; set; }
    }
}
