/*
 * Reuses OrderReconciliationEntity unchanged as a model type and adds no members.
 */
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    public class OrderReconciliationModel : OrderReconciliationEntity
    {
    }
}
