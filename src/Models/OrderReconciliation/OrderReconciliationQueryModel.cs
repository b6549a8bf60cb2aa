namespace GALREVAN.ZalroLio.Models
{
    public class OrderReconciliationQueryModel
    {
    }
}
