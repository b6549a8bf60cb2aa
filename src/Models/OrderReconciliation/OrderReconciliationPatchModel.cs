namespace GALREVAN.ZalroLio.Models
{
    public class OrderReconciliationPatchModel
    {
    }
}
