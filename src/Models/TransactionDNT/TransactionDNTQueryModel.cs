namespace GALREVAN.ZalroLio.Models
{
    public class TransactionDNTQueryModel : TransactionQueryModel
    {
    }
}
