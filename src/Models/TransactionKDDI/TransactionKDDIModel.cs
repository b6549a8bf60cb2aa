/*
 * Extends TransactionKDDIEntity with a Transaction property holding a TransactionModel.
 */
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionKDDIModel : TransactionKDDIEntity
    {
        public TransactionModel Transaction { get; set; }
    }
}
