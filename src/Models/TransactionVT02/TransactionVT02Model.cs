/*
 * Extends TransactionVT02Entity with a Transaction property holding a TransactionModel.
 */
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionVT02Model : TransactionVT02Entity
    {
        public TransactionModel Transaction { get; set; }
    }
}
