namespace GALREVAN.ZalroLio.Models
{
    public class TransactionGroupPromotionModel
    {
    }
}
