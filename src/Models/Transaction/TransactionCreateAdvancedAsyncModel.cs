namespace GALREVAN.ZalroLio.Models
{
    public class TransactionCreateAdvancedAsyncModel
    {
    }
}
