namespace GALREVAN.ZalroLio.Models
{
    public class TransactionQueryModel
    {
    }
}
