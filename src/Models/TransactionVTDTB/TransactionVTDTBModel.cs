/*
 * Extends TransactionVTDTBEntity with a Transaction property holding a TransactionModel.
 */
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionVTDTBModel : TransactionVTDTBEntity
    {
        public TransactionModel Transaction { get; set; }
    }
}
