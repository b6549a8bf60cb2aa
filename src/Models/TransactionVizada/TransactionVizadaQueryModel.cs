namespace GALREVAN.ZalroLio.Models
{
    public class TransactionVizadaQueryModel : TransactionQueryModel
    {
    }
}
