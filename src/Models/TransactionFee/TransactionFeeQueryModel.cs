namespace GALREVAN.ZalroLio.Models
{
    public class TransactionFeeQueryModel
    {
    }
}
