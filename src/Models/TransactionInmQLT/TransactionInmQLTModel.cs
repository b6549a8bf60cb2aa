/*
 * Extends TransactionInmQLTEntity with a Transaction property holding a TransactionModel.
 */
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionInmQLTModel : TransactionInmQLTEntity
    {
        public TransactionModel Transaction { get; set; }
    }
}
