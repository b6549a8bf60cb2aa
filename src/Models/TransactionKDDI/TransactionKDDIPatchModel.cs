namespace GALREVAN.ZalroLio.Models
{
    public class TransactionKDDIPatchModel
    {
    }
}
