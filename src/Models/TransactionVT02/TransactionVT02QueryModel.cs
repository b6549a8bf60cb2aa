/*
 * Reuses every TransactionQueryModel filter, paging and sort field and adds none.
 */
namespace GALREVAN.ZalroLio.Models
{
    public class TransactionVT02QueryModel : TransactionQueryModel
    {
    }
}
