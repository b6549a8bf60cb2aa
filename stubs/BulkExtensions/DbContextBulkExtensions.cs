// Stand-in for the package EFCore.BulkExtensions (not served on NuGet): the bulk writes run as
// plain EF Core on the same context, saved at once, and leave the written entities untracked
// afterwards, as the real package does.
using Microsoft.EntityFrameworkCore;

namespace EFCore.BulkExtensions
{
    public static class DbContextBulkExtensions
    {
        public static Task BulkInsertAsync<T>(this DbContext context, IEnumerable<T> entities, CancellationToken cancellationToken = default) where T : class
        {
            var list = entities.ToList();
            context.Set<T>().AddRange(list);
            return SaveAndDetachAsync(context, list, cancellationToken);
        }

        public static Task BulkUpdateAsync<T>(this DbContext context, IEnumerable<T> entities, CancellationToken cancellationToken = default) where T : class
        {
            var list = entities.ToList();
            context.Set<T>().UpdateRange(list);
            return SaveAndDetachAsync(context, list, cancellationToken);
        }

        private static async Task SaveAndDetachAsync<T>(DbContext context, List<T> entities, CancellationToken cancellationToken) where T : class
        {
            await context.SaveChangesAsync(cancellationToken);
            foreach (var entity in entities)
                context.Entry(entity).State = EntityState.Detached;
        }
    }
}
