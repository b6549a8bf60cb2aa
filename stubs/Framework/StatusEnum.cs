// Stand-in for the maker's framework (GALREVAN.Framework.Entities.Enums.StatusEnum): the display
// status of a catalogue record.
namespace GALREVAN.Framework.Entities.Enums
{
    public enum StatusEnum
    {
        DisplayInList
    }
}
