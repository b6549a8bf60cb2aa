namespace GALREVAN.ZalroLio.Models
{
    public class OrderReconciliationModel : GALREVAN.ZalroLio.Entities.OrderReconciliationEntity
    {
    }
}
