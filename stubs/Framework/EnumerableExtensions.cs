// Stand-in for the maker's framework (GALREVAN.Framework.Common.Extensions): paging of a list in
// memory, with the same page numbers and sort strings as the query paging.
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;

namespace GALREVAN.Framework.Common.Extensions
{
    public static class EnumerableExtensions
    {
        public static Pagination<T> GetPaged<T>(this IEnumerable<T> items, int currentPage, int pageSize, string sort = null)
        {
            var list = items.ToList();
            var content = list.AsQueryable().ApplySorting(sort).Skip(Math.Max(currentPage - 1, 0) * pageSize).Take(pageSize);
            return new Pagination<T>(content, list.Count, currentPage, pageSize);
        }
    }
}
