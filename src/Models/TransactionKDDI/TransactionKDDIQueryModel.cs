/*
 * Adds one SearchTerm string to the inherited TransactionQueryModel fields.
 */
namespace GALREVAN.ZalroLio.Models
{
    public class TransactionKDDIQueryModel : TransactionQueryModel
    {
        public string SearchTerm { get; set; }
    }
}
