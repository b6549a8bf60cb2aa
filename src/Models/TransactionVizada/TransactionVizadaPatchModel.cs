namespace GALREVAN.ZalroLio.Models
{
    public class TransactionVizadaPatchModel
    {
    }
}
