/*
 * Reuses BillingPromotionApplyItemEntity unchanged as a model type and adds no members.
 */
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    public class BillingPromotionApplyItemModel : BillingPromotionApplyItemEntity
    {
    }
}
