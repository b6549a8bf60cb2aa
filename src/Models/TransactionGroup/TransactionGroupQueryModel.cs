namespace GALREVAN.ZalroLio.Models
{
    public class TransactionGroupQueryModel
    {
    }
}
