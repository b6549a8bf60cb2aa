/*
 * Extends TransactionInmCEntity with a Transaction property holding a TransactionModel.
 */
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionInmCModel : TransactionInmCEntity
    {
        public TransactionModel Transaction { get; set; }
    }
}
