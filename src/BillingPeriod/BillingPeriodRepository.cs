/*
 * Stores, searches and deletes billing period rows that belong to an application id. Reads use the
 * EF Core context, writes use bulk insert, update and delete, and single-row lookups go through a
 * cache keyed by id. ListAllAsync and GetPageAsync share BuildQuery, and SaveAsync calls
 * ListAllAsync to load the rows it is about to overwrite. Both write paths split the input into
 * new and existing rows, stamp audit fields with the local clock and the actor, write in batches
 * of 500, and then drop the cache entry of each written id so FindAsync reloads it. DeleteAsync
 * removes the rows and then runs raw SQL that deletes matching rows from nine transaction tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EFCore.BulkExtensions;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingPeriod;

/// <summary>
/// Every public method takes an applicationId and confines reads, writes and deletes to rows of
/// that application.
/// </summary>
public sealed class BillingPeriodRepository : IBillingPeriodRepository
{
    private readonly ZalroLioDbContext _dbContext;
    private readonly DateTimeConverter _dateTimeConverter;
    private readonly ICacheService _cacheService;
    /// <summary>
    /// Cache keys are this prefix followed by the id's default Guid string, so one key maps to one
    /// row id whatever its application.
    /// </summary>
    private const string CachePrefix = "BillingPeriod-";

    public BillingPeriodRepository(
        ZalroLioDbContext dbContext,
        ICacheService cacheService,
        IConfiguration configuration)
    {
        _dbContext = dbContext;
        _cacheService = cacheService;
        // The TimeZoneId setting must name a time zone the host system knows, or the constructor
        // throws and the repository cannot be created.
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
        _dateTimeConverter = new DateTimeConverter(timeZone);
    }

    /// <summary>
    /// Returns true, so GetOrCreateCache and InvalidCache always go through the cache service.
    /// </summary>
    private bool EnableCache()
    {
        return true; 
    }

    /// <summary>
    /// Returns true, so SaveAsync rejects repeated codes within the input and codes already stored
    /// under another id.
    /// </summary>
    private bool CheckUniqueCode()
    {
        return true;
    }
    
    /// <summary>
    /// Returns false, so every name-uniqueness branch in SaveAsync is skipped.
    /// </summary>
    private bool CheckUniqueName()
    {
        return false;
    }

    /// <summary>
    /// Builds an untracked query in which every filter is optional and all present filters are
    /// ANDed together. An empty query model returns every row of the application.
    /// </summary>
    private IQueryable<BillingPeriodEntity> BuildQuery(Guid applicationId, BillingPeriodQueryModel queryModel)
    {
        var query = _dbContext.BillingPeriodEntity.AsNoTracking()
            .Where(x => x.ApplicationId == applicationId);

        // Code filter
        if (!string.IsNullOrWhiteSpace(queryModel.Code))
        {
            // Both sides are lowercased, so this is a case-insensitive substring match: input "q1"
            // matches a stored code "ABC-Q1".
            var codeToLower = queryModel.Code.ToLower();
            query = query.Where(w => w.Code.ToLower().Contains(codeToLower));
        }

        if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
        {
            var searchTerm = queryModel.FullTextSearch.ToLower();
            // The Description check guards the null case, so rows without a description can still
            // match on Name or Code.
            query = query.Where(x => x.Name.ToLower().Contains(searchTerm)
                                     || (x.Description != null && x.Description.ToLower().Contains(searchTerm))
                                     || x.Code.ToLower().Contains(searchTerm)
            );
        }

        if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
        {
            // Each term adds an OR branch, so a row passes if any term occurs in its Name or Code.
            // The combined predicate is then ANDed with the other filters.
            var predicate = PredicateBuilder.New<BillingPeriodEntity>();
            foreach (var lts in queryModel.ListTextSearch)
            {
                predicate.Or(t => t.Name.ToLower().Contains(lts.ToLower()) || t.Code.ToLower().Contains(lts.ToLower()));
            }
            query = query.Where(predicate);
        }
        
        if (queryModel.ListId != null && queryModel.ListId.Any())
        {
            // The id list is sent to the database as an IN test, so ids that do not exist simply
            // match nothing.
            query = query.Where(x => queryModel.ListId.Contains(x.Id));
        }

        if (queryModel.ApplicationId.HasValue)
        {
            // This is applied on top of the applicationId parameter, so a different value here
            // yields an empty result.
            query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
        }

        if (queryModel.ProductConfigType.HasValue)
        {
            query = query.Where(x => x.ProductConfigType == queryModel.ProductConfigType);
        }

        if (queryModel.InvoiceDate.HasValue)
        {
            // The time part is dropped, so an input of 14:30 on some day compares as that day's
            // midnight. Only stored values at exactly midnight match.
            var compareDate = queryModel.InvoiceDate.Value.Date.Add(TimeSpan.Zero);
            query = query.Where(x => x.InvoiceDate == compareDate);
        }

        if (queryModel.StartDate.HasValue)
        {
            var compareDate = queryModel.StartDate.Value.Date.Add(TimeSpan.Zero);
            query = query.Where(x => x.StartDate == compareDate);
        }

        if (queryModel.BillingDate.HasValue)
        {
            var compareDate = queryModel.BillingDate.Value.Date.Add(TimeSpan.Zero);
            query = query.Where(x => x.BillingDate == compareDate);
        }

        if (queryModel.InvoiceDate.HasValue)
        {
            var compareDate = queryModel.InvoiceDate.Value.Date.Add(TimeSpan.Zero);
            query = query.Where(x => x.InvoiceDate == compareDate);
        }

        if (queryModel.Year.HasValue)
        {
            var compareYear = queryModel.Year;
            // The year filter tests the year of InvoiceDate only, not the other dates.
            query = query.Where(x => x.InvoiceDate.Year == compareYear);
        }

        return query;
    }

    /// <summary>
    /// Applies a partial update: a field is copied only when the patch carries a value. Null or
    /// whitespace-only strings are ignored, so a patch cannot blank a text field.
    /// </summary>
    private BillingPeriodEntity PatchMapping(BillingPeriodPatchModel item, BillingPeriodEntity entity)
    {
        if (!string.IsNullOrWhiteSpace(item.Name)) entity.Name = item.Name;
        if (!string.IsNullOrWhiteSpace(item.Description)) entity.Description = item.Description;
        if (!string.IsNullOrWhiteSpace(item.InvoiceNumber)) entity.InvoiceNumber = item.InvoiceNumber;
        if (!string.IsNullOrWhiteSpace(item.JobId)) entity.JobId = item.JobId;
        if (item.Status.HasValue) entity.Status = item.Status;
        // For this derived patch type the whole metadata list is replaced with twelve entries,
        // each with a fresh Guid. RECLEN is turned into text, and CREATN uses the round-trip "O"
        // format, with null kept as null.
        if (item is BillingPeriodPatchVizadaModel vizadaItem)
        {
            entity.MetadataContentObjs = new List<MetadataValue>
            {
                new MetadataValue(Guid.NewGuid(), "CDAAIC", vizadaItem.CDAAIC),
                new MetadataValue(Guid.NewGuid(), "CDDIRE", vizadaItem.CDDIRE),
                new MetadataValue(Guid.NewGuid(), "NATADM", vizadaItem.NATADM),
                new MetadataValue(Guid.NewGuid(), "CDCURR", vizadaItem.CDCURR),
                new MetadataValue(Guid.NewGuid(), "RATCON", vizadaItem.RATCON),
                new MetadataValue(Guid.NewGuid(), "DECIMN", vizadaItem.DECIMN),
                new MetadataValue(Guid.NewGuid(), "YEAMON", vizadaItem.YEAMON),
                new MetadataValue(Guid.NewGuid(), "CDSUPP", vizadaItem.CDSUPP),
                new MetadataValue(Guid.NewGuid(), "REFEREN", vizadaItem.REFEREN),
                new MetadataValue(Guid.NewGuid(), "RECLEN", vizadaItem.RECLEN.ToString()),
                new MetadataValue(Guid.NewGuid(), "CDAAIC2", vizadaItem.CDAAIC2),
                new MetadataValue(Guid.NewGuid(), "CREATN", vizadaItem.CREATN?.ToString("O"))
            };
        }

        if (!string.IsNullOrWhiteSpace(item.Exception))
            entity.Exception = item.Exception?.Length > 1000 ? item.Exception.Substring(0, 1000) : item.Exception;
        if (item.FileId.HasValue)
            entity.FileId = item.FileId.Value;

        if (item.TotalTransaction.HasValue) entity.TotalTransaction = item.TotalTransaction.Value;
        
        if (item.AMOUNT.HasValue) entity.AMOUNT = item.AMOUNT.Value;
        if (item.AMOUNT_CALCULATE.HasValue)
        {
            entity.AMOUNT_CALCULATE = item.AMOUNT_CALCULATE.Value;
        }

        if (item.BillingDate.HasValue) entity.BillingDate = item.BillingDate.Value;
        if (item.InvoiceDate.HasValue) entity.InvoiceDate = item.InvoiceDate.Value;
        if (item.StartDate.HasValue) entity.StartDate = item.StartDate.Value;
        if (item.EndDate.HasValue) entity.EndDate = item.EndDate.Value;
        if (item.ProcessedDate.HasValue) entity.ProcessedDate = item.ProcessedDate.Value;
        return entity;
    }

    /// <summary>
    /// Uses the loader directly when caching is off; otherwise the cache service decides whether to
    /// run it.
    /// </summary>
    private async Task<BillingPeriodEntity> GetOrCreateCache(Guid id, Func<Task<BillingPeriodEntity>> func)
    {
        if (!EnableCache()) return await func.Invoke();
        var key = BuildCacheKey(id);
        return await _cacheService.GetOrCreate(key, func);
    }
    
    private void InvalidCache(Guid id)
    {
        if (!EnableCache()) return;
        var key = BuildCacheKey(id);
        _cacheService.Remove(key);
    }
    
    private string BuildCacheKey(Guid id)
    {
        return CachePrefix + id.ToString();
    }

    /// <summary>
    /// Wraps the batch overload and throws ArgumentException("NotFound") when the batch returns no
    /// entity.
    /// </summary>
    public async Task<BillingPeriodEntity> SaveAsync(Guid applicationId, BillingPeriodEntity record, Guid actorId)
    {
        var result = (await SaveAsync(applicationId, new List<BillingPeriodEntity> { record }, actorId)).FirstOrDefault();
        if (result is null)
        {
            throw new ArgumentException("NotFound");
        }
        return result;
    }

    public async Task<IEnumerable<BillingPeriodEntity>> SaveAsync(Guid applicationId, IEnumerable<BillingPeriodEntity> records, Guid actorId)
    {
        // The input is materialized once because it is enumerated many times below.
        var recordsList = records.ToList();
        
        // 1. Unique Constraint validation
        if (CheckUniqueCode())
        {
            // Rejects codes repeated within the input before any database work. Null and empty
            // codes are exempt, so codes A, A, B throw naming "A", while two records without a
            // code pass.
            var duplicateCodes = recordsList.GroupBy(x => x.Code)
                .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key))
                .Select(g => g.Key)
                .ToList();
            if (duplicateCodes.Any())
                throw new ArgumentException($"Duplicate Code(s) found in input data: {string.Join(", ", duplicateCodes)}");
        }

        if (CheckUniqueName())
        {
            var duplicateNames = recordsList.GroupBy(x => x.Name)
                .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key))
                .Select(g => g.Key)
                .ToList();
            if (duplicateNames.Any())
                throw new ArgumentException($"Duplicate Name(s) found in input data: {string.Join(", ", duplicateNames)}");
        }
        
        // These sets feed the database lookup below, which is translated to IN tests on Code and
        // Name.
        var inputCodes = recordsList.Where(x => !string.IsNullOrEmpty(x.Code)).Select(x => x.Code).ToHashSet();
        var inputNames = recordsList.Where(x => !string.IsNullOrEmpty(x.Name)).Select(x => x.Name).ToHashSet();
        
        var existingCodesInDb = new List<string>();
        var existingNamesInDb = new List<string>();
        
        if ((CheckUniqueCode() && inputCodes.Any()) || (CheckUniqueName() && inputNames.Any()))
        {
            // Only Id, Code and Name of rows in the same application are fetched, which is enough
            // to decide conflicts.
            var duplicatesInDb = await _dbContext.Set<BillingPeriodEntity>()
                .Where(x => x.ApplicationId == applicationId && 
                    ((CheckUniqueCode() && inputCodes.Any() && inputCodes.Contains(x.Code))
                     || (CheckUniqueName() && inputNames.Any() && inputNames.Contains(x.Name)))
                )
                .Select(x => new { x.Id, x.Code, x.Name })
                .ToListAsync();
                
            // ToDictionary needs each code to appear at most once among the fetched rows; a
            // repeated stored code makes it throw.
            var existingCodes = duplicatesInDb.Where(x => !string.IsNullOrEmpty(x.Code)).ToDictionary(x => x.Code, x => x.Id);
            var existingNames = duplicatesInDb.Where(x => !string.IsNullOrEmpty(x.Name)).ToDictionary(x => x.Name, x => x.Id);

            foreach (var record in recordsList)
            {
                if (CheckUniqueCode() && !string.IsNullOrEmpty(record.Code) && existingCodes.TryGetValue(record.Code, out var existingCodeId))
                {
                    // A conflict is reported when the record is new or has a different id than the
                    // stored row. A record updating itself with its own unchanged code passes.
                    if (record.Id == Guid.Empty || record.Id != existingCodeId)
                        existingCodesInDb.Add(record.Code);
                }
                if (CheckUniqueName() && !string.IsNullOrEmpty(record.Name) && existingNames.TryGetValue(record.Name, out var existingNameId))
                {
                    if (record.Id == Guid.Empty || record.Id != existingNameId)
                        existingNamesInDb.Add(record.Name);
                }
            }
        }

        // Conflicts are gathered for all records first, so one exception lists every clashing
        // code.
        if (CheckUniqueCode() && existingCodesInDb.Any())
            throw new ArgumentException($"Code(s) already exist in database: {string.Join(", ", existingCodesInDb)}");

        if (CheckUniqueName() && existingNamesInDb.Any())
            throw new ArgumentException($"Name(s) already exist in database: {string.Join(", ", existingNamesInDb)}");

        // 2. Prepare Upsert Data
        var existingRecords = new Dictionary<Guid, BillingPeriodEntity>();
        // Only records with a non-empty id can match stored rows. ListAllAsync also limits the
        // loaded rows to this application.
        var incomingIds = recordsList.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();
        if (incomingIds.Any())
        {
            var existing = await ListAllAsync(applicationId, new BillingPeriodQueryModel { ListId = incomingIds });
            existingRecords = existing.ToDictionary(x => x.Id, x => x);
        }
        
        // One local timestamp is shared by every record in the call, so all audit dates in a batch
        // are equal.
        var now = DateTime.Now;
        var itemsToAdd = new List<BillingPeriodEntity>();
        var itemsToUpdate = new List<BillingPeriodEntity>();
        var result = new List<BillingPeriodEntity>(recordsList.Count);

        foreach (var item in recordsList)
        {
            // Three cases: an empty id gets a new Guid and is inserted; an id found in the
            // application is updated; any other id is inserted under the id the caller supplied.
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
            else if (existingRecords.TryGetValue(item.Id, out var existing))
            {
                // The update writes a mapped entity built from the input, with the creation fields
                // taken from the stored row so the caller cannot change them.
                var updated = item.AutoMap<BillingPeriodEntity, BillingPeriodEntity>();
                updated.CreatedOnDate = existing.CreatedOnDate;
                updated.CreatedByUserId = existing.CreatedByUserId;
                updated.LastModifiedOnDate = now;
                updated.LastModifiedByUserId = actorId;
                updated.ApplicationId = applicationId;
                itemsToUpdate.Add(updated);
                result.Add(updated);
            }
            else
            {
                item.CreatedOnDate = now;
                item.ApplicationId = applicationId;

                item.LastModifiedOnDate = now;
                item.LastModifiedByUserId = actorId;
                itemsToAdd.Add(item);
                result.Add(item);
            }
        }

        // Inserts go in slices of 500, so 1,200 new records are written as 500, 500 and 200, each
        // in its own bulk call.
        for (int i = 0; i < itemsToAdd.Count; i += 500)
        {
            var batch = itemsToAdd.Skip(i).Take(500).ToList();
            Serilog.Log.Information($"Inserting batch {batch.Count}");
            await _dbContext.BulkInsertAsync(batch);
        }

        for (int i = 0; i < itemsToUpdate.Count; i += 500)
        {
            var batch = itemsToUpdate.Skip(i).Take(500).ToList();
            Serilog.Log.Information($"Updating batch {batch.Count}");
            await _dbContext.BulkUpdateAsync(batch);
        }
        
        // Cache entries are removed only after both bulk writes finish, so a later FindAsync loads
        // the written values.
        foreach (var item in itemsToAdd.Concat(itemsToUpdate))
        {
            InvalidCache(item.Id);
        }

        return result;
    }

    /// <summary>
    /// Wraps the batch patch overload and throws ArgumentException("NotFound") when it returns no
    /// entity.
    /// </summary>
    public async Task<BillingPeriodEntity> PatchUpdateAsync(Guid applicationId, BillingPeriodPatchModel record, Guid actorId)
    {
        var result = (await PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel> { record }, actorId)).FirstOrDefault();
        if (result is null)
        {
            throw new ArgumentException("NotFound");
        }
        return result;
    }

    /// <summary>
    /// Unlike SaveAsync, the existing rows are loaded with tracking, and the patch changes those
    /// entities in place rather than replacing them.
    /// </summary>
    public async Task<IEnumerable<BillingPeriodEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingPeriodPatchModel> records, Guid actorId)
    {
        var recordsList = records.ToList();
        var now = DateTime.Now;

        // Ids are de-duplicated, so two patches with the same id modify the same loaded instance,
        // and the later one overwrites fields set by the earlier.
        var existingIds = recordsList
            .Where(r => r.Id.HasValue && r.Id.Value != Guid.Empty)
            .Select(r => r.Id.Value)
            .Distinct()
            .ToList();

        var existingRecords = new Dictionary<Guid, BillingPeriodEntity>();
        if (existingIds.Any())
        {
            var found = await _dbContext.Set<BillingPeriodEntity>()
                .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
                .ToListAsync();
            existingRecords = found.ToDictionary(e => e.Id);
        }

        var itemsToAdd = new List<BillingPeriodEntity>();
        var itemsToUpdate = new List<BillingPeriodEntity>();
        var result = new List<BillingPeriodEntity>(recordsList.Count);

        foreach (var item in recordsList)
        {
            BillingPeriodEntity entity;
            var isNew = false;
            // A row is updated only when its id exists within this application. A non-empty id
            // found elsewhere or nowhere is inserted as a new row with that id.
            if (item.Id.HasValue && item.Id.Value != Guid.Empty && existingRecords.TryGetValue(item.Id.Value, out var existing))
            {
                entity = existing;
            }
            else
            {
                isNew = true;
                // New rows keep the supplied id or get a fresh Guid, and get creation stamps
                // before the patch values are applied.
                entity = new BillingPeriodEntity
                {
                    Id = item.Id.HasValue && item.Id.Value != Guid.Empty ? item.Id.Value : Guid.NewGuid(),
                    ApplicationId = applicationId,
                    CreatedOnDate = now,
                    CreatedByUserId = actorId
                };
            }

            entity = PatchMapping(item, entity);
            entity.LastModifiedOnDate = now;
            entity.LastModifiedByUserId = actorId;

            if (isNew)
                itemsToAdd.Add(entity);
            else
                itemsToUpdate.Add(entity);
            result.Add(entity);
        }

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

        // Invalidates every returned id, both inserted and updated.
        foreach (var item in result)
        {
            InvalidCache(item.Id);
        }

        return result;
    }

    /// <summary>
    /// Runs the same filters as GetPageAsync but with no ordering or paging, returning all matches.
    /// </summary>
    public async Task<IEnumerable<BillingPeriodEntity>> ListAllAsync(Guid applicationId, BillingPeriodQueryModel queryModel)
    {
        var query = BuildQuery(applicationId, queryModel);
        return await query.ToListAsync();
    }

    public async Task<Pagination<BillingPeriodEntity>> GetPageAsync(Guid applicationId, BillingPeriodQueryModel queryModel)
    {
        // Defaults of page size 20 and page 1 are written back into the caller's query model.
        queryModel.PageSize ??= 20;
        queryModel.CurrentPage ??= 1;
                    
        var query = BuildQuery(applicationId, queryModel);
        string orderByProperties = string.Empty;

        // With no sort, or the default "-LastModifiedOnDate", the query is ordered newest-modified
        // first and an empty order string is passed on. Any other Sort text goes to GetPagedAsync
        // unchanged.
        if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
        {
            query = query.OrderByDescending(x => x.LastModifiedOnDate);
        }
        else
        {
            orderByProperties = queryModel.Sort;
        }

        return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, orderByProperties);
    }

    public async Task<BillingPeriodEntity> FindAsync(Guid applicationId, Guid id)
    {
        // A null lookup result is passed to the cache as is. The cache key holds only the id, not
        // the application, so a cached entry is checked against applicationId before it is
        // returned.
        var result = await GetOrCreateCache(id, async () =>
        {
            var query = _dbContext.BillingPeriodEntity.AsNoTracking()
                .Where(x => x.Id == id && x.ApplicationId == applicationId);
            return await query.FirstOrDefaultAsync();
        });
        return result != null && result.ApplicationId == applicationId ? result : null;
    }

    /// <summary>
    /// Wraps the batch delete and throws ArgumentException("NotFound") when none of the id's rows
    /// are deleted.
    /// </summary>
    public async Task<BillingPeriodEntity> DeleteAsync(Guid applicationId, Guid id)
    {
        var result = (await DeleteAsync(applicationId, new List<Guid> { id })).FirstOrDefault();
        if (result == null)
        {
            throw new ArgumentException("NotFound");
        }
        return result;
    }

    public async Task<IEnumerable<BillingPeriodEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
    {
        // Ids that belong to another application or do not exist are not loaded, so they are not
        // deleted and not returned.
        var exists = await _dbContext.BillingPeriodEntity
            .Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id))
            .ToListAsync();
        if (exists == null)
        {
            throw new ArgumentException("NotFound");
        }
        
        // The billing period rows are removed before the transaction tables are cleared below.
        await _dbContext.BulkDeleteAsync(exists);

        await _dbContext.SaveChangesAsync();
        try
        {
            // Sets a 900-second command timeout on this context for the raw deletes that follow.
            _dbContext.Database.SetCommandTimeout(900);
            
            // Builds one parameter per input id, named @p0, @p1 and so on. Two ids give the
            // placeholder text "@p0,@p1", and @appId is put first in the list.
            var parameters = ids.Select((id, index) => new SqlParameter($"@p{index}", id)).ToList();
            var paramPlaceholders = string.Join(",", parameters.Select(p => p.ParameterName));
            parameters.Insert(0, new SqlParameter("@appId", applicationId));            
            
            // Each statement deletes, within the application, the rows whose BillingPeriodId is
            // among the input ids, with the base Transaction table last.
            var sql = $"DELETE FROM [TransactionVT02] WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";
            await _dbContext.Database.ExecuteSqlRawAsync(sql, parameters.ToArray());
            
            sql = $"DELETE FROM [TransactionSingtel] WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";
            await _dbContext.Database.ExecuteSqlRawAsync(sql, parameters.ToArray());
            
            sql = $"DELETE FROM [TransactionInmC] WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";
            await _dbContext.Database.ExecuteSqlRawAsync(sql, parameters.ToArray());
            
            sql = $"DELETE FROM [TransactionFee] WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";
            await _dbContext.Database.ExecuteSqlRawAsync(sql, parameters.ToArray());
            
            sql = $"DELETE FROM [TransactionVTDTB] WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";
            await _dbContext.Database.ExecuteSqlRawAsync(sql, parameters.ToArray());
            
            sql = $"DELETE FROM [TransactionKDDI] WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";
            await _dbContext.Database.ExecuteSqlRawAsync(sql, parameters.ToArray());
            
            sql = $"DELETE FROM [TransactionVizada] WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";
            await _dbContext.Database.ExecuteSqlRawAsync(sql, parameters.ToArray());
            
            sql = $"DELETE FROM [TransactionStaging] WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";
            await _dbContext.Database.ExecuteSqlRawAsync(sql, parameters.ToArray());
            
            sql = $"DELETE FROM [Transaction] WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";
            await _dbContext.Database.ExecuteSqlRawAsync(sql, parameters.ToArray());
        }
        catch (Exception e)
        {
            // Only the message is logged before rethrowing. When this path throws, the cache
            // entries below are not removed.
            Serilog.Log.Error(e.Message);
            throw;
        }
        
        // Removes the cache entries of the deleted rows, so FindAsync stops returning a cached
        // copy of them.
        foreach (var item in exists)
        {
            InvalidCache(item.Id);
        }
        return exists;
    }
}
