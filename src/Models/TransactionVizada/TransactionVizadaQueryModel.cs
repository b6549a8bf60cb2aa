/*
 * Adds one Calsig string to the inherited TransactionQueryModel fields.
 */
namespace GALREVAN.ZalroLio.Models
{
    public class TransactionVizadaQueryModel : TransactionQueryModel
    {
        public string Calsig { get; set; }
    }
}
