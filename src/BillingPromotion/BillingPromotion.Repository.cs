/*
 * Stores and reads billing promotions, always filtered by application id. Saves split the input
 * into inserts and updates by whether its Id already exists under the application, then write them
 * with bulk calls in batches of 500. Every write removes the cache entry of each affected id.
 * FindAsync reads through that cache, whose key holds only the id, so it rechecks the application.
 * ETLBillingTransaction hands the monthly summing to a stored procedure.
 */
using EFCore.BulkExtensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

using Serilog;

using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.Business.Promotion;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingPromotion;

// Repository implementing common GET/Save/Patch/Delete flows, plus the billing-transaction ETL.
public sealed class BillingPromotionRepository : IBillingPromotionRepository
{
    private readonly ZalroLioDbContext _dbContext;
    private readonly DateTimeConverter _dateTimeConverter;
    private readonly ICacheService _cacheService;
    private const string CachePrefix = "BillingPromotion-";

    public BillingPromotionRepository(
            ZalroLioDbContext dbContext,
            ICacheService cacheService, IConfiguration configuration)
    {
        _dbContext = dbContext;
        _cacheService = cacheService;
        // FindSystemTimeZoneById throws when TimeZoneId is missing or unknown, so a bad setting
        // fails when the repository is constructed.
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);

