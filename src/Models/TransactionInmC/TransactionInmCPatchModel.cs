namespace GALREVAN.ZalroLio.Models
{
    public class TransactionInmCPatchModel
    {
    }
}
