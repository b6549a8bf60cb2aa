/*
 * Extends TransactionDNTEntity with a Transaction property holding a TransactionModel.
 */
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionDNTModel : TransactionDNTEntity
    {
        public TransactionModel Transaction { get; set; }
    }
}
