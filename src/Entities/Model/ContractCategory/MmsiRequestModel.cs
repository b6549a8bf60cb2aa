/*
 * Takes every MmsiEntity field unchanged, under a request type of its own.
 */
using GALREVAN.ZalroLio.Entities.ContractCategory;

namespace GALREVAN.ZalroLio.Entities.Model.ContractCategory
{
    public class MmsiRequestModel : MmsiEntity
    {
    }
}
