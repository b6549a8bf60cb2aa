namespace GALREVAN.ZalroLio.Models
{
    public class TransactionFeePatchModel
    {
    }
}
