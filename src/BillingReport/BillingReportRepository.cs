/*
 * Reads, pages, saves, patches and deletes billing report rows that belong to one application id,
 * using an EF Core context for reads and EFCore.BulkExtensions for writes. BuildQuery turns a
 * query model into filters that ListAllAsync, GetPageAsync and SaveAsync share. Each single-item
 * Save, PatchUpdate and Delete overload wraps its list overload. Writes go out in batches of 500,
 * after which each written id is dropped from a per-id cache that FindAsync reads through.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using EFCore.BulkExtensions;
using LinqKit;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using Serilog;
namespace GALREVAN.ZalroLio.Business.BillingReport;
public sealed class BillingReportRepository : IBillingReportRepository
{
    #region Props
    /// <summary>
    /// Shared context: SaveAsync and PatchUpdateAsync bulk-write through it, and PatchUpdateAsync
    /// mutates entities it tracks.
    /// </summary>
    private readonly ZalroLioDbContext _dbContext;
    /// <summary>
    /// Built once from the configured time zone; supplies the single timestamp that every save or
    /// patch stamps on all of its rows.
    /// </summary>
    private readonly DateTimeConverter _dateTimeConverter;
    private readonly ICacheService _cacheService;
    #endregion

    #region Const
    /// <summary>
    /// Prefixed to the id so keys from this repository stay apart from other entries in the shared
    /// cache service.
    /// </summary>
    private const string CachePrefix = "BillingReport-";
    #endregion

    #region Constructors
    public BillingReportRepository(ZalroLioDbContext dbContext, ICacheService cacheService, IConfiguration configuration)
    {
        _dbContext = dbContext;
        _cacheService = cacheService;
        // FindSystemTimeZoneById throws when TimeZoneId is missing or unknown, so a bad setting
        // fails when the repository is constructed, not when it is first used.
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
        _dateTimeConverter = new DateTimeConverter(timeZone);
    }
    #endregion

    #region Utils function
    /// <summary>
    /// Fixed switch: returning true means FindAsync always reads through the cache and every write
    /// removes the touched ids.
    /// </summary>
    private bool EnableCache()
    {
        return true;
    }

    /// <summary>
    /// Fixed switch read by SaveAsync; returning false turns off every Code uniqueness check there.
    /// </summary>
    private bool CheckUniqueCode()
    {
        return false;
    }

    /// <summary>
    /// Fixed switch read by SaveAsync; returning false turns off every Name uniqueness check there.
    /// </summary>
    private bool CheckUniqueName()
    {
        return false;
    }

    /// <summary>
    /// Each supplied filter adds another Where, so the filters combine with AND; a null or blank
    /// filter leaves the query unchanged, and AsNoTracking makes the results read-only snapshots.
    /// </summary>
    private IQueryable<BillingReportEntity> BuildQuery(Guid applicationId, BillingReportQueryModel queryModel)
    {
        var query = _dbContext.BillingReportEntity.AsNoTracking()
            .Where(x => x.ApplicationId == applicationId);

        //Search by field query
        if (!string.IsNullOrWhiteSpace(queryModel.Code))
        {
            // Both sides are lowercased, giving a case-insensitive contains: "AB" matches a stored
            // code "xab1".
            var codeToLower = queryModel.Code.ToLower();
            query = query.Where(w => w.Code.ToLower().Contains(codeToLower));
        }

        //Search full text
        if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
        {
            var searchTerm = queryModel.FullTextSearch.ToLower();
            query = query.Where(x => x.Name.ToLower().Contains(searchTerm)
                                                    || (x.Description != null && x.Description.ToLower().Contains(searchTerm))
                                                    || x.Code.ToLower().Contains(searchTerm)
                                                    );
        }
		//List search
		if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
        {
            // Each term is ORed into one predicate, so ["ab","cd"] keeps rows where any of the
            // five fields contains either term; the whole group is then ANDed with the other
            // filters.
            var predicate = PredicateBuilder.New<BillingReportEntity>();
           foreach (var lts in queryModel.ListTextSearch)
                predicate = predicate.Or(t => t.Name.ToLower().Contains(lts.ToLower())
                    || t.Code.ToLower().Contains(lts.ToLower())
                    || t.Description.ToLower().Contains(lts.ToLower())
                    || t.MaKH.ToLower().Contains(lts.ToLower())
                    || t.MaKT.ToLower().Contains(lts.ToLower())
                    );
            query = query.Where(predicate);
        }
        //List ids
        if (queryModel.ListId != null && queryModel.ListId.Any())
        {
            // SaveAsync relies on this filter to load the stored rows behind the incoming ids.
            query = query.Where(x => queryModel.ListId.Contains(x.Id));
        }

        if (queryModel.LoaiCuoc != null)
            query = query.Where(x => x.LoaiCuoc == queryModel.LoaiCuoc);

        // Month and Year match parts of Thang independently, so Month 3 alone matches March of
        // every year.
        if (queryModel.Month != null)
            query = query.Where(x => x.Thang.Month == queryModel.Month);

        if (queryModel.Year != null)
            query = query.Where(x => x.Thang.Year == queryModel.Year);

        // This is ANDed with the applicationId argument, so a different id here yields an empty
        // result.
        if (queryModel.ApplicationId != null)
            query = query.Where(x => x.ApplicationId == queryModel.ApplicationId);
        return query;
    }

    /// <summary>
    /// Copies only fields that carry a value; null or whitespace strings and null LoaiCuoc or Thang
    /// leave the stored value as it is, so a patch cannot blank a field. The entity passed in is
    /// mutated and returned.
    /// </summary>
    private BillingReportEntity PatchMapping(BillingReportPatchModel item, BillingReportEntity entity)
    {
        if (!string.IsNullOrWhiteSpace(item.Code))
        {
            entity.Code = item.Code;
        }

        if (!string.IsNullOrWhiteSpace(item.Name))
        {
            entity.Name = item.Name;
        }

        if (!string.IsNullOrWhiteSpace(item.Description))
        {
            entity.Description = item.Description;
        }

        if (!string.IsNullOrWhiteSpace(item.MaKH))
        {
            entity.MaKH = item.MaKH;
        }

        if (!string.IsNullOrWhiteSpace(item.MaKT))
        {
            entity.MaKT = item.MaKT;
        }

        if (item.LoaiCuoc.HasValue)
        {
            entity.LoaiCuoc = item.LoaiCuoc.Value;
        }

        if (item.Thang.HasValue)
        {
            entity.Thang = item.Thang.Value;
        }

        return entity;
    }

    /// <summary>
    /// Runs func directly when caching is off; otherwise the cache service serves or fills the
    /// entry under the id-only key.
    /// </summary>
    private async Task<BillingReportEntity?> GetOrCreateCache(Guid id, Func<Task<BillingReportEntity>> func)
    {
        if (!EnableCache())
            return await func.Invoke();

        var cacheKey = BuildCacheKey(id);
        return await _cacheService.GetOrCreate(cacheKey, func);
    }

    private void InvalidCache(Guid id)
    {
        if (!EnableCache())
            return;

        var cacheKey = BuildCacheKey(id);
        _cacheService.Remove(cacheKey);
    }

    /// <summary>
    /// Uses Guid's default hyphenated format, e.g.
    /// "BillingReport-3f2504e0-4f89-11d3-9a0c-0305e82c3301".
    /// </summary>
    private string BuildCacheKey(Guid id)
    {
        return CachePrefix + id;
    }

    #endregion

    #region CRUD
    public async Task<BillingReportEntity> SaveAsync(Guid applicationId, BillingReportEntity record, Guid actorId)
    {
        // Delegates to the list overload with a one-item list.
        var result = (await SaveAsync(applicationId, new List<BillingReportEntity> { record }, actorId)).FirstOrDefault();
        if (result == null)
            throw new ArgumentException("NotFound");
        return result;
    }

    /// <summary>
    /// Upserts a list: optional uniqueness checks run first and throw ArgumentException before
    /// anything is written, then each record is split into inserts or updates, written in batches,
    /// and its cache entry removed. Every returned record carries the applicationId and the
    /// modification stamp.
    /// </summary>
    public async Task<IEnumerable<BillingReportEntity>> SaveAsync(Guid applicationId, IEnumerable<BillingReportEntity> records, Guid actorId)
    {
        var now = _dateTimeConverter.ConvertNowToUtc();
        var inputRecords = records.ToList();

        #region Validate duplicate in input
        if (CheckUniqueCode())
        {
            var duplicateCodes = inputRecords
                .GroupBy(x => x.Code)
                .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key))
                .Select(g => g.Key)
                .ToList();

            if (duplicateCodes.Any())
                throw new ArgumentException($"Duplicate Code(s) found in input data: {string.Join(", ", duplicateCodes)}");
        }

        if (CheckUniqueName())
        {
            var duplicateNames = inputRecords
                .GroupBy(x => x.Name)
                .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key))
                .Select(g => g.Key)
                .ToList();

            if (duplicateNames.Any())
                throw new ArgumentException($"Duplicate Name(s) found in input data: {string.Join(", ", duplicateNames)}");
        }
        #endregion

        // Sets of non-empty codes and names from the input, used to fetch only the stored rows
        // that could clash.
        var inputCodes = inputRecords.Where(x => !string.IsNullOrEmpty(x.Code)).Select(x => x.Code).ToHashSet();
        var inputNames = inputRecords.Where(x => !string.IsNullOrEmpty(x.Name)).Select(x => x.Name).ToHashSet();

        List<string> checkDupCodeList = new List<string>();
        List<string> checkDupNameList = new List<string>();

        #region Check unique code & name

        if ((CheckUniqueCode() && inputCodes.Any()) || (CheckUniqueName() && inputNames.Any()))
        {
            var existingLiteQuery = _dbContext.Set<BillingReportEntity>()
                .Where(x => x.ApplicationId == applicationId);

            if (CheckUniqueCode() && inputCodes.Any())
            {
                existingLiteQuery = existingLiteQuery.Where(x => inputCodes.Contains(x.Code));
            }

            if (CheckUniqueName() && inputNames.Any())
            {
                if (CheckUniqueCode() && inputCodes.Any())
                    existingLiteQuery = existingLiteQuery.Where(x => inputCodes.Contains(x.Code) || inputNames.Contains(x.Name));
                else
                    existingLiteQuery = existingLiteQuery.Where(x => inputNames.Contains(x.Name));
            }

            // Only Id, Code and Name are projected, enough to tell whether a clashing row is the
            // record itself.
            var existingLite = await existingLiteQuery.Select(x => new { x.Id, x.Code, x.Name }).ToListAsync();

            var existingCodeMap = existingLite.Where(x => !string.IsNullOrEmpty(x.Code)).ToDictionary(x => x.Code, x => x.Id);
            var existingNameMap = existingLite.Where(x => !string.IsNullOrEmpty(x.Name)).ToDictionary(x => x.Name, x => x.Id);

            foreach (var record in inputRecords)
            {
                if (CheckUniqueCode() && !string.IsNullOrEmpty(record.Code) && existingCodeMap.TryGetValue(record.Code, out var codeExistingId))
                {
                    // A clash is counted unless the record is that same stored row: input Id A
                    // with code "X" against a stored row A holding "X" passes, while a stored row
                    // B holding "X" fails.
                    if (record.Id == Guid.Empty || record.Id != codeExistingId)
                        checkDupCodeList.Add(record.Code);
                }

                if (CheckUniqueName() && !string.IsNullOrEmpty(record.Name) && existingNameMap.TryGetValue(record.Name, out var nameExistingId))
                {
                    if (record.Id == Guid.Empty || record.Id != nameExistingId)
                        checkDupNameList.Add(record.Name);
                }
            }

            if (CheckUniqueCode() && checkDupCodeList.Any())
            {
                throw new ArgumentException($"Code(s) already exist in database: {string.Join(", ", checkDupCodeList)}");
            }

            if (CheckUniqueName() && checkDupNameList.Any())
            {
                throw new ArgumentException($"Name(s) already exist in database: {string.Join(", ", checkDupNameList)}");
            }
        }
        #endregion Check unique code & name

        var existingMap = new Dictionary<Guid, BillingReportEntity>();
        // Ids already set on input records; their stored rows are loaded through BuildQuery, so
        // only rows of this application are found.
        var existingIds = inputRecords.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();
        if (existingIds.Any())
        {
            var existingEntities = await ListAllAsync(applicationId, new BillingReportQueryModel { ListId = existingIds });
            existingMap = existingEntities.ToDictionary(x => x.Id, x => x);
        }

        var itemsToAdd = new List<BillingReportEntity>();
        var itemsToUpdate = new List<BillingReportEntity>();
        var result = new List<BillingReportEntity>(inputRecords.Count);

        foreach (var record in inputRecords)
        {
            // An empty Id marks a new row; a fresh Guid is assigned before insert so the returned
            // record carries its key.
            if (record.Id == Guid.Empty)
            {
                record.Id = Guid.NewGuid();
                record.CreatedOnDate = now;
                record.ApplicationId = applicationId;
                record.LastModifiedOnDate = now;
                record.LastModifiedByUserId = actorId;
                itemsToAdd.Add(record);
                result.Add(record);
            }
            else if (existingMap.TryGetValue(record.Id, out var existing))
            {
                // The record is copied rather than updated in place, so the caller's object is not
                // the one sent to the bulk update; CreatedOnDate and CreatedByUserId are kept from
                // the stored row.
                var entity = AutoMapperUtils.AutoMap<BillingReportEntity, BillingReportEntity>(record);
                // Creation fields come from the stored row, so a caller cannot overwrite them
                // through an update.
                entity.CreatedOnDate = existing.CreatedOnDate;
                entity.CreatedByUserId = existing.CreatedByUserId;
                entity.LastModifiedOnDate = now;
                entity.LastModifiedByUserId = actorId;
                entity.ApplicationId = applicationId;
                itemsToUpdate.Add(entity);
                result.Add(entity);
            }
            else
            {                 
                // A set Id with no stored row in this application is inserted under the caller's
                // Id.
                record.CreatedOnDate = now;
                record.ApplicationId = applicationId;
                record.LastModifiedOnDate = now;
                record.LastModifiedByUserId = actorId;
                itemsToAdd.Add(record);
                result.Add(record);
            }

        }

        //avoid too many records in a query
        for (int i = 0; i < itemsToAdd.Count; i += 500)
        {
            // Batches of 500: 1,203 inserts go out as 500, 500 and 203.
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

        // Removal runs after every batch is written, so a FindAsync that refills the cache
        // afterwards reads the saved state.
        foreach (var record in result)
        {
            InvalidCache(record.Id);
        }

        return result;
    }

    public async Task<BillingReportEntity> PatchUpdateAsync(Guid applicationId, BillingReportPatchModel record, Guid actorId)
    {
        // Delegates to the list overload with a one-item list.
        var result = (await PatchUpdateAsync(applicationId, new List<BillingReportPatchModel> { record }, actorId)).FirstOrDefault();
        if (result == null)
            throw new ArgumentException("NotFound");
        return result;
    }

    /// <summary>
    /// Applies partial updates: stored rows are loaded tracked and patched in place, while ids that
    /// are absent or not found start a new entity holding only the patched fields plus creation
    /// stamps. If an input Id repeats, the same instance is patched again, so later values win.
    /// </summary>
    public async Task<IEnumerable<BillingReportEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingReportPatchModel> records, Guid actorId)
    {
        var recordsList = records.ToList();
        var now = _dateTimeConverter.ConvertNowToUtc();

        var existingIds = recordsList.Where(r => r.Id.HasValue && r.Id.Value != Guid.Empty)
                                     .Select(r => r.Id!.Value).Distinct().ToList();

        var existingEntitiesMap = new Dictionary<Guid, BillingReportEntity>();
        if (existingIds.Any())
        {
            // Filtering by applicationId keeps a patch from reaching another application's row;
            // such an id is treated as new instead.
            existingEntitiesMap = await _dbContext.Set<BillingReportEntity>()
                .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
                .ToDictionaryAsync(e => e.Id);
        }

        var itemsToAdd = new List<BillingReportEntity>();
        var itemsToUpdate = new List<BillingReportEntity>();
        var result = new List<BillingReportEntity>(recordsList.Count);


        foreach (var record in recordsList)
        {
            BillingReportEntity entity;
            bool isNew = false;
            if (record.Id.HasValue && record.Id.Value != Guid.Empty && existingEntitiesMap.TryGetValue(record.Id.Value, out var existing))
            {
                entity = existing;
            }
            else
            {
                isNew = true;
                entity = new BillingReportEntity
                {
                    Id = record.Id.HasValue && record.Id.Value != Guid.Empty ? record.Id.Value : Guid.NewGuid(),
                    ApplicationId = applicationId,
                    CreatedOnDate = now,
                    CreatedByUserId = actorId
                };
            }

            entity = PatchMapping(record, entity);
            entity.LastModifiedOnDate = now;
            entity.LastModifiedByUserId = actorId;

            if (isNew) itemsToAdd.Add(entity);
            else itemsToUpdate.Add(entity);

            result.Add(entity);
        }


        // Same 500-row batching as SaveAsync.
        for (int i = 0; i < itemsToAdd.Count; i += 500)
        {
            var batch = itemsToAdd.Skip(i).Take(500).ToList();
            await _dbContext.BulkInsertAsync(batch);
        }
        for (int i = 0; i < itemsToUpdate.Count; i += 500)
        {
            var batch = itemsToUpdate.Skip(i).Take(500).ToList();
            await _dbContext.BulkUpdateAsync(batch);
        }

        // Runs after both write loops, so no stale cached copy outlives the write.
        foreach (var savedRecord in result)
        {
            InvalidCache(savedRecord.Id);
        }

        return result;
    }

    /// <summary>
    /// Returns every matching row without paging or ordering.
    /// </summary>
    public async Task<IEnumerable<BillingReportEntity>> ListAllAsync(Guid applicationId, BillingReportQueryModel queryModel)
    {
        var query = BuildQuery(applicationId, queryModel);
        return await query.ToListAsync();
    }

    /// <summary>
    /// Null page settings default to page 1 of 20 and are written back into queryModel, which the
    /// caller can see afterwards.
    /// </summary>
    public async Task<Pagination<BillingReportEntity>> GetPageAsync(Guid applicationId, BillingReportQueryModel queryModel)
    {
        queryModel.PageSize ??= 20;
        queryModel.CurrentPage ??= 1;

        var query = BuildQuery(applicationId, queryModel);

        var orderBy = string.Empty;
        // With no sort or the default "-LastModifiedOnDate", newest rows come first and an empty
        // orderBy is passed on; any other Sort string goes to GetPagedAsync unchanged.
        if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
        {
            query = query.OrderByDescending(x => x.LastModifiedOnDate);
        }
        else
        {
            orderBy = queryModel.Sort;
        }
        return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, orderBy);
    }

    public async Task<BillingReportEntity> FindAsync(Guid applicationId, Guid id)
    {
        // The cache key holds only the id, so a cached row is checked against applicationId before
        // it is returned.
        var record = await GetOrCreateCache(id, async () =>
        {
            // The loader also filters by applicationId, so a cache miss never loads another
            // application's row.
            return await _dbContext.BillingReportEntity.AsNoTracking()
                                    .FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId);
        });
        if (record != null && record.ApplicationId != applicationId)
            record = null;
        return record!;
    }

    public async Task<BillingReportEntity> DeleteAsync(Guid applicationId, Guid id)
    {
        // Throws NotFound when the id matched no row of this application.
        var result = (await DeleteAsync(applicationId, new List<Guid> { id })).FirstOrDefault();
        if (result == null)
            throw new ArgumentException("NotFound");
        return result;
    }

    public async Task<IEnumerable<BillingReportEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
    {
        // Ids that match no row of this application are skipped without error; only rows that were
        // found are deleted and returned.
        var exists = await _dbContext.BillingReportEntity.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();
        if (exists == null)
            throw new ArgumentException("NotFound");
        await _dbContext.BulkDeleteAsync(exists);
        await _dbContext.SaveChangesAsync();
        // Cache entries are removed only after the delete is written, so FindAsync cannot serve a
        // deleted row from the cache.
        foreach (var record in exists)
        {
            InvalidCache(record.Id);
        }
        return exists;
    }
    #endregion

}
