namespace GALREVAN.ZalroLio.Models
{
    public class TransactionVTDTBPatchModel
    {
    }
}
