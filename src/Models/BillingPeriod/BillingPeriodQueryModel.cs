namespace GALREVAN.ZalroLio.Models
{
    public class BillingPeriodQueryModel
    {
    }
}
