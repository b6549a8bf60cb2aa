namespace GALREVAN.ZalroLio.Models
{
    public class TransactionPatchModel
    {
    }
}
