/*
 * Reuses every CustomerProfileEntity field unchanged under a model type of its own.
 */
using GALREVAN.ZalroLio.Entities.CustomerProfile;

namespace GALREVAN.ZalroLio.Entities.Model.CustomerProfile
{
    public class CustomerProfileModel : CustomerProfileEntity
    {
    }
}
