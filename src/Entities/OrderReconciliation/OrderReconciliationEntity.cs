namespace GALREVAN.ZalroLio.Entities
{
    public class OrderReconciliationEntity
    {
    }
}
