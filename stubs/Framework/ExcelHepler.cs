// Stand-in for the maker's framework (GALREVAN.Framework.BackgroundProcesses.ImportExport.ExcelHepler):
// formatting of cell values for import messages.
using System.Globalization;

namespace GALREVAN.Framework.BackgroundProcesses.ImportExport
{
    public static class ExcelHepler
    {
        /// <summary>
        /// A date in the given format, or an empty string when there is none.
        /// </summary>
        public static string FormatDate(DateTime? date, string format)
        {
            return date.HasValue ? date.Value.ToString(format, CultureInfo.InvariantCulture) : string.Empty;
        }
    }
}
