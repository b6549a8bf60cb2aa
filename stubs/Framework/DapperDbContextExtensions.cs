// Stand-in for the maker's framework (GALREVAN.Framework.DB.Extensions.DapperDbContextExtensions):
// Dapper paging and counting over a table with a caller-built condition and its parameters, and
// the "contains" condition over several columns. Paging numbers rows with ROW_NUMBER() OVER, which
// SQL Server and SQLite both run; the "contains" condition is T-SQL.
using System.Data;
using System.Text.RegularExpressions;
using Dapper;
using GALREVAN.Framework.Common;

namespace GALREVAN.Framework.DB.Extensions
{
    public static class DapperDbContextExtensions
    {
        /// <summary>
        /// One page (from 1) of the rows of <paramref name="tableName"/> that meet
        /// <paramref name="conditions"/>, ordered by <paramref name="sortExpression"/> ("+Field,-Field").
        /// </summary>
        public static Task<IEnumerable<T>> GetListAsync<T>(this IDbConnection connection, string tableName, string selectList,
            string conditions, object parameters, int currentPage, int pageSize, string sortExpression)
        {
            var sql = $@"
SELECT * FROM (
    SELECT {selectList}, ROW_NUMBER() OVER (ORDER BY {BuildOrderBy(sortExpression)}) AS [RowNumber]
    FROM {tableName}
    {BuildWhere(conditions)}
) AS [Paged]
WHERE [RowNumber] > @PageStart AND [RowNumber] <= @PageEnd
ORDER BY [RowNumber]";
            var dynamicParameters = new DynamicParameters(parameters);
            dynamicParameters.Add("@PageStart", (Math.Max(currentPage, 1) - 1) * pageSize);
            dynamicParameters.Add("@PageEnd", Math.Max(currentPage, 1) * pageSize);
            return connection.QueryAsync<T>(sql, dynamicParameters);
        }

        public static async Task<Pagination<T>> GetPagedAsync<T>(this IDbConnection connection, string tableName, string selectList,
            string conditions, object parameters, int currentPage, int pageSize, string sortExpression)
        {
            var total = await connection.GetCountAsync(tableName, conditions, parameters);
            var content = await connection.GetListAsync<T>(tableName, selectList, conditions, parameters, currentPage, pageSize, sortExpression);
            return new Pagination<T>(content, total, currentPage, pageSize);
        }

        public static Task<int> GetCountAsync(this IDbConnection connection, string tableName, string conditions, object parameters)
        {
            return connection.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM {tableName} {BuildWhere(conditions)}", parameters);
        }

        /// <summary>
        /// " [A] LIKE N'%' + @p + '%' OR [B] LIKE ...": true when any of the columns contains the
        /// parameter's value.
        /// </summary>
        public static string BuildContainsQueryString(this IEnumerable<string> columnNames, string parameterName)
        {
            return string.Join(" OR", columnNames.Select(x => $" [{x}] LIKE N'%' + {parameterName} + '%'"));
        }

        private static string BuildWhere(string conditions) =>
            string.IsNullOrWhiteSpace(conditions) ? string.Empty : "WHERE " + conditions;

        // Only plain field names go into the SQL; anything else in the sort input is skipped.
        private static string BuildOrderBy(string sortExpression)
        {
            var fields = (sortExpression ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => (Descending: x.StartsWith('-'), Name: x.TrimStart('+', '-')))
                .Where(x => Regex.IsMatch(x.Name, @"^\w+$"))
                .Select(x => $"[{x.Name}] {(x.Descending ? "DESC" : "ASC")}")
                .ToList();
            return fields.Any() ? string.Join(", ", fields) : "(SELECT NULL)";
        }
    }
}
