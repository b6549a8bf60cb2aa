/*
 * Extends TransactionVizadaEntity with a Transaction property holding a TransactionModel.
 */
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionVizadaModel : TransactionVizadaEntity
    {
        public TransactionModel Transaction { get; set; }
    }
}
