// Stand-in for the package EFCore.BulkExtensions (not served on NuGet): the bulk writes run as
// plain EF Core on the same context, saved at once, and leave the written entities untracked
// afterwards, as the real package does. Like the real package, rows are written by the list's
// declared entity type, and a row the context already tracks under the same key is written over.
using Mapster;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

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
        public static Task BulkInsertAsync<T>(this DbContext context, IEnumerable<T> entities, BulkConfig bulkConfig = null) where T : class
        {
            return WriteAsync(context, entities, EntityState.Added);
        }

        public static Task BulkUpdateAsync<T>(this DbContext context, IEnumerable<T> entities, BulkConfig bulkConfig = null) where T : class
        {
            return WriteAsync(context, entities, EntityState.Modified);
        }

        public static Task BulkDeleteAsync<T>(this DbContext context, IEnumerable<T> entities, BulkConfig bulkConfig = null) where T : class
        {
            return WriteAsync(context, entities, EntityState.Deleted);
        }

        public static void BulkDelete<T>(this DbContext context, IEnumerable<T> entities, BulkConfig bulkConfig = null) where T : class
        {
            BulkDeleteAsync(context, entities, bulkConfig).GetAwaiter().GetResult();
        }

        private static async Task WriteAsync<T>(DbContext context, IEnumerable<T> entities, EntityState state) where T : class
        {
            var entries = entities.Select(entity => Entry(context, entity)).ToList();
            foreach (var entry in entries)
                entry.State = state;
            await context.SaveChangesAsync();
            foreach (var entry in entries)
                entry.State = EntityState.Detached;
        }

        private static EntityEntry Entry<T>(DbContext context, T entity) where T : class
        {
            // A model that derives from the entity is written as the entity.
            if (entity.GetType() != typeof(T))
                entity = entity.Adapt<T>();
            var entry = context.Entry(entity);
            if (entry.State != EntityState.Detached)
                return entry;
            var key = entry.Metadata.FindPrimaryKey()!.Properties;
            var tracked = context.ChangeTracker.Entries<T>().FirstOrDefault(e => key.All(p => Equals(e.Property(p.Name).CurrentValue, entry.Property(p.Name).CurrentValue)));
            if (tracked == null)
                return entry;
            tracked.CurrentValues.SetValues(entity);
            return tracked;
        }
    }
}
