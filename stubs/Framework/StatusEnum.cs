// Stand-in for the maker's framework (GALREVAN.Framework.Entities.Enums.StatusEnum): the status a
// record carries, stored as its number.
namespace GALREVAN.Framework.Entities.Enums
{
    public enum StatusEnum
    {
        Inactive = 0,
        Active = 1
    }
}