        _dateTimeConverter = new DateTimeConverter(timeZone);
    }

    // Build base query with common filters
    private IQueryable<BillingPromotionEntity> BuildQuery(
        Guid applicationId,
        BillingPromotionQueryModel queryModel)
    {
        // The rows are read without change tracking, so edits to returned entities reach the
        // database only through the explicit bulk calls below.
        var query = _dbContext.BillingPromotionEntity
            .AsNoTracking()
            .Where(x => x.ApplicationId == applicationId);

        // Full-text search on key fields
        if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
        {
            // Both the term and the columns are lowercased, so the substring test ignores case;
            // for example "ab" matches the code "xABy".
            var searchTerm = queryModel.FullTextSearch.ToLower();
            query = query.Where(x =>
                (x.Code.ToLower().Contains(searchTerm)) ||
                (x.Name.ToLower().Contains(searchTerm)));
        }

        // Filter by Id list if specified
        if (queryModel.ListId != null && queryModel.ListId.Any())
        {
            // An empty ListId is skipped by the check above, so it applies no filter and returns
            // every row of the application.
            query = query.Where(x =>
                queryModel.ListId.Contains(x.Id));
        }

        return query;
    }

    // Patch mapping
    private BillingPromotionEntity PatchMapping(
        BillingPromotionPatchModel item,
        BillingPromotionEntity entity)
    {
        // A blank or whitespace value means "leave unchanged", so a patch cannot clear Code or
        // Name.
        if (!string.IsNullOrWhiteSpace(item.Code))
        {
            entity.Code = item.Code;
        }

        if (!string.IsNullOrWhiteSpace(item.Name))
        {
            entity.Name = item.Name;
        }

        return entity;
    }

    private async Task<BillingPromotionEntity> GetOrCreateCache(
        Guid id, Func<Task<BillingPromotionEntity>> func)
    {
        // The key holds only the id, not the application, which is why FindAsync checks
        // ApplicationId on what comes back.
        var key = BuildCacheKey(id);
        return await _cacheService.GetOrCreate(key, func);
    }

    private void InvalidCache(Guid id)
    {
        var key = BuildCacheKey(id);
        _cacheService.Remove(key);
    }

    private string BuildCacheKey(Guid id)
    {
        return CachePrefix + id.ToString();
    }

    // Save single
    public async Task<BillingPromotionEntity> SaveAsync(
        Guid applicationId,
        BillingPromotionEntity record,
        Guid actorId)
    {
        var result = (await SaveAsync(applicationId, [record], actorId)).FirstOrDefault()
            ?? throw new ArgumentException("NotFound");
        return result;
    }

    // Save batch with upsert
    public async Task<IEnumerable<BillingPromotionEntity>> SaveAsync(
        Guid applicationId,
        IEnumerable<BillingPromotionEntity> records,
        Guid actorId)
    {
        // One timestamp is used for every record in the batch, so a whole save shares the same
        // LastModifiedOnDate.
        var now = _dateTimeConverter.ConvertNowToUtc();
        var recordsList = records.ToList();

        // Get all existing records for update scenario
        var existingKeys = recordsList
            .Where(x => x.Id != Guid.Empty)
            .Select(x => x.Id)
            .ToHashSet();
        var existingDict = new Dictionary<Guid, BillingPromotionEntity>();
        // A non-empty Id is looked up only within this application. When it is not found there,
        // the record is inserted with that same Id.
        if (existingKeys.Any())
        {
            var existingList = await ListAllAsync(applicationId, new BillingPromotionQueryModel { ListId = existingKeys });
            existingDict = existingList.ToDictionary(x => x.Id, x => x);
        }

        var itemsToAdd = new List<BillingPromotionEntity>();
        var itemsToUpdate = new List<BillingPromotionEntity>();
        var result = new List<BillingPromotionEntity>(recordsList.Count);

        foreach (var model in recordsList)
        {
            model.ApplicationId = applicationId;
            model.LastModifiedOnDate = now;
            model.LastModifiedByUserId = actorId;
            // For example, with A (a stored Id) and B (Guid.Empty), A is updated and keeps its
            // stored creation fields, while B gets a new Id and is inserted. The input is not
            // deduplicated, so two records with the same Id land in the same list.
            if (existingDict.TryGetValue(model.Id, out var existedItem))
            {
                // Update existing, keeping the creation audit fields of the stored row
                model.CreatedOnDate = existedItem.CreatedOnDate;
                model.CreatedByUserId = existedItem.CreatedByUserId;
                itemsToUpdate.Add(model);
            }
            else
            {
                // New item, with the given Id or a new one
                if (model.Id == Guid.Empty) model.Id = Guid.NewGuid();
                model.CreatedOnDate = now;
                model.CreatedByUserId = actorId;
                itemsToAdd.Add(model);
            }
            result.Add(model);
        }

        // Bulk insert new items
        for (int i = 0; i < itemsToAdd.Count; i += 500)
        {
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
            InvalidCache(item.Id);
        }

        return result;
    }

    // Patch single
    public async Task<BillingPromotionEntity> PatchUpdateAsync(
        Guid applicationId,
        BillingPromotionPatchModel record,
        Guid actorId)
    {
        // Unlike the single SaveAsync and DeleteAsync, this returns null when the id is absent or
        // not found.
        return (await PatchUpdateAsync(applicationId, [record], actorId)).FirstOrDefault();
    }

    // Patch batch; ids not found in this application are left out of the result
    public async Task<IEnumerable<BillingPromotionEntity>> PatchUpdateAsync(
        Guid applicationId,
        IEnumerable<BillingPromotionPatchModel> records,
        Guid actorId)
    {
        var recordsList = records.ToList();
        var now = _dateTimeConverter.ConvertNowToUtc();

        var existingIds = recordsList
            .Where(r => r.Id.HasValue)
            .Select(r => r.Id!.Value)
            .ToList();
        // Only patches that carry an Id are looked up, and only rows of this application are
        // loaded.
        var existingDict = await _dbContext.BillingPromotionEntity
            .AsNoTracking()
            .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id);

        var result = new List<BillingPromotionEntity>(recordsList.Count);
        foreach (var patchModel in recordsList)
        {
            if (!patchModel.Id.HasValue || !existingDict.TryGetValue(patchModel.Id.Value, out var entity)) continue;

            // Apply patch
            entity = PatchMapping(patchModel, entity);
            entity.LastModifiedOnDate = now;
            entity.LastModifiedByUserId = actorId;
            result.Add(entity);
        }

        // Bulk update patched items
        for (int i = 0; i < result.Count; i += 500)
        {
            var batch = result.Skip(i).Take(500).ToList();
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
    public async Task<IEnumerable<BillingPromotionEntity>> ListAllAsync(
        Guid applicationId,
        BillingPromotionQueryModel queryModel)
    {
        var query = BuildQuery(applicationId, queryModel);
        return await query.ToListAsync();
    }

    // Get paged
    public async Task<Pagination<BillingPromotionEntity>> GetPageAsync(
        Guid applicationId,
        BillingPromotionQueryModel queryModel)
    {
        // The defaults, page size 20 and page 1, are written back into the caller's query model.
        queryModel.PageSize ??= 20;
        queryModel.CurrentPage ??= 1;

        var sort = string.IsNullOrWhiteSpace(queryModel.Sort) ? "-LastModifiedOnDate" : queryModel.Sort;
        return await BuildQuery(applicationId, queryModel).GetPagedAsync(
            queryModel.CurrentPage.Value,
            queryModel.PageSize.Value,
            sort);
    }

    // Find by Id, through the cache
    public async Task<BillingPromotionEntity> FindAsync(
        Guid applicationId,
        Guid id)
    {
        // A cached row from another application with the same id is returned as null.
        var cached = await GetOrCreateCache(id, async () =>
        {
            return await FindDetailAsync(applicationId, id);
        });
        return cached != null && cached.ApplicationId == applicationId ? cached : null;
    }

    // Find by Id, read from the database
    public async Task<BillingPromotionEntity> FindDetailAsync(
        Guid applicationId,
        Guid id)
    {
        return await _dbContext.BillingPromotionEntity
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId);
    }

    // Delete by Id
    public async Task<BillingPromotionEntity> DeleteAsync(
        Guid applicationId,
        Guid id)
    {
        // Throws ArgumentException("NotFound") when the id does not exist in this application.
        var result = (await DeleteAsync(applicationId, [id])).FirstOrDefault()
            ?? throw new ArgumentException("NotFound");
        return result;
    }

    // Delete batch; ids not found in this application are skipped
    public async Task<IEnumerable<BillingPromotionEntity>> DeleteAsync(
        Guid applicationId,
        IEnumerable<Guid> ids)
    {
        // The rows are loaded first, so the method can return exactly what it deletes and
        // invalidate the cache for those ids.
        var exists = await _dbContext.BillingPromotionEntity.Where(x =>
            x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();

        await _dbContext.BulkDeleteAsync(exists);

        foreach (var item in exists)
        {
            InvalidCache(item.Id);
        }

        return exists;
    }

    // Step B1 of the monthly calculation (TransactionRepository.CalculateTransaction): sums the
    // transactions of the invoice month into billing transactions. SQL Server only.
    public async Task ETLBillingTransaction(Guid applicationId, DateTime invoiceDate)
    {
        // ExecuteSqlRawAsync passes {0} and {1} as parameters, in this order: invoiceDate, then
        // applicationId.
        await _dbContext.Database.ExecuteSqlRawAsync("EXEC [dbo].[sp_ETLBillingTransaction] {0}, {1}", invoiceDate, applicationId);
    }
}
