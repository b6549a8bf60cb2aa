namespace GALREVAN.ZalroLio.Models
{
    public class TransactionSingtelPatchModel
    {
    }
}
