namespace GALREVAN.ZalroLio.Models
{
    public class TransactionGroupTotalByCustomerModel
    {
    }
}
