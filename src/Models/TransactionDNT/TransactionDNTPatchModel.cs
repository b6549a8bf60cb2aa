namespace GALREVAN.ZalroLio.Models
{
    public class TransactionDNTPatchModel
    {
    }
}
