namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// Apply items are written by the promotion procedures and have no patch job, so this model
    /// carries no field.
    /// </summary>
    public class BillingPromotionApplyItemPatchModel
    {
    }
}
