// Stand-in for EFCore.BulkExtensions (not served on NuGet): bulk insert, update and delete of a
// list of entities, done with EF Core on the same context. As with the real package, nothing is
// left tracked afterwards.
using Microsoft.EntityFrameworkCore;

namespace EFCore.BulkExtensions
{
    public static class DbContextBulkExtensions
    {
        public static async Task BulkInsertAsync<T>(this DbContext context, IEnumerable<T> entities) where T : class
        {
            context.Set<T>().AddRange(entities);
            await context.SaveChangesAsync();
            context.ChangeTracker.Clear();
        }

        public static async Task BulkUpdateAsync<T>(this DbContext context, IEnumerable<T> entities) where T : class
        {
            context.Set<T>().UpdateRange(entities);
            await context.SaveChangesAsync();
            context.ChangeTracker.Clear();
        }

        public static async Task BulkDeleteAsync<T>(this DbContext context, IEnumerable<T> entities) where T : class
        {
            context.Set<T>().RemoveRange(entities);
            await context.SaveChangesAsync();
            context.ChangeTracker.Clear();
        }
    }
}
