/*
 * Extends TransactionFeeEntity with a Transaction property holding a TransactionModel.
 */
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionFeeModel : TransactionFeeEntity
    {
        public TransactionModel Transaction { get; set; }
    }
}
