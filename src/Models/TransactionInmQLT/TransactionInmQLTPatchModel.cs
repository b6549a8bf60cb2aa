namespace GALREVAN.ZalroLio.Models
{
    public class TransactionInmQLTPatchModel
    {
    }
}
