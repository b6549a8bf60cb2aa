namespace GALREVAN.ZalroLio.Entities
{
    public class BillingPeriodEntity
    {
    }
}
