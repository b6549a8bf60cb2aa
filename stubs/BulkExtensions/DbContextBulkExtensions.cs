// Stand-in for EFCore.BulkExtensions (not served on NuGet): the bulk writes run as ordinary EF Core
// changes on the same context and are saved at once; like the real package, they leave nothing
// tracked afterwards.
using Microsoft.EntityFrameworkCore;

namespace EFCore.BulkExtensions
{
    public class BulkConfig
    {
        public int BatchSize { get; set; }
        public bool UseTempDB { get; set; }
        public bool SetOutputIdentity { get; set; }
        public bool TrackingEntities { get; set; }
    }

    public static class DbContextBulkExtensions
    {
        public static Task BulkInsertAsync<T>(this DbContext context, IList<T> entities, BulkConfig bulkConfig = null) where T : class
        {
            context.Set<T>().AddRange(entities);
            return SaveAndClearAsync(context);
        }

        public static Task BulkUpdateAsync<T>(this DbContext context, IList<T> entities, BulkConfig bulkConfig = null) where T : class
        {
            foreach (var entity in entities)
                Attach(context, entity).State = EntityState.Modified;
            return SaveAndClearAsync(context);
        }

        public static Task BulkDeleteAsync<T>(this DbContext context, IList<T> entities, BulkConfig bulkConfig = null) where T : class
        {
            foreach (var entity in entities)
                Attach(context, entity).State = EntityState.Deleted;
            return SaveAndClearAsync(context);
        }

        public static void BulkDelete<T>(this DbContext context, IList<T> entities, BulkConfig bulkConfig = null) where T : class
        {
            BulkDeleteAsync(context, entities, bulkConfig).GetAwaiter().GetResult();
        }

        // An instance of the same key that the context already tracks takes the given values, so
        // a detached copy of a tracked row can be written.
        private static Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry Attach<T>(DbContext context, T entity) where T : class
        {
            var entry = context.Entry(entity);
            if (entry.State != EntityState.Detached)
                return entry;
            var key = context.Model.FindEntityType(typeof(T))!.FindPrimaryKey()!.Properties.Select(p => entry.Property(p.Name).CurrentValue).ToArray();
            var tracked = context.ChangeTracker.Entries<T>().FirstOrDefault(e => e.Metadata.FindPrimaryKey()!.Properties.Select(p => e.Property(p.Name).CurrentValue).SequenceEqual(key));
            if (tracked == null)
                return entry;
            tracked.CurrentValues.SetValues(entity);
            return tracked;
        }

        private static async Task SaveAndClearAsync(DbContext context)
        {
            await context.SaveChangesAsync();
            context.ChangeTracker.Clear();
        }
    }
}
