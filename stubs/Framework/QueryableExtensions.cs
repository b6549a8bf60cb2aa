// Stand-in for the maker's framework (GALREVAN.Framework.DB.Extensions): paging and sorting of
// queries and lists. Pages count from 1; a sort is "Field", "+Field" (ascending) or "-Field"
// (descending), several joined by commas; it works on any T, anonymous types included.
using System.Linq.Expressions;
using GALREVAN.Framework.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace GALREVAN.Framework.DB.Extensions
{
    public static class QueryableExtensions
    {
        public static IQueryable<T> ApplySorting<T>(this IQueryable<T> query, string sort)
        {
            if (string.IsNullOrWhiteSpace(sort))
                return query;
            var first = true;
            foreach (var part in sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var descending = part.StartsWith('-');
                var name = part.TrimStart('+', '-');
                var parameter = Expression.Parameter(typeof(T), "x");
                var property = typeof(T).GetProperty(name, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (property == null)
                    continue;
                var lambda = Expression.Lambda(Expression.Property(parameter, property), parameter);
                var method = (first ? "OrderBy" : "ThenBy") + (descending ? "Descending" : "");
                query = query.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method,
                    new[] { typeof(T), property.PropertyType }, query.Expression, Expression.Quote(lambda)));
                first = false;
            }
            return query;
        }

        public static async Task<Pagination<T>> GetPagedAsync<T>(this IQueryable<T> query, int currentPage, int pageSize, string sort = null)
        {
            var total = await CountAsync(query);
            var content = await ToListAsync(query.ApplySorting(sort).Skip(Math.Max(currentPage - 1, 0) * pageSize).Take(pageSize));
            return new Pagination<T>(content, total, currentPage, pageSize);
        }

        public static Task<Pagination<T>> GetPagedOrderAsync<T>(this IQueryable<T> query, int currentPage, int pageSize, string sort = null)
        {
            return query.GetPagedAsync(currentPage, pageSize, sort);
        }

        /// <summary>
        /// Returns the first <paramref name="size"/> rows from page <paramref name="currentPage"/> on,
        /// sorted; callers pass the whole count as the size to list everything.
        /// </summary>
        public static async Task<List<T>> ListAllAsync<T>(this IQueryable<T> query, int currentPage, int size, string sort = null)
        {
            return await ToListAsync(query.ApplySorting(sort).Skip(Math.Max(currentPage - 1, 0) * size).Take(size));
        }

        // Queries that EF Core does not run (in-memory lists made queryable) are counted and read
        // synchronously.
        private static Task<int> CountAsync<T>(IQueryable<T> query) =>
            query.Provider is IAsyncQueryProvider ? query.CountAsync() : Task.FromResult(query.Count());

        private static Task<List<T>> ToListAsync<T>(IQueryable<T> query) =>
            query.Provider is IAsyncQueryProvider ? query.ToListAsync() : Task.FromResult(query.ToList());
    }
}
