// Stand-in for EFCore.BulkExtensions (IQueryableBatchExtensions.BatchUpdateAsync): one UPDATE of
// every row a query selects, run by EF Core's ExecuteUpdate on the query's own context, so nothing
// is tracked afterwards.
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace EFCore.BulkExtensions
{
    public static class IQueryableBatchExtensions
    {
        /// <summary>
        /// Sets the properties of <paramref name="updateValues"/> that differ from a new object's
        /// (or those named in <paramref name="updateColumns"/>) and returns the number of rows changed.
        /// </summary>
        public static Task<int> BatchUpdateAsync<T>(this IQueryable<T> query, object updateValues, List<string> updateColumns = null,
            CancellationToken cancellationToken = default) where T : class
        {
            var defaults = Activator.CreateInstance(updateValues.GetType());
            var properties = updateValues.GetType().GetProperties()
                .Where(x => x.CanRead && x.CanWrite && x.GetCustomAttribute<NotMappedAttribute>() == null)
                .Where(x => updateColumns != null ? updateColumns.Contains(x.Name) : !Equals(x.GetValue(updateValues), x.GetValue(defaults)))
                .ToList();
            var setProperty = typeof(UpdateSettersBuilder<T>).GetMethods()
                .Single(x => x.Name == nameof(UpdateSettersBuilder<T>.SetProperty) && !x.GetParameters()[1].ParameterType.IsAssignableTo(typeof(Expression)));

            return query.ExecuteUpdateAsync(setters =>
            {
                foreach (var property in properties)
                {
                    var target = typeof(T).GetProperty(property.Name);
                    var parameter = Expression.Parameter(typeof(T), "x");
                    var selector = Expression.Lambda(Expression.Property(parameter, target), parameter);
                    setProperty.MakeGenericMethod(target.PropertyType).Invoke(setters, new[] { selector, property.GetValue(updateValues) });
                }
            }, cancellationToken);
        }
    }
}
