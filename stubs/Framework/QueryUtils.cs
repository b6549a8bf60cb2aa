// Stand-in for the maker's framework (GALREVAN.Framework.Common.Extensions.QueryUtils): brings a
// sort input into the "+Field"/"-Field" form that the paging and sorting helpers read.
namespace GALREVAN.Framework.Common.Extensions
{
    public static class QueryUtils
    {
        /// <summary>
        /// Each comma-separated field without a sign gets "+"; a blank input comes back as it is.
        /// </summary>
        public static string FormatSortInput(string sort)
        {
            if (string.IsNullOrWhiteSpace(sort))
                return sort;
            return string.Join(",", sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => x.StartsWith('+') || x.StartsWith('-') ? x : "+" + x));
        }
    }
}
