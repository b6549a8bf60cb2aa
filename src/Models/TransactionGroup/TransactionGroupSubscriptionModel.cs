namespace GALREVAN.ZalroLio.Models
{
    public class TransactionGroupSubscriptionModel
    {
    }
}
