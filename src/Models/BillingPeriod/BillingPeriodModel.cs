namespace GALREVAN.ZalroLio.Models
{
    public class BillingPeriodModel
    {
    }
}
