/*
 * Stores and reads billing promotion accounts for one application at a time, with a per-record
 * cache in front of single lookups by Id. Every query goes through BuildQuery, which always limits
 * rows to the caller's applicationId and then adds any optional filters from the query model. Save
 * and patch sort incoming records into inserts and updates, write them in bulk batches of 500, and
 * then drop the cache entry for each affected Id so the next FindAsync reloads it. Delete follows
 * the same order: remove the rows first, then clear their cache entries.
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

using static GALREVAN.Framework.Common.AutoMapperUtils;

namespace GALREVAN.ZalroLio.Business.BillingPromotionAccount;

// Repository implementing common GET/Save/Patch/Delete flows.
public sealed class BillingPromotionAccountRepository : IBillingPromotionAccountRepository
{
    private readonly ZalroLioDbContext _dbContext;
    private readonly DateTimeConverter _dateTimeConverter;
    private readonly ICacheService _cacheService;
    private const string CachePrefix = "BillingPromotionAccount-";

    public BillingPromotionAccountRepository(
            ZalroLioDbContext dbContext,
            ICacheService cacheService, IConfiguration configuration)
    {
        _dbContext = dbContext;
        _cacheService = cacheService;
        // FindSystemTimeZoneById throws if the "TimeZoneId" setting is missing or names an unknown
        // zone, so a bad configuration fails when the repository is built rather than on the first
        // save.
        var timeZoneId = configuration["TimeZoneId"];
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

        // The converter supplies the UTC "now" used for every created and modified timestamp that
        // save and patch write.
        _dateTimeConverter = new DateTimeConverter(timeZone);
    }

    private bool EnableCache()
    {
        // As written, caching is on, so GetOrCreateCache and InvalidCache always go through the
        // cache service.
        return true;
    }
    private bool CheckUniqueCode()
    {
        return false;
    }

    private bool CheckUniqueName()
    {
        return false;
    }
    // Build base query with common filters
    private IQueryable<BillingPromotionAccountEntity> BuildQuery(
        Guid applicationId,
        BillingPromotionAccountQueryModel queryModel)
    {
        // The applicationId condition is applied before any optional filter, so no combination of
        // query-model fields can return another application's rows.
        var query = _dbContext.BillingPromotionAccountEntity
            .AsNoTracking()
            .Where(x => x.ApplicationId == applicationId);

        // Full-text search on key fields
        if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
        {
            // Both the term and the columns are lowercased, which makes the match
            // case-insensitive; for example, "Gold" finds a Name of "GOLD Tier".
            var searchTerm = queryModel.FullTextSearch.ToLower();
            query = query.Where(x =>
                (x.Name.ToLower().Contains(searchTerm)) ||
                (x.PromotionName.ToLower().Contains(searchTerm)));
        }

        // Filter by text list if specified
        if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
        {
            // Each term is ORed into one predicate, so a row matches if either column contains any
            // term; for example, ["gold", "vip"] keeps rows containing either word. The whole
            // predicate is then ANDed with the other filters.
            var query1 = PredicateBuilder.New<BillingPromotionAccountEntity>();
            foreach (var lts in queryModel.ListTextSearch)
            {
                query1 = query1.Or(t => t.Name.ToLower().Contains(lts.ToLower())
                || t.PromotionName.ToLower().Contains(lts.ToLower()));
            }

            query = query.Where(query1);
        }
        // Filter by Id list if specified
        if (queryModel.ListId != null && queryModel.ListId.Any())
        {
            query = query.Where(x =>
                queryModel.ListId.Contains(x.Id));
        }

        // Filter by Unit if specified
        if (!string.IsNullOrWhiteSpace(queryModel.Unit))
        {
            query = query.Where(x => x.Unit == queryModel.Unit);
        }

        // Filter by ApplicationId if specified
        if (queryModel.ApplicationId.HasValue)
        {
            // This is applied on top of the applicationId argument, so a different value here
            // leaves the result empty instead of widening the search.
            query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
        }

        return query;
    }

    // Patch mapping
    private BillingPromotionAccountEntity PatchMapping(
        BillingPromotionAccountPatchModel item,
        BillingPromotionAccountEntity entity)
    {
        // Null or whitespace-only fields leave the stored value unchanged, so a patch cannot set
        // Name, PromotionName or Unit to an empty string.
        if (!string.IsNullOrWhiteSpace(item.Name))
        {
            entity.Name = item.Name;
        }

        if (!string.IsNullOrWhiteSpace(item.PromotionName))
        {
            entity.PromotionName = item.PromotionName;
        }

        if (!string.IsNullOrWhiteSpace(item.Unit))
        {
            entity.Unit = item.Unit;
        }

        return entity;
    }

    private async Task<BillingPromotionAccountEntity> GetOrCreateCache(
        Guid id, Func<Task<BillingPromotionAccountEntity>> func)
    {
        if (!EnableCache())
        {
            return await func.Invoke();
        }

        var key = BuildCacheKey(id);
        // The cache service builds the value with func only when the key is absent; the key
        // depends on the Id alone, not the application.
        return (await _cacheService.GetOrCreate(key, func))!;
    }

    private void InvalidCache(Guid id)
    {
        if (!EnableCache())
        {
            return;
        }

        var key = BuildCacheKey(id);
        // Save, patch and delete call this after their database writes, so a read that follows
        // cannot keep serving the old cached row.
        _cacheService.Remove(key);
    }
    private string BuildCacheKey(Guid id)
    {
        // For example, an Id of 3f2504e0-4f89-11d3-9a0c-0305e82c3301 gives the key
        // "BillingPromotionAccount-3f2504e0-4f89-11d3-9a0c-0305e82c3301".
        return CachePrefix + id.ToString();
    }

    // Save single
    public async Task<BillingPromotionAccountEntity> SaveAsync(
        Guid applicationId,
        BillingPromotionAccountEntity record,
        Guid actorId)
    {
        // Wraps the record in a one-item batch and returns the single entity the batch produces.
        var result = (await SaveAsync(applicationId, [record], actorId)).FirstOrDefault()
            ?? throw new ArgumentException("NotFound");
        return result;
    }

    // Save batch with upsert
    public async Task<IEnumerable<BillingPromotionAccountEntity>> SaveAsync(
        Guid applicationId,
        IEnumerable<BillingPromotionAccountEntity> records,
        Guid actorId)
    {
        // One timestamp is taken for the whole batch, so every record saved in this call gets the
        // same modified time.
        var now = _dateTimeConverter.ConvertNowToUtc();
        var recordsList = records.ToList();

        // Load existing entities for comparison
        var existingKeys = recordsList
            .Where(x => x.Id != Guid.Empty)
            .Select(x => x.Id)
            .ToHashSet();

        // Get all existing records for update scenario
        var existingDict = new Dictionary<Guid, BillingPromotionAccountEntity>();
        if (existingKeys.Any())
        {
            var queryModelForExisting = new BillingPromotionAccountQueryModel
            {
                ListId = existingKeys
            };
            // The lookup goes through BuildQuery, so only rows of this application are found. An
            // Id that exists only under another application falls through to the last branch
            // below.
            var existingList = await ListAllAsync(applicationId, queryModelForExisting);
            existingDict = existingList.ToDictionary(x => x.Id, x => x);
        }

        var itemsToAdd = new List<BillingPromotionAccountEntity>();
        var itemsToUpdate = new List<BillingPromotionAccountEntity>();
        var result = new List<BillingPromotionAccountEntity>(recordsList.Count);

        foreach (var model in recordsList)
        {
            // Each record takes one of three paths: an empty Id gets a new Guid and is inserted,
            // an Id found in this application is updated, and any other Id is inserted under that
            // Id.
            if (model.Id == Guid.Empty)
            {
                // New item
                model.Id = Guid.NewGuid();
                model.CreatedOnDate = now;
                model.ApplicationId = applicationId;
                model.LastModifiedOnDate = now;
                model.LastModifiedByUserId = actorId;
                itemsToAdd.Add(model);
                result.Add(model);
            }
            else if (existingDict.TryGetValue(model.Id, out var existedItem))
            {
                // Update existing
                var itemForUpdate = AutoMapperUtils.AutoMap<BillingPromotionAccountEntity, BillingPromotionAccountEntity>(model);
                itemForUpdate.LastModifiedOnDate = now;
                itemForUpdate.LastModifiedByUserId = actorId;
                itemForUpdate.ApplicationId = applicationId;
                itemForUpdate.CreatedOnDate = existedItem.CreatedOnDate;
                itemForUpdate.CreatedByUserId = existedItem.CreatedByUserId;
                itemsToUpdate.Add(itemForUpdate);
                result.Add(itemForUpdate);
            }
            else
            {
                // New item with specified Id
                model.CreatedOnDate = now;
                model.ApplicationId = applicationId;
                model.LastModifiedOnDate = now;
                model.LastModifiedByUserId = actorId;
                itemsToAdd.Add(model);
                result.Add(model);
            }
        }

        // Bulk insert new items
        for (int i = 0; i < itemsToAdd.Count; i += 500)
        {
            // Records are written in slices of 500; for example, 1200 inserts become three bulk
            // calls of 500, 500 and 200 rows.
            var batch = itemsToAdd.Skip(i).Take(500).ToList();
            Log.Information($"Inserting batch {batch.Count}");
            await _dbContext.BulkInsertAsync(batch);
        }

        // Bulk update existing items
        for (int i = 0; i < itemsToUpdate.Count; i += 500)
        {
            var batch = itemsToUpdate.Skip(i).Take(500).ToList();
            Log.Information($"Updating batch {batch.Count}");
            await _dbContext.BulkUpdateAsync(batch);
        }

        // Invalidate cache for all affected items
        foreach (var item in result)
        {
            // Each Id in the result is cleared, whether the record was inserted or updated.
            InvalidCache(item.Id);
        }

        return result;
    }


    // Patch single
    public async Task<BillingPromotionAccountEntity> PatchUpdateAsync(
        Guid applicationId,
        BillingPromotionAccountPatchModel record,
        Guid actorId)
    {
        var result = (await PatchUpdateAsync(applicationId, [record], actorId)).FirstOrDefault()
            ?? throw new ArgumentException("NotFound");
        return result;
    }

    // Patch batch
    public async Task<IEnumerable<BillingPromotionAccountEntity>> PatchUpdateAsync(
        Guid applicationId,
        IEnumerable<BillingPromotionAccountPatchModel> records,
        Guid actorId)
    {
        var recordsList = records.ToList();

        var now = _dateTimeConverter.ConvertNowToUtc();

        // Load existing entities by all Ids
        var existingIds = recordsList
            .Where(r => r.Id.HasValue && r.Id.Value != Guid.Empty)
            .Select(r => r.Id!.Value)
            .Distinct()
            .ToList();

        var existingDict = new Dictionary<Guid, BillingPromotionAccountEntity>();
        if (existingIds.Any())
        {
            // This lookup does not use BuildQuery or AsNoTracking; it filters on applicationId and
            // the Id list directly.
            existingDict = (await _dbContext.Set<BillingPromotionAccountEntity>()
                .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
                .ToListAsync())
                .ToDictionary(e => e.Id);
        }

        var itemsToAdd = new List<BillingPromotionAccountEntity>();
        var itemsToUpdate = new List<BillingPromotionAccountEntity>();
        var result = new List<BillingPromotionAccountEntity>(recordsList.Count);

        foreach (var patchModel in recordsList)
        {
            BillingPromotionAccountEntity entity;
            bool isNew = false;

            // Check if entity exists by Id
            if (patchModel.Id.HasValue && patchModel.Id.Value != Guid.Empty && existingDict.TryGetValue(patchModel.Id.Value, out var existingEntity))
            {
                entity = existingEntity;
            }
            else
            {
                // No Id provided or entity not found - create new entity
                isNew = true;
                // A patch whose Id is missing or not found in this application becomes a new row.
                // It keeps the supplied Id if there is one; for example, an unknown Id X is
                // inserted as X, and a null Id gets a new Guid.
                entity = new BillingPromotionAccountEntity
                {
                    Id = (patchModel.Id.HasValue && patchModel.Id.Value != Guid.Empty) ? patchModel.Id.Value : Guid.NewGuid(),
                    ApplicationId = applicationId,
                    CreatedOnDate = now,
                    CreatedByUserId = actorId
                };
            }

            // Apply patch
            entity = PatchMapping(patchModel, entity);
            // Modified fields are set after PatchMapping, so they are stamped even when the patch
            // changed no other field.
            entity.LastModifiedOnDate = now;
            entity.LastModifiedByUserId = actorId;

            if (isNew)
                itemsToAdd.Add(entity);
            else
                itemsToUpdate.Add(entity);

            result.Add(entity);
        }

        // Bulk insert new items
        for (int i = 0; i < itemsToAdd.Count; i += 500)
        {
            var batch = itemsToAdd.Skip(i).Take(500).ToList();
            // Patched rows are written in slices of 500, like in SaveAsync.
            await _dbContext.BulkInsertAsync(batch);
        }

        // Bulk update existing items
        for (int i = 0; i < itemsToUpdate.Count; i += 500)
        {
            var batch = itemsToUpdate.Skip(i).Take(500).ToList();
            await _dbContext.BulkUpdateAsync(batch);
        }

        // Invalidate cache for all affected items
        foreach (var item in result)
        {
            InvalidCache(item.Id);
        }

        return result;
    }

    // List all (no pagination)
    public async Task<IEnumerable<BillingPromotionAccountEntity>> ListAllAsync(
        Guid applicationId,
        BillingPromotionAccountQueryModel queryModel)
    {
        var query = BuildQuery(applicationId, queryModel);
        // No paging and no ordering are applied, so this returns every matching row.
        return await query.ToListAsync();
    }
    // Get paged
    public async Task<Pagination<BillingPromotionAccountEntity>> GetPageAsync(
        Guid applicationId,
        BillingPromotionAccountQueryModel queryModel)
    {

        // Missing paging values default to page 1 with 20 items, and they are written back onto
        // the caller's query model.
        queryModel.PageSize ??= 20;
        queryModel.CurrentPage ??= 1;

        var query = BuildQuery(applicationId, queryModel);
        var sortColumn = string.Empty;
        // With no sort given, or the default "-LastModifiedOnDate", the newest rows come first and
        // an empty sort column is passed on. Any other value is passed to GetPagedAsync unchanged.
        if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
        {
            query = query.OrderByDescending(x => x.LastModifiedOnDate);
        }
        else
        {
            sortColumn = queryModel.Sort;
        }
        return await query.GetPagedAsync(
            queryModel.CurrentPage.Value,
            queryModel.PageSize.Value,
            sortColumn);
    }

    // Find by Id
    public async Task<BillingPromotionAccountEntity?> FindAsync(
        Guid applicationId,
        Guid id)
    {
        // The cache key is built from the id alone, so the applicationId is checked again on the
        // cached result.
        var entity = await GetOrCreateCache(id, async () =>
        {
            return await _dbContext.BillingPromotionAccountEntity
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId);
        });
        // If the cached entity belongs to a different application, the result is null, as if the
        // row did not exist.
        return entity != null && entity.ApplicationId == applicationId ? entity : null;
    }


    // Delete by Id
    public async Task<BillingPromotionAccountEntity> DeleteAsync(
        Guid applicationId,
        Guid id)
    {
        // Throws "NotFound" when no row with this Id exists in the application, because the batch
        // then returns an empty list.
        var result = (await DeleteAsync(applicationId, [id])).FirstOrDefault()
            ?? throw new ArgumentException("NotFound");
        return result;
    }

    // Delete batch
    public async Task<IEnumerable<BillingPromotionAccountEntity>> DeleteAsync(
        Guid applicationId,
        IEnumerable<Guid> ids)
    {
        // need to check all items exist before deleting
        var exists = await _dbContext.BillingPromotionAccountEntity.Where(x =>
            x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();

        if (exists == null)
        {
            throw new ArgumentException("NotFound");
        }

        await _dbContext.BulkDeleteAsync(exists);

        await _dbContext.SaveChangesAsync();

        foreach (var item in exists)
        {
            // Cache entries are removed only after the delete has run, so a failed delete leaves
            // the cache as it was.
            InvalidCache(item.Id);
        }

        return exists;
    }
}
