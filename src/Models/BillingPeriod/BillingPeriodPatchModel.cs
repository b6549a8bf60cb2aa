namespace GALREVAN.ZalroLio.Models
{
    public class BillingPeriodPatchModel
    {
    }
}
