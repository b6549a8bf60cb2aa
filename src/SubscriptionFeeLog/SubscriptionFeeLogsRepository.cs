/*
 * Reads and writes subscription fee log entities in the EF Core context, always scoped to one
 * application. BuildQuery turns a query model into a filtered, untracked IQueryable that paging
 * and full listing share. FindAsync reads single records through a cache keyed by id, and
 * SaveAsync removes the cache entry for each id it writes so those reads stay current. SaveAsync
 * splits records into inserts and updates, stamps audit fields with the current UTC time and the
 * actor, and writes them with bulk operations in batches.
 */
using EFCore.BulkExtensions;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities.Logs;
using GALREVAN.ZalroLio.Entities.Model.Logs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.DB.Extensions;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace GALREVAN.ZalroLio.Business.SubscriptionFeeLog
{
    public class SubscriptionFeeLogsRepository : ISubscriptionFeeLogsRepository
    {
        private readonly ZalroLioDbContext _dbContext;
        private readonly ICacheService _cacheService;

        private readonly DateTimeConverter _dateTimeConverter;
        /// <summary>
        /// Cache keys are this prefix plus the id, so each log record has its own entry.
        /// </summary>
        private const string CachePrefix = "SubscriptionFeeLogs-";

        public SubscriptionFeeLogsRepository(ZalroLioDbContext dbContext, ICacheService cacheService, IConfiguration configuration, TimeZoneInfo timeZoneInfo)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            _dateTimeConverter = new DateTimeConverter(timeZoneInfo);
        }

        /// <summary>
        /// Drops the cached copy of one record. SaveAsync calls this for every record it saves, so
        /// the next FindAsync reads the database again.
        /// </summary>
        private void InvalidCache(Guid id)
        {
            var cacheKey = BuildCacheKey(id);
            _cacheService.Remove(cacheKey);
        }

        private string BuildCacheKey(Guid id)
        {
            return CachePrefix + id.ToString();
        }

        /// <summary>
        /// On a cache hit the stored entity is returned. On a miss, func is run and the cache
        /// service stores its result under the same key.
        /// </summary>
        private async Task<SubscriptionFeeLogsEntity> GetOrCreateCache(Guid id, Func<Task<SubscriptionFeeLogsEntity>> func)
        {
            var key = BuildCacheKey(id);
            var cacheObj = await _cacheService.GetOrCreate(key, func);
            return cacheObj;
        }

        /// <summary>
        /// Each filter that is set narrows the query further, so they all combine with AND. Empty
        /// lists, null ids and blank strings add no filter. Results are never tracked by the
        /// context.
        /// </summary>
        private IQueryable<SubscriptionFeeLogsEntity> BuildQuery(Guid applicationId, SubscriptionFeeLogsQueryModel queryModel)
        {
            var query = _dbContext.SubscriptionFeeLogsEntity.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId);

            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                query = query.Where(x => queryModel.ListId.Contains(x.Id));
            }
            if(queryModel.SubscriptionFeeId != null)
            {
                query = query.Where(x => x.SubscriptionFeeId == queryModel.SubscriptionFeeId);
            }
            if (queryModel.SubscriptionId != null)
            {
                query = query.Where(x => x.SubscriptionId == queryModel.SubscriptionId);
            }
            // This is a case-insensitive substring match, so "fee" matches "SUB-FEE-01".
            if (!string.IsNullOrWhiteSpace(queryModel.Code))
            {
                var imnToLower = queryModel.Code.ToLower();
                query = query.Where(w => w.Code.ToLower().Contains(imnToLower));
            }
            if (queryModel.ApplicationId != null)
            {
                query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
            }
            // One term is matched against code, name or subscription name, and any of the three is
            // enough.
            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                var searchTerm = queryModel.FullTextSearch.ToLower();
                query = query.Where(x => x.Code.ToLower().Contains(searchTerm) ||
                                       x.Name.ToLower().Contains(searchTerm) ||
                                       x.SubscriptionName.ToLower().Contains(searchTerm));
            }
            // The terms are joined with OR, so a row matching any term is kept. This block only
            // runs when at least one term is present.
            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                ExpressionStarter<SubscriptionFeeLogsEntity> predicate = PredicateBuilder.New<SubscriptionFeeLogsEntity>();

                foreach (var lts in queryModel.ListTextSearch)
                {
                    // Each term is lowercased inside the expression, and a row matches if any of
                    // the three fields contains it.
                    predicate = predicate.Or(t => t.Code.ToLower().Contains(lts.ToLower()) ||
                                       t.Name.ToLower().Contains(lts.ToLower()) ||
                                       t.SubscriptionName.ToLower().Contains(lts.ToLower()));
                }
                query = query.Where(predicate);
            }


            return query;
        }

        /// <summary>
        /// Does not filter by application, and reads go through the cache, so a record can come
        /// back without a database call.
        /// </summary>
        public async Task<SubscriptionFeeLogsEntity> FindAsync(Guid id)
        {
            return await GetOrCreateCache(id, async () =>
            {
                return await _dbContext.SubscriptionFeeLogsEntity.FindAsync(id);
            });
        }


        public async Task<Pagination<SubscriptionFeeLogsEntity>> GetPageAsync(Guid applicationId, SubscriptionFeeLogsQueryModel queryModel)
        {
            // These defaults are written into the caller's query model, so a missing page size
            // becomes 20 and a missing page becomes 1.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            var query = BuildQuery(applicationId, queryModel);
            var sortString = string.Empty;
            // When there is no sort, or the sort is "+LastModifiedOnDate", the newest changes come
            // first and an empty sort string is passed on. Any other value is handed to
            // GetPagedAsync to apply.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("+LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.LastModifiedOnDate);
            }
            else
            {
                sortString = queryModel.Sort;
            }

            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sortString);
        }

        public async Task<IEnumerable<SubscriptionFeeLogsEntity>> ListAllAsync(Guid applicationId, SubscriptionFeeLogsQueryModel queryModel)
        {
            var query = BuildQuery(applicationId, queryModel);
            return await query.ToListAsync();
        }

        /// <summary>
        /// Saves one record through the batch overload and returns its saved form. It throws
        /// "NotFound" if that overload returns nothing.
        /// </summary>
        public async Task<SubscriptionFeeLogsEntity> SaveAsync(Guid applicationId, SubscriptionFeeLogsEntity record, Guid actorId)
        {
            var result = (await SaveAsync(applicationId, new List<SubscriptionFeeLogsEntity> { record }, actorId)).FirstOrDefault();
            if (result == null)
            {
                throw new ArgumentException("NotFound");
            }
            return result;
        }

        public async Task<IEnumerable<SubscriptionFeeLogsEntity>> SaveAsync(Guid applicationId, IEnumerable<SubscriptionFeeLogsEntity> records, Guid actorId)
        {
            // A single timestamp is taken, so every record in one call gets the same created and
            // modified times.
            var now = _dateTimeConverter.ConvertNowToUtc();

            var recordsList = records.ToList();
            Dictionary<Guid, SubscriptionFeeLogsEntity> oldDict = new Dictionary<Guid, SubscriptionFeeLogsEntity>();
            // Only ids that were already set can match stored rows. The hash set also removes
            // duplicate ids before the lookup.
            var listId = recordsList
                .Where(x => x.Id != Guid.Empty)
                .Select(x => x.Id)
                .ToHashSet();
            if (listId.Any())
            {
                // The lookup goes through BuildQuery, so only rows belonging to this application
                // count as existing.
                oldDict = (await ListAllAsync(applicationId, new SubscriptionFeeLogsQueryModel() { ListId = listId }))
                    .ToDictionary(x => x.Id, x => x);
            }

            List<SubscriptionFeeLogsEntity> itemsToAdd = new List<SubscriptionFeeLogsEntity>();
            List<SubscriptionFeeLogsEntity> itemsToUpdate = new List<SubscriptionFeeLogsEntity>();
            List<SubscriptionFeeLogsEntity> result = new List<SubscriptionFeeLogsEntity>(recordsList.Count);

            foreach (var item in recordsList)
            {
                // A record without an id gets a new Guid and is inserted with fresh audit stamps.
                if (item.Id == Guid.Empty)
                {
                    item.Id = Guid.NewGuid();
                    item.CreatedOnDate = now;
                    item.ApplicationId = applicationId;
                    item.LastModifiedOnDate = now;
                    item.LastModifiedByUserId = actorId;
                    itemsToAdd.Add(item);
                    result.Add(item);
                }
                else if (oldDict.TryGetValue(item.Id, out var oldItem))
                {
                    // For an existing row, the creation fields come from the stored copy and the
                    // modified fields are refreshed. The stamps are applied to the AutoMap result,
                    // and that result is what gets queued and returned.
                    var record = item.AutoMap<SubscriptionFeeLogsEntity, SubscriptionFeeLogsEntity>();
                    record.CreatedOnDate = oldItem.CreatedOnDate;
                    record.CreatedByUserId = oldItem.CreatedByUserId;
                    record.LastModifiedOnDate = now;
                    record.LastModifiedByUserId = actorId;
                    record.ApplicationId = applicationId;

                    itemsToUpdate.Add(record);
                    result.Add(record);
                }
                else
                {
                    // An id that has no stored row in this application is inserted under the id
                    // the caller supplied.
                    item.CreatedOnDate = now;
                    item.ApplicationId = applicationId;
                    item.LastModifiedOnDate = now;
                    item.LastModifiedByUserId = actorId;
                    itemsToAdd.Add(item);
                    result.Add(item);
                }
            }

            // Writes are split into chunks of this size. For 1,200 inserts, i takes the values 0,
            // 500 and 1000, giving batches of 500, 500 and 200.
            const int batchSize = 500;

            // All inserts are written before any updates, and each batch is awaited before the
            // next one starts.
            for (int i = 0; i < itemsToAdd.Count; i += batchSize)
            {
                var addBatch = itemsToAdd.Skip(i).Take(batchSize).ToList();
                Log.Information($"Inserting batch {addBatch.Count}");
                await _dbContext.BulkInsertAsync(addBatch);
            }

            for (int i = 0; i < itemsToUpdate.Count; i += batchSize)
            {
                var updateBatch = itemsToUpdate.Skip(i).Take(batchSize).ToList();
                Log.Information($"Updating batch {updateBatch.Count}");
                await _dbContext.BulkUpdateAsync(updateBatch);
            }

            // Cache entries are removed only after every batch has been written, so a failed write
            // leaves them in place.
            foreach (var res in result)
            {
                InvalidCache(res.Id);
            }

            return result;
        }
    }
}
