/*
 * Stores and queries subscription log records for one application, with a cache in front of
 * single-record lookups by id. BuildQuery turns a query model into a no-tracking, filtered query
 * that GetPageAsync, ListAllAsync and the bulk save all reuse. SaveAsync splits incoming records
 * into inserts and updates by looking up their ids under the same application, writes them with
 * bulk operations in batches of 500, and then removes each saved id from the cache. Because of
 * that last step, a FindAsync after a save reads the record from the database again instead of
 * returning a cached copy.
 */
using EFCore.BulkExtensions;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Entities;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities.Logs;
using GALREVAN.ZalroLio.Entities.Model.Logs;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace GALREVAN.ZalroLio.Business.SubscriptionLog
{
    public class SubscriptionLogsRepository : ISubscriptionLogsRepository
    {
        /// <summary>
        /// Prefix for cache keys, so a record's key is this text followed by its Guid in the
        /// default hyphenated form.
        /// </summary>
        private const string CachePrefix = "SubscriptionLogs-";
        private readonly ICacheService _cacheService;
        private readonly ZalroLioDbContext _dbContext;
        private readonly DateTimeConverter _dateTimeConverter;
        public SubscriptionLogsRepository(ZalroLioDbContext dbContext,
            ICacheService cacheService, IConfiguration configuration, TimeZoneInfo timeZoneInfo)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // Supplies the current time in UTC for the audit fields that SaveAsync sets.
            _dateTimeConverter = new DateTimeConverter(timeZoneInfo);
        }
        /// <summary>
        /// Removes one record's cache entry; SaveAsync calls it for every record it writes.
        /// </summary>
        private void InvalidCache(Guid id)
        {
            var cacheKey = BuildCacheKey(id);
            _cacheService.Remove(cacheKey);
        }
        private string BuildCacheKey(Guid id)
        {
            var cacheKey = $"{CachePrefix}{id.ToString()}";
            return cacheKey;
        }

        /// <summary>
        /// FindAsync is the only caller; func runs the database lookup when the cache service has
        /// no entry under the key.
        /// </summary>
        private async Task<SubscriptionLogsEntity> GetOrCreateCache(Guid id, Func<Task<SubscriptionLogsEntity>> func)
        {
            var cacheKey = BuildCacheKey(id);
            return await _cacheService.GetOrCreate(cacheKey, func);
        }

        /// <summary>
        /// Filters are joined with AND, so each filled-in field of the query model narrows the
        /// result. A null or empty list and a blank string are treated as "no filter".
        /// </summary>
        private IQueryable<SubscriptionLogsEntity> BuildQuery(Guid applicationId, SubscriptionLogsQueryModel queryModel)
        {
            // Every query is limited to the caller's application, and the rows are not tracked by
            // the context.
            var query = _dbContext.SubscriptionLogsEntity
                       .AsNoTracking()
                       .Where(x => x.ApplicationId == applicationId);

            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                query = query.Where(x => queryModel.ListId.Contains(x.Id));
            }

            if (queryModel.SubscriptionId.HasValue)
            {
                query = query.Where(x => x.SubscriptionId == queryModel.SubscriptionId);
            }

            // Both sides are lower-cased, so this is a case-insensitive substring match, e.g.
            // "ab1" matches the code "XAB12".
            if(!string.IsNullOrWhiteSpace(queryModel.Code))
            {
                var imnToLower = queryModel.Code.ToLower();
                query = query.Where(w => w.Code.ToLower().Contains(imnToLower));
            }

            if (!string.IsNullOrWhiteSpace(queryModel.Number))
            {
                var imnToLower = queryModel.Number.ToLower();
                query = query.Where(w => w.Number.ToLower().Contains(imnToLower));
            }

            // This applies on top of the applicationId filter above, so a different value here
            // yields no rows.
            if (queryModel.ApplicationId.HasValue)
            {
                query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
            }

            // A single term matches when it appears in any one of the five text columns.
            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                var searchTerm = queryModel.FullTextSearch.ToLower();
                query = query.Where(x =>
                    x.Code.ToLower().Contains(searchTerm) ||
                    x.Name.ToLower().Contains(searchTerm) ||
                    x.Number.ToLower().Contains(searchTerm) ||
                    x.MaCu.ToLower().Contains(searchTerm) ||
                    x.MaKT.ToLower().Contains(searchTerm));
            }

            // Each term matches in any of the five columns, and the terms are joined with OR. For
            // example, ["foo","bar"] returns rows that contain either word. The block only runs
            // when there is at least one term.
            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                var predicate = PredicateBuilder.New<SubscriptionLogsEntity>();
                foreach (var lts in queryModel.ListTextSearch)
                {
                    predicate.Or(t =>
                    t.Code.ToLower().Contains(lts.ToLower()) ||
                    t.Name.ToLower().Contains(lts.ToLower()) ||
                    t.Number.ToLower().Contains(lts.ToLower()) ||
                    t.MaCu.ToLower().Contains(lts.ToLower()) ||
                    t.MaKT.ToLower().Contains(lts.ToLower()));
                }
                query = query.Where(predicate);
            }

            return query;
        }

        /// <summary>
        /// The cache key is built from the id, so repeated calls are served from the cache until
        /// SaveAsync removes that entry.
        /// </summary>
        public async Task<SubscriptionLogsEntity> FindAsync(Guid id)
        {
            return await GetOrCreateCache(id, async () =>
             {
                 return await _dbContext.SubscriptionLogsEntity
                        .FindAsync(id);
             });
        }

        public async Task<Pagination<SubscriptionLogsEntity>> GetPageAsync(Guid applicationId, SubscriptionLogsQueryModel queryModel)
        {
            // Missing paging values default to page 1 with 20 rows per page.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            var query = BuildQuery(applicationId, queryModel);

            var sortColumn = string.Empty;
            // With no sort given, or with "-LastModifiedOnDate", the newest changes come first and
            // an empty sort column is passed on. Any other Sort string is handed unchanged to
            // GetPagedAsync.
            if(string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.LastModifiedOnDate);
            }
            else
            {
                sortColumn = queryModel.Sort;
            }

            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sortColumn);
        }

        public async Task<IEnumerable<SubscriptionLogsEntity>> ListAllAsync(Guid applicationId, SubscriptionLogsQueryModel queryModel)
        {
            return await BuildQuery(applicationId, queryModel).ToListAsync();
        }

        /// <summary>
        /// Wraps the record in a one-item list for the bulk overload, which returns one entry for
        /// each input record.
        /// </summary>
        public async Task<SubscriptionLogsEntity> SaveAsync(Guid applicationId, SubscriptionLogsEntity record, Guid actorId)
        {
            return (await SaveAsync(applicationId, new List<SubscriptionLogsEntity> { record }, actorId)).FirstOrDefault() ??
                throw new ArgumentException("NotFound");
        }
        public async Task<IEnumerable<SubscriptionLogsEntity>> SaveAsync(Guid applicationId, IEnumerable<SubscriptionLogsEntity> records, Guid actorId)
        {
            // One timestamp is used for the whole call, so all records saved together share the
            // same created and modified times.
            var now = _dateTimeConverter.ConvertNowToUtc();
            var recordsList = records.ToList();

            var existItems = new Dictionary<Guid, SubscriptionLogsEntity>();
            // Only non-empty ids are looked up. The lookup goes through BuildQuery, so a record
            // stored under another application is not found here and is treated as new.
            var ids = recordsList.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();
            if (ids.Any())
            {
                existItems = (await ListAllAsync(applicationId, new SubscriptionLogsQueryModel
                {
                    ListId = ids
                })).ToDictionary(x => x.Id, x => x);
            }

            var itemsToAdd = new List<SubscriptionLogsEntity>();
            var itemsToUpdate = new List<SubscriptionLogsEntity>();
            var result = new List<SubscriptionLogsEntity>(recordsList.Count);

            foreach (var entity in recordsList)
            {
                // An empty id means a new record, so a fresh Guid is assigned before the insert.
                if (entity.Id == Guid.Empty)
                {
                    entity.Id = Guid.NewGuid();
                    entity.CreatedOnDate = now;
                    entity.ApplicationId = applicationId;
                    entity.LastModifiedOnDate = now;
                    entity.LastModifiedByUserId = actorId;
                    itemsToAdd.Add(entity);
                    result.Add(entity);
                }
                else
                {
                    // The id exists, so the incoming values are mapped onto a separate entity, and
                    // the audit fields are set on that entity before the update.
                    if (existItems.TryGetValue(entity.Id, out var item))
                    {
                        var entityToModified = entity.AutoMap<SubscriptionLogsEntity, SubscriptionLogsEntity>();

                        entityToModified.LastModifiedOnDate = now;
                        entityToModified.LastModifiedByUserId = actorId;
                        // CreatedOnDate and CreatedByUserId are kept from the stored record on update.
                        entityToModified.CreatedOnDate = item.CreatedOnDate;
                        entityToModified.CreatedByUserId = item.CreatedByUserId;
                        entityToModified.ApplicationId = applicationId;

                        itemsToUpdate.Add(entityToModified);
                        result.Add(entityToModified);
                    }
                    else
                    {
                        // The id is not empty but was not found, so the record is inserted under
                        // the id the caller supplied.
                        entity.CreatedOnDate = now;
                        entity.ApplicationId = applicationId;
                        entity.LastModifiedOnDate = now;
                        entity.LastModifiedByUserId = actorId;
                        itemsToAdd.Add(entity);
                        result.Add(entity);
                    }
                }
            }

            // Writes are sent in chunks of at most 500. For example, 1,200 new items go in three
            // batches of 500, 500 and 200. All inserts run before any update.
            for (var i = 0; i < itemsToAdd.Count; i += 500)
            {
                var batch = itemsToAdd.Skip(i).Take(500).ToList();
                Log.Information($"Inserting batch {batch.Count}");
                await _dbContext.BulkInsertAsync(batch);
            }
            for (var i = 0; i < itemsToUpdate.Count; i += 500)
            {
                var batch = itemsToUpdate.Skip(i).Take(500).ToList();
                Log.Information($"Updating batch {batch.Count}");
                await _dbContext.BulkUpdateAsync(batch);
            }

            // Runs only after both bulk writes finish, so later cache reads fetch the saved state.
            foreach (var item in result)
            {
                InvalidCache(item.Id);
            }

            return result;
        }
    }
}
