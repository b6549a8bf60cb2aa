/*
 * Reuses every CustomerProfileExtendedEntity field unchanged under a model type of its own.
 */
using GALREVAN.ZalroLio.Entities.CustomerProfileExtended;

namespace GALREVAN.ZalroLio.Entities.Model.CustomerExtended
{
    public class CustomerExtendedModel : CustomerProfileExtendedEntity
    {
    }
}
