/*
 * Adds a SearchTerm string and an optional TransactionType value to the inherited
 * TransactionQueryModel fields.
 */
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionDNTQueryModel : TransactionQueryModel
    {
        public string SearchTerm { get; set; }
        public ProductConfigTypeEnum? TransactionType { get; set; }
    }
}
