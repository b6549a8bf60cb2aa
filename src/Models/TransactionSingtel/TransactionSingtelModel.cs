/*
 * Extends TransactionSingtelEntity with a Transaction property holding a TransactionModel.
 */
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionSingtelModel : TransactionSingtelEntity
    {
        public TransactionModel Transaction { get; set; }
    }
}
