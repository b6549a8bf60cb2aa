/*
 * Stores and reads billing promotion rule condition configurations in the database, always scoped
 * to one application id. The list versions of save, patch and delete work the same way: they sort
 * records into inserts and updates by checking which ids already exist, run bulk operations in
 * chunks of 500, and then evict each touched id from the per-record cache. The single-record
 * overloads wrap the list versions and throw ArgumentException("NotFound") when nothing comes
 * back. Listing and paging share one filtered no-tracking query, while FindAsync reads through the
 * cache. Audit timestamps come from a converter built from the configured time zone.
 */
using EFCore.BulkExtensions;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Serilog;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.BillingPromotionRuleConditionConfig
{
    public sealed class BillingPromotionRuleConditionConfigRepository : IBillingPromotionRuleConditionConfigRepository
    {
        private readonly ZalroLioDbContext _dbContext;
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;

        /// <summary>
        /// Prefix for per-record cache keys; BuildCacheKey appends the record id in the default
        /// Guid text form, so each entry is keyed by the id alone and not by the application.
        /// </summary>
        private const string CachePrefix = "BillingPromotionRuleConditionConfig-";

       public BillingPromotionRuleConditionConfigRepository(ZalroLioDbContext dbContext, ICacheService cacheService, IConfiguration configuration)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // The TimeZoneId setting must name a time zone known to the host;
            // FindSystemTimeZoneById throws when the value is missing or unknown, so the
            // repository cannot be built without it.
            var tzId = configuration["TimeZoneId"];
            var tz = TimeZoneInfo.FindSystemTimeZoneById(tzId);
            _dateTimeConverter = new DateTimeConverter(tz);
        }

        /// <summary>
        /// Caching switch read by GetOrCreateCache and InvalidCache; returning false would send
        /// every FindAsync straight to the database and turn cache eviction into a no-op.
        /// </summary>
        private bool EnableCache() => true;
        private bool CheckUniqueCode() => false;
        private bool CheckUniqueName() => false;

        private IQueryable<BillingPromotionRuleConditionConfigEntity> BuildQuery(Guid applicationId, BillingPromotionRuleConditionConfigQueryModel queryModel)
        {
            // Every query starts without change tracking and is limited to the caller's
            // application, so the entities returned by listing and paging are detached copies.
            var query = _dbContext.BillingPromotionRuleConditionConfigEntity
                .AsNoTracking()
                .Where(x => x.ApplicationId == applicationId);

            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                // The search term is lowercased and compared with the lowercased Name and
                // Description, which gives a case-insensitive substring match on either column.
                var searchTerm = queryModel.FullTextSearch.ToLower();
                query = query.Where(x => x.Name.ToLower().Contains(searchTerm) ||
                x.Description.ToLower().Contains(searchTerm));
            }

            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                // PredicateBuilder.New starts with no match and each term is ORed in, so for the
                // terms ["gold", "vip"] a row passes if its name or description contains either
                // word, ignoring case.
                var predicate = PredicateBuilder.New<BillingPromotionRuleConditionConfigEntity>();
                foreach (var lts in queryModel.ListTextSearch)
                {
                    predicate.Or(t => t.Name.ToLower().Contains(lts.ToLower()) ||
                    t.Description.ToLower().Contains(lts.ToLower()));
                }
                query = query.Where(predicate);
            }

            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                // Limits results to the given ids; SaveAsync relies on this filter to find which
                // incoming ids already exist.
                query = query.Where(x => queryModel.ListId.Contains(x.Id));
            }

            if (queryModel.ApplicationId.HasValue)
            {
                // An explicit ApplicationId in the query model adds a second equality filter on
                // top of the applicationId argument.
                query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
            }

            return query;
        }

        /// <summary>
        /// Copies only non-blank fields, so a patch with an empty or whitespace Name keeps the
        /// stored name, and blank values can never clear a column.
        /// </summary>
        private BillingPromotionRuleConditionConfigEntity PatchMapping(BillingPromotionRuleConditionConfigPatchModel item, BillingPromotionRuleConditionConfigEntity entity)
        {
            if (!string.IsNullOrWhiteSpace(item.Name))
            {
                entity.Name = item.Name;
            }

            if (!string.IsNullOrWhiteSpace(item.Description))
            {
                entity.Description = item.Description;
            }

            return entity;
        }

        /// <summary>
        /// Returns the cached entity for the id, or runs the loader and stores its result through
        /// the cache service when no entry exists.
        /// </summary>
        private async Task<BillingPromotionRuleConditionConfigEntity> GetOrCreateCache(Guid id, Func<Task<BillingPromotionRuleConditionConfigEntity>> func)
        {
            if (!EnableCache())
            {
                return await func.Invoke();
            }
            var key = BuildCacheKey(id);
            return await _cacheService.GetOrCreate(key, func);
        }

        private void InvalidCache(Guid id)
        {
            if (!EnableCache())
            {
                return;
            }
            var key = BuildCacheKey(id);
            _cacheService.Remove(key);
        }

        private string BuildCacheKey(Guid id)
        {
            return CachePrefix + id.ToString();
        }
        /// <summary>
        /// Wraps the list overload and throws ArgumentException("NotFound") if the list result is
        /// empty.
        /// </summary>
        public async Task<BillingPromotionRuleConditionConfigEntity> SaveAsync(Guid applicationId, BillingPromotionRuleConditionConfigEntity record, Guid actorId)
        {
            var results = await SaveAsync(applicationId, new List<BillingPromotionRuleConditionConfigEntity> { record }, actorId);

            var result = results.FirstOrDefault();
            if (result == null)
            {
                throw new ArgumentException("NotFound");
            }
            return result;
        }

        public async Task<IEnumerable<BillingPromotionRuleConditionConfigEntity>> SaveAsync(Guid applicationId, IEnumerable<BillingPromotionRuleConditionConfigEntity> records, Guid actorId)

        {
            var now = _dateTimeConverter.ConvertNowToUtc();
            var recordsList = records.ToList();

            // Find which records need updates vs inserts
            var existingRecordsDict = new Dictionary<Guid, BillingPromotionRuleConditionConfigEntity>();
            // Only non-empty ids can match stored rows, and the HashSet drops duplicate ids before
            // the lookup.
            var idsToCheck = recordsList.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();

            if (idsToCheck.Any())
            {
                // The lookup goes through ListAllAsync, so only rows belonging to this application
                // count as existing.
                existingRecordsDict = (await ListAllAsync(applicationId, new BillingPromotionRuleConditionConfigQueryModel
                {
                    ListId = idsToCheck,
                })).ToDictionary(x => x.Id, x => x);
            }

            var itemsToAdd = new List<BillingPromotionRuleConditionConfigEntity>();
            var itemsToUpdate = new List<BillingPromotionRuleConditionConfigEntity>();
            var result = new List<BillingPromotionRuleConditionConfigEntity>(recordsList.Count);

            foreach (var record in recordsList)
            {
                // An empty id means an insert: a fresh id is generated, and the application and
                // timestamps are stamped before the bulk insert.
                if (record.Id == Guid.Empty)
                {
                    // New record - generate ID and set audit fields
                    record.Id = Guid.NewGuid();
                    record.CreatedOnDate = now;
                    record.ApplicationId = applicationId;
                    record.LastModifiedOnDate = now;
                    record.LastModifiedByUserId = actorId;

                    itemsToAdd.Add(record);
                    result.Add(record);
                }
                else
                {
                    if (existingRecordsDict.TryGetValue(record.Id, out var existing))
                    {
                        // Existing record - update
                        var item = record.AutoMap<BillingPromotionRuleConditionConfigEntity, BillingPromotionRuleConditionConfigEntity>();
                        item.CreatedOnDate = existing.CreatedOnDate;
                        item.CreatedByUserId = existing.CreatedByUserId;
                        item.LastModifiedOnDate = now;
                        item.LastModifiedByUserId = actorId;

                        item.ApplicationId = applicationId;
                        itemsToUpdate.Add(item);
                        result.Add(item);
                    }
                    else
                    {
                        // Record with ID but doesn't exist - treat as new
                        record.CreatedOnDate = now;
                        // The id supplied by the caller is kept, so the row is inserted under that
                        // id rather than a generated one.
                        record.ApplicationId = applicationId;
                        record.LastModifiedOnDate = now;
                        record.LastModifiedByUserId = actorId;

                        itemsToAdd.Add(record);
                        result.Add(record);
                    }
                }
            }

            // Execute bulk operations
            for (int i = 0; i < itemsToAdd.Count; i += 500)
            {
                // Chunks of 500: for 1,234 inserts the loop runs at i = 0, 500 and 1000, giving
                // batches of 500, 500 and 234. Inserts run before updates, and an empty list sends
                // nothing.
                var batch = itemsToAdd.Skip(i).Take(500).ToList();

                Log.Information($"Inserting batch {batch.Count}");
                await _dbContext.BulkInsertAsync(batch);
            }

            for (int i = 0; i < itemsToUpdate.Count; i += 500)
            {
                var batch = itemsToUpdate.Skip(i).Take(500).ToList();

                Log.Information($"Updating batch {batch.Count}");
                await _dbContext.BulkUpdateAsync(batch);
            }

            // Invalidate cache for all processed records
            foreach (var item in result)
            {
                // Eviction comes after both bulk operations, so the next FindAsync reloads the
                // written rows rather than returning an older cached copy.
                InvalidCache(item.Id);
            }

            return result;
        }

        /// <summary>
        /// Wraps the list overload and throws ArgumentException("NotFound") if the list result is
        /// empty.
        /// </summary>
        public async Task<BillingPromotionRuleConditionConfigEntity> PatchUpdateAsync(Guid applicationId, BillingPromotionRuleConditionConfigPatchModel record, Guid actorId)
        {
            var results = await PatchUpdateAsync(applicationId, new List<BillingPromotionRuleConditionConfigPatchModel> { record }, actorId);
            var result = results.FirstOrDefault();
            if (result == null)
            {
                throw new ArgumentException("NotFound");
            }
            return result;
        }

        public async Task<IEnumerable<BillingPromotionRuleConditionConfigEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingPromotionRuleConditionConfigPatchModel> records, Guid actorId)
        {
            var recordsList = records.ToList();
            var now = _dateTimeConverter.ConvertNowToUtc();

            // Get existing records for comparison
            var existingIds = recordsList.Where(r => r.Id.HasValue && r.Id.Value != Guid.Empty)
                                        .Select(r => r.Id.Value)
                                        .Distinct()
                                        .ToList();

            var existingRecords = new Dictionary<Guid, BillingPromotionRuleConditionConfigEntity>();

            if (existingIds.Any())
            {
                // Matches only rows of this application; the patch is then applied to these loaded
                // instances themselves rather than to copies.
                existingRecords = (await _dbContext.Set<BillingPromotionRuleConditionConfigEntity>()
                                    .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
                                    .ToListAsync())
                                    .ToDictionary(e => e.Id);
            }

            var itemsToAdd = new List<BillingPromotionRuleConditionConfigEntity>();
            var itemsToUpdate = new List<BillingPromotionRuleConditionConfigEntity>();
            var result = new List<BillingPromotionRuleConditionConfigEntity>(recordsList.Count);

            foreach (var record in recordsList)
            {
                BillingPromotionRuleConditionConfigEntity entity;
                bool isNew = false;

                // Determine if this is a create or update operation
                if (record.Id != null && record.Id != Guid.Empty && existingRecords.TryGetValue(record.Id.Value, out var existing))
                {
                    // Update existing record
                    entity = existing;
                }
                else
                {
                    // Create new record
                    isNew = true;
                    // A new entity keeps a supplied non-empty id or gets a generated one. The
                    // creator and creation time are set here because PatchMapping touches only
                    // Name and Description.
                    entity = new BillingPromotionRuleConditionConfigEntity
                    {
                        Id = record.Id != null && record.Id != Guid.Empty ? record.Id.Value : Guid.NewGuid(),
                        ApplicationId = applicationId,
                        CreatedOnDate = now,
                        CreatedByUserId = actorId
                    };
                }

                // On a new entity, a blank Name or Description stays at its default, since
                // PatchMapping skips blank values.
                entity = PatchMapping(record, entity);

                // Modification stamps are set for inserts and updates alike, after the patch has
                // been applied.
                entity.LastModifiedOnDate = now;
                entity.LastModifiedByUserId = actorId;

                // Add to appropriate collection for bulk operations
                if (isNew)
                {
                    itemsToAdd.Add(entity);
                }
                else
                {
                    itemsToUpdate.Add(entity);
                }

                result.Add(entity);
            }

            // Execute bulk operations
            for (int i = 0; i < itemsToAdd.Count; i += 500)
            {
                // Uses the same 500-row chunking as SaveAsync, with all inserts sent before any
                // update.
                var batch = itemsToAdd.Skip(i).Take(500).ToList();
                await _dbContext.BulkInsertAsync(batch);
            }

            for (int i = 0; i < itemsToUpdate.Count; i += 500)
            {
                var batch = itemsToUpdate.Skip(i).Take(500).ToList();
                await _dbContext.BulkUpdateAsync(batch);
            }

            // Invalidate cache for all processed records
            foreach (var item in result)
            {
                // Evicts every patched or created id so cached reads pick up the new values.
                InvalidCache(item.Id);
            }

            return result;
        }

        public async Task<IEnumerable<BillingPromotionRuleConditionConfigEntity>> ListAllAsync(Guid applicationId, BillingPromotionRuleConditionConfigQueryModel queryModel)
        {
            // Runs the filtered query with no ordering or paging and returns every matching row.
            var result = await BuildQuery(applicationId, queryModel).ToListAsync();
            return result;
        }

        public async Task<Pagination<BillingPromotionRuleConditionConfigEntity>> GetPageAsync(Guid applicationId, BillingPromotionRuleConditionConfigQueryModel queryModel)
        {
            // Missing paging values default to page 1 with 20 rows, and these defaults are written
            // back into the caller's query model.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;
            var query = BuildQuery(applicationId, queryModel);
            var sort = string.Empty;
            // An empty sort or "-LastModifiedOnDate" is applied here as newest-first ordering, and
            // an empty sort string is passed on; any other value is handed to GetPagedAsync as
            // given.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.LastModifiedOnDate);
            }
            else
            {
                sort = queryModel.Sort;
            }
            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sort);
        }

        public async Task<BillingPromotionRuleConditionConfigEntity> FindAsync(Guid applicationId, Guid id)
        {
            // The loader filters by application, but the cache key holds only the id, so the
            // application is checked again on the returned entity; an entry stored for another
            // application yields null instead.
            var cached = await GetOrCreateCache(id, async () => await _dbContext.BillingPromotionRuleConditionConfigEntity.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId));
            return cached != null && cached.ApplicationId == applicationId ? cached : null;
        }

        public async Task<BillingPromotionRuleConditionConfigEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            // Wraps the list overload and throws ArgumentException("NotFound") when none of the
            // ids was found.
            var results = await DeleteAsync(applicationId, new List<Guid> { id });
            var result = results.FirstOrDefault();
            if (result == null)
            {
                throw new ArgumentException("NotFound");
            }
            return result;
        }

        public async Task<IEnumerable<BillingPromotionRuleConditionConfigEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Loads only rows of this application among the requested ids; ids that are not found
            // are skipped and do not appear in the returned list.
            var exists = await _dbContext.BillingPromotionRuleConditionConfigEntity.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();
            if (exists == null)
            {
                throw new ArgumentException("NotFound");
            }
            await _dbContext.BulkDeleteAsync(exists);
            await _dbContext.SaveChangesAsync();
            // Evicts each deleted id so FindAsync stops returning the removed entity from the
            // cache.
            foreach (var item in exists)
            {
                InvalidCache(item.Id);
            }
            // Returns the entities as they were loaded before the delete.
            return exists;
        }
    }
}
