/*
 * Stores and queries transaction rows for one application at a time through an Entity Framework
 * context, and runs stored procedures that recompute and aggregate those rows. BuildQuery is the
 * shared filter: listing, paging, totals and the audit-field lookup in SaveAsync all start from
 * it. Writes split records into new and existing sets and stamp audit fields with a UTC "now"
 * derived from the configured time zone. They push rows through bulk insert and update in batches
 * of 500, then drop any per-id cache entries. CalculateTransaction runs a fixed chain of
 * procedures and reports progress by updating a ledger row keyed by a process id.
 */
using System.Security.Claims;
using EFCore.BulkExtensions;
using LinqKit;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Serilog;
using IConfiguration = Microsoft.Extensions.Configuration.IConfiguration;


namespace GALREVAN.ZalroLio.Business.Transaction;

/// <summary>
/// Keeps no per-call state apart from the injected services. Every method works on the same
/// DbContext and its command timeout, which several methods raise to 900 seconds for the rest of
/// the context's life.
/// </summary>
public sealed class TransactionRepository : ITransactionRepository
{
    private readonly ZalroLioDbContext _dbContext;
    /// <summary>
    /// Built once from the TimeZoneId setting; it supplies the "now" used for every audit timestamp
    /// written by SaveAsync and PatchUpdateAsync.
    /// </summary>
    private readonly DateTimeConverter _dateTimeConverter;
    private readonly ICacheService _cacheService;
    /// <summary>
    /// Cache keys are this prefix followed by the record id in the Guid's default string form.
    /// </summary>
    private const string CachePrefix = "Transaction-";

    public TransactionRepository(ICacheService cacheService, ZalroLioDbContext dbContext, IConfiguration configuration)
    {
        _dbContext = dbContext;
        _cacheService = cacheService;

        // FindSystemTimeZoneById throws when the id is unknown, so a wrong TimeZoneId setting
        // makes the repository impossible to construct.
        var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]!);
        _dateTimeConverter = new DateTimeConverter(timeZoneInfo);
    }

    /// <summary>
    /// Gate for the cache helpers; because it returns false, GetOrCreateCache just calls the loader
    /// and InvalidCache returns at once.
    /// </summary>
    private bool EnableCache()
    {
        return false;
    }

    /// <summary>
    /// Gate for the Code uniqueness checks in SaveAsync; every block guarded by it runs only when
    /// this returns true.
    /// </summary>
    private bool CheckUniqueCode()
    {
        return false;
    }

    /// <summary>
    /// Gate for the Name uniqueness checks in SaveAsync, used the same way as CheckUniqueCode.
    /// </summary>
    private bool CheckUniqueName()
    {
        return false;
    }

    /// <summary>
    /// Starts from a no-tracking query scoped to applicationId and narrows it with each filter set
    /// on queryModel. Unset filters (null, blank strings, empty lists) add nothing, and all added
    /// filters combine with AND.
    /// </summary>
    public IQueryable<TransactionEntity> BuildQuery(Guid applicationId, TransactionQueryModel queryModel)
    {
        var query = _dbContext.TransactionEntity.AsNoTracking().Where(x => x.ApplicationId == applicationId);

        if (!string.IsNullOrWhiteSpace(queryModel.Code))
        {
            // Text filters lower both sides, so matching is a case-insensitive substring test: a
            // Code filter "ab" matches "XAB12".
            var codeToLower = queryModel.Code.ToLower();
            query = query.Where(w => w.Code.ToLower().Contains(codeToLower));
        }


        if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
        {
            var searchTerm = queryModel.FullTextSearch.ToLower();
            query = query.Where(x =>
                x.Name.ToLower().Contains(searchTerm)
                || (x.Description != null && x.Description.ToLower().Contains(searchTerm))
                || x.Code.ToLower().Contains(searchTerm)
            );
        }

        if (queryModel.ListMATB != null && queryModel.ListMATB.Any())
        {
            // Uses exact, case-insensitive membership: each listed MATB is lowered and compared
            // with the lowered column.
            var matbToLower = queryModel.ListMATB.Select(x => x.ToLower()).ToList();
            query = query.Where(w => matbToLower.Contains(w.MATB.ToLower()));
        }

        if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
        {
            // Terms are OR-ed with each other and the combined predicate is AND-ed to the query,
            // so a row must contain at least one term in Name or Code. For example, the terms "a"
            // and "b" keep rows whose name or code contains either.
            var predicate = PredicateBuilder.New<TransactionEntity>();
            foreach (var lts in queryModel.ListTextSearch)
                predicate.Or(t => t.Name.ToLower().Contains(lts.ToLower()) || t.Code.ToLower().Contains(lts.ToLower()));

            query = query.Where(predicate);
        }

        if (queryModel.ListId != null && queryModel.ListId.Any())
        {
            query = query.Where(x => queryModel.ListId.Contains(x.Id));
        }


        if (queryModel.ListTransactionId != null && queryModel.ListTransactionId.Any())
        {
            query = query.Where(x => queryModel.ListTransactionId.Contains(x.TransactionId));
        }


        if (!string.IsNullOrWhiteSpace(queryModel.MATB))
        {
            var maTbToLower = queryModel.MATB.ToLower();
            query = query.Where(w => w.MATB == maTbToLower);
        }

        if (!string.IsNullOrWhiteSpace(queryModel.MAKH))
        {
            var makhToLower = queryModel.MAKH.ToLower();
            query = query.Where(w => w.MAKH.ToLower().Contains(makhToLower));
        }

        if (!string.IsNullOrWhiteSpace(queryModel.MASP))
        {
            var maspToLower = queryModel.MASP.ToLower();
            query = query.Where(w => w.MASP.ToLower().Contains(maspToLower));
        }

        if (!string.IsNullOrWhiteSpace(queryModel.MAKM))
        {
            var makmToLower = queryModel.MAKM.ToLower();
            // The MAKM filter is applied to the MACS_KM column.
            query = query.Where(w => w.MACS_KM.ToLower().Contains(makmToLower));
        }
        
        if (!string.IsNullOrWhiteSpace(queryModel.msgRef))
        {
            var mgRefToLower = queryModel.msgRef.ToLower();
            query = query.Where(w => w.MSGREF.ToLower().Contains(mgRefToLower));
        }


        if (queryModel.BillingPeriodId.HasValue)
        {
            query = query.Where(x => x.BillingPeriodId == queryModel.BillingPeriodId.Value);
        }

        // Both bounds are inclusive on NGAYGD, so setting StartTime and EndTime gives a closed
        // range.
        if (queryModel.StartTime.HasValue)
        {
            query = query.Where(x => x.NGAYGD >= queryModel.StartTime.Value);
        }

        if (queryModel.EndTime.HasValue)
        {
            query = query.Where(x => x.NGAYGD <= queryModel.EndTime.Value);
        }
        
        if (queryModel.ApplicationId.HasValue)
        {
            // This is a second condition on top of the applicationId argument, so a different
            // value here yields no rows.
            query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
        }

        if (queryModel.Month.HasValue)
        {
            // Compares only the date parts of THANG and Month, ignoring the time of day.
            query = query.Where(x => x.THANG.Value.Date == queryModel.Month.Value.Date);
            
        }


        if (queryModel.NGAYGD.HasValue)
        {
            query = query.Where(x => x.NGAYGD == queryModel.NGAYGD.Value);
        }

        if (queryModel.TransactionTypes != null && queryModel.TransactionTypes.Any())
        {
            query = query.Where(x => queryModel.TransactionTypes.Contains(x.TransactionType));
        }

        if (queryModel.InvoiceDate.HasValue)
        {
            // InvoiceDate must equal THANG exactly, including the time part.
            query = query.Where(x => x.THANG == queryModel.InvoiceDate);
        }

        // A null or empty Exception counts as "no error": true keeps only rows with text in
        // Exception, and false keeps the rest.
        if (queryModel.HasError.HasValue)
        {
            if (queryModel.HasError.Value)
            {
                // Chỉ lấy các dòng có lỗi (không null và không rỗng)
                query = query.Where(x => !string.IsNullOrEmpty(x.Exception));
            }
            else
            {
                // Chỉ lấy các dòng KHÔNG có lỗi (null hoặc rỗng)
                query = query.Where(x => string.IsNullOrEmpty(x.Exception));
            }
        }
        
        
        if (queryModel.IsSkipped.HasValue)
        {
                query = query.Where(x => x.IsSkipped == queryModel.IsSkipped.Value);
        }

        return query;
    }

    /// <summary>
    /// Copies a patch onto the entity in place and returns the same instance. Name and Description
    /// change only when the patch value is non-blank, so a patch cannot clear them, while IsSkipped
    /// is always copied.
    /// </summary>
    private TransactionEntity PatchMapping(TransactionPatchModel item, TransactionEntity entity)
    {
        if (!string.IsNullOrWhiteSpace(item.Name))
            entity.Name = item.Name;

        if (!string.IsNullOrWhiteSpace(item.Description))
            entity.Description = item.Description;
        
        
            entity.IsSkipped = item.IsSkipped;

        return entity;
    }


    #region Caching

    /// <summary>
    /// When EnableCache is false the loader runs on every call. Otherwise the cache service gets
    /// the id's key and the loader to fill a missing entry.
    /// </summary>
    private async Task<TransactionEntity?> GetOrCreateCache(Guid id, Func<Task<TransactionEntity?>> func)
    {
        // Check EnableCache
        if (!EnableCache())
            return await func();

        var key = BuildCacheKey(id);
        return await _cacheService.GetOrCreate(key, func);
    }

    /// <summary>
    /// Removes one id's cache entry after a write; does nothing when caching is off.
    /// </summary>
    private void InvalidCache(Guid id)
    {
        // Check EnableCache
        if (!EnableCache())
            return;

        var key = BuildCacheKey(id);
        _cacheService.Remove(key);
    }

    private string BuildCacheKey(Guid id)
    {
        return CachePrefix + id;
    }

    #endregion

    public async Task<TransactionEntity> SaveAsync(Guid applicationId, TransactionEntity record, Guid actorId)
    {
        // Wraps the batch overload for a single record and throws ArgumentException("NotFound") if
        // the batch returns no item.
        var result = (await SaveAsync(applicationId, new List<TransactionEntity> { record }, actorId)).FirstOrDefault();
        if (result == null)
            throw new ArgumentException("NotFound");
        return result;
    }

    /// <summary>
    /// Upserts a batch in steps: optional Code and Name uniqueness checks within the input and
    /// against the database, then classification of each record as insert or update by Id, audit
    /// stamping, and bulk writes in 500-row chunks. Results keep input order. Updated items are new
    /// mapped copies, not the objects passed in.
    /// </summary>
    public async Task<IEnumerable<TransactionEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionEntity> records, Guid actorId)
    {
        var now = _dateTimeConverter.ConvertNowToUtc();
        var recordsList = records.ToList();
        // Batches of 500 or more records raise the context's command timeout to 15 * 60 = 900
        // seconds, and the setting stays on the context for later commands.
        if (recordsList.Count >= 500)
        {
            _dbContext.Database.SetCommandTimeout(15 * 60);
        }

        if (CheckUniqueCode())
        {
            // Groups the input by Code and reports each key that appears more than once. Null and
            // empty codes are ignored, so several records without a code are allowed.
            var duplicateCodes = recordsList.GroupBy(x => x.Code).Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key)).Select(g => g.Key).ToList();

            if (duplicateCodes.Any())
                throw new ArgumentException($"Duplicate Code(s) found in input data: {string.Join(", ", duplicateCodes)}");
        }

        if (CheckUniqueName())
        {
            var duplicateNames = recordsList.GroupBy(x => x.Name).Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key)).Select(g => g.Key).ToList();

            if (duplicateNames.Any())
                throw new ArgumentException($"Duplicate Name(s) found in input data: {string.Join(", ", duplicateNames)}");
        }

        // Collects the non-empty codes and names so the database check below queries only for
        // values present in the input.
        var inputCodes = recordsList.Where(x => !string.IsNullOrEmpty(x.Code)).Select(x => x.Code).ToHashSet();
        var inputNames = recordsList.Where(x => !string.IsNullOrEmpty(x.Name)).Select(x => x.Name).ToHashSet();

        var duplicateCodesInDb = new List<string>();
        var duplicateNamesInDb = new List<string>();
        // Runs one query covering whichever checks are on; when both are on, a row matching either
        // a code or a name is loaded.
        if (CheckUniqueCode() && inputCodes.Any() || CheckUniqueName() && inputNames.Any())
        {
            var queryBuilder = _dbContext.Set<TransactionEntity>().Where(x => x.ApplicationId == applicationId);

            if (CheckUniqueCode() && inputCodes.Any())
                queryBuilder = queryBuilder.Where(x => inputCodes.Contains(x.Code));

            if (CheckUniqueName() && inputNames.Any())
            {
                if (CheckUniqueCode() && inputCodes.Any())
                    queryBuilder = queryBuilder.Where(x => inputCodes.Contains(x.Code) || inputNames.Contains(x.Name));
                else
                    queryBuilder = queryBuilder.Where(x => inputNames.Contains(x.Name));
            }

            // Projects only Id, Code and Name to keep the check query narrow.
            var projQueryBuilder = queryBuilder.Select(x => new
            {
                x.Id,
                x.Code,
                x.Name
            });

            var existingItems = await projQueryBuilder.ToListAsync();
            // ToDictionary throws on a repeated key, so this relies on existing non-empty codes
            // and names being unique within the application.
            var dictExistingCodes = existingItems.Where(x => !string.IsNullOrEmpty(x.Code)).ToDictionary(x => x.Code!, x => x.Id);
            var dictExistingNames = existingItems.Where(x => !string.IsNullOrEmpty(x.Name)).ToDictionary(x => x.Name!, x => x.Id);
            foreach (var record in recordsList)
            {
                // A database match is a conflict unless it is the same record. A record with Id X
                // and Code "C" passes if "C" belongs to X in the database, but fails if "C"
                // belongs to another Id or if the record is new.
                if (CheckUniqueCode() && !string.IsNullOrEmpty(record.Code) && dictExistingCodes.TryGetValue(record.Code, out var dbId))
                {
                    if (record.Id == Guid.Empty || record.Id != dbId)
                    {
                        duplicateCodesInDb.Add(record.Code!);
                    }
                }

                if (CheckUniqueName() && !string.IsNullOrEmpty(record.Name) && dictExistingNames.TryGetValue(record.Name, out var dbIdName))
                {
                    if (record.Id == Guid.Empty || record.Id != dbIdName)
                    {
                        duplicateNamesInDb.Add(record.Name!);
                    }
                }
            }
        }

        //Check duplicate codes in db
        if (CheckUniqueCode() && duplicateCodesInDb.Any())
            throw new ArgumentException($"Code(s) already exist in database: {string.Join(", ", duplicateCodesInDb)}");

        //Check duplicate names in db
        if (CheckUniqueName() && duplicateNamesInDb.Any())
            throw new ArgumentException($"Name(s) already exist in database: {string.Join(", ", duplicateNamesInDb)}");

        // Check for existing records in database to preserve audit fields
        var existingRecords = new Dictionary<Guid, TransactionEntity>();
        // Only records with a non-empty Id can be updates. Their stored rows are loaded through
        // ListAllAsync, which scopes them to applicationId.
        var existingIds = recordsList.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();
        if (existingIds.Any())
        {
            existingRecords = (await ListAllAsync(applicationId, new TransactionQueryModel { ListId = existingIds })).ToDictionary(x => x.Id);
        }

        var itemsToAdd = new List<TransactionEntity>();
        var itemsToUpdate = new List<TransactionEntity>();
        var result = new List<TransactionEntity>(recordsList.Count);

        foreach (var record in recordsList)
        {
            // An empty Id means insert: a fresh Guid is assigned, and the input object itself is
            // stamped and returned.
            if (record.Id == Guid.Empty)
            {
                // New record - set audit fields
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
                if (existingRecords.TryGetValue(record.Id, out var existingRecord))
                {
                    // Update existing record: preserve CreatedOnDate, update LastModifiedOnDate
                    var updatedRecord = record.AutoMap<TransactionEntity, TransactionEntity>();
                    updatedRecord.CreatedOnDate = existingRecord.CreatedOnDate;
                    updatedRecord.CreatedByUserId = existingRecord.CreatedByUserId;

                    updatedRecord.LastModifiedOnDate = now;
                    updatedRecord.LastModifiedByUserId = actorId;
                    updatedRecord.ApplicationId = applicationId;
                    itemsToUpdate.Add(updatedRecord);
                    result.Add(updatedRecord);
                }
                else
                {
                    // Record with ID but doesn't exist in DB - treat as new
                    record.CreatedOnDate = now;
                    record.ApplicationId = applicationId;
                    record.LastModifiedOnDate = now;
                    record.LastModifiedByUserId = actorId;
                    itemsToAdd.Add(record);
                    result.Add(record);
                }
            }
        }

        // Batch processing để tránh deadlock với large datasets
        const int batchSize = 500;

        // Process INSERT in batches
        for (int i = 0; i < itemsToAdd.Count; i += batchSize)
        {
            // Skip/Take slices the list into chunks of 500, so 1,200 inserts run as 500, 500 and
            // 200. All inserts finish before any update starts.
            var batch = itemsToAdd.Skip(i).Take(batchSize).ToList();
            Log.Information($"Inserting batch {batch.Count}");
            await _dbContext.BulkInsertAsync(batch);
        }

        // Process UPDATE in batches
        for (int i = 0; i < itemsToUpdate.Count; i += batchSize)
        {
            var batch = itemsToUpdate.Skip(i).Take(batchSize).ToList();
            Log.Information($"Updating batch {batch.Count}");
            // Updates are sent in chunks of the same size once every insert batch has completed.
            await _dbContext.BulkUpdateAsync(batch);
        }


        //invalidate cached data
        foreach (var item in result)
            InvalidCache(item.Id);

        // Every returned id has had its cache entry cleared before the result is handed back.
        return result;
    }

    public async Task<TransactionEntity> PatchUpdateAsync(Guid applicationId, TransactionPatchModel record, Guid actorId)
    {
        // Wraps the batch overload for a single patch and throws ArgumentException("NotFound") if
        // nothing comes back.
        var result = (await PatchUpdateAsync(applicationId, new List<TransactionPatchModel> { record }, actorId)).FirstOrDefault();
        if (result == null)
            throw new ArgumentException("NotFound");
        return result;
    }

    /// <summary>
    /// Applies partial updates and loads all targeted rows in one query. A patch whose Id is
    /// missing, empty or unknown to this application creates a new entity, keeping the given Id if
    /// there is one, with creation fields set to now and the actor. Every item gets fresh
    /// modification fields and is written in 500-row bulk batches.
    /// </summary>
    public async Task<IEnumerable<TransactionEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionPatchModel> records, Guid actorId)
    {
        var now = _dateTimeConverter.ConvertNowToUtc();
        
        var recordsList = records.ToList();
        
        // Lấy tất cả ID cần update
        var existingIds = recordsList.Where(r => r.Id.HasValue && r.Id.Value != Guid.Empty)
            .Select(r => r.Id.Value)
            .Distinct()
            .ToList();

        // Load tất cả records từ DB trong 1 query
        var existingRecords = new Dictionary<Guid, TransactionEntity>();
        if (existingIds.Any())
        {
            // This query has no AsNoTracking, so the loaded entities are tracked by the context,
            // and the patched instances are the ones returned.
            existingRecords = (await _dbContext.Set<TransactionEntity>()
                    .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
                    .ToListAsync())
                .ToDictionary(e => e.Id);
        }

        // Tách thành items to add và items to update
        var itemsToAdd = new List<TransactionEntity>();
        var itemsToUpdate = new List<TransactionEntity>();
        var result = new List<TransactionEntity>(recordsList.Count);

        foreach (var r in recordsList)
        {
            TransactionEntity item;
            bool isNew = false;

            // For example, a patch with an Id found in the database updates that row, while a
            // patch with an unknown Id inserts a new row under that Id.
            if (r.Id.HasValue && r.Id.Value != Guid.Empty && existingRecords.TryGetValue(r.Id.Value, out var existingRecord))
            {
                // Update existing
                item = existingRecord;
            }
            else
            {
                // Create new
                isNew = true;
                item = new TransactionEntity
                {
                    Id = r.Id.HasValue && r.Id.Value != Guid.Empty ? r.Id.Value : Guid.NewGuid(),
                    ApplicationId = applicationId,
                    CreatedOnDate = now,
                    CreatedByUserId = actorId
                };
            }

            item = PatchMapping(r, item);
            item.LastModifiedOnDate = now;
            item.LastModifiedByUserId = actorId;

            if (isNew)
                itemsToAdd.Add(item);
            else
                itemsToUpdate.Add(item);

            result.Add(item);
        }

        // Bulk insert/update
        const int batchSize = 500;

        for (int i = 0; i < itemsToAdd.Count; i += batchSize)
        {
            var batch = itemsToAdd.Skip(i).Take(batchSize).ToList();
            await _dbContext.BulkInsertAsync(batch);
        }

        for (int i = 0; i < itemsToUpdate.Count; i += batchSize)
        {
            var batch = itemsToUpdate.Skip(i).Take(batchSize).ToList();
            await _dbContext.BulkUpdateAsync(batch);
        }

        // Invalidate cache
        foreach (var item in result)
            InvalidCache(item.Id);

        return result;
    }


    public async Task<IEnumerable<TransactionEntity>> ListAllAsync(Guid applicationId, TransactionQueryModel queryModel)
    {
        // Materializes every row matching BuildQuery, with no paging or ordering.
        var query = BuildQuery(applicationId, queryModel);
        var result = await query.ToListAsync();

        return result;
    }


    public async Task<Pagination<TransactionEntity>> GetPageAsync(Guid applicationId, TransactionQueryModel queryModel)
    {
        // Missing paging values default to page 1 with 20 rows and are written back onto the
        // caller's queryModel.
        queryModel.PageSize ??= 20;
        queryModel.CurrentPage ??= 1;
        var query = BuildQuery(applicationId, queryModel);
        var sortKey = string.Empty;

        // A blank Sort or "-LastModifiedOnDate" orders by LastModifiedOnDate descending here and
        // passes an empty sort key. Any other Sort string is passed unchanged to GetPagedAsync.
        if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            query = query.OrderByDescending(x => x.LastModifiedOnDate);
        else
            sortKey = queryModel.Sort;

        var result = await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sortKey);
        return result;
    }

    public async Task<TransactionEntity?> FindAsync(Guid applicationId, Guid id)
    {
        // The cache key is the id alone, so the application check after loading stops an entity of
        // another application from being returned; a mismatch yields null.
        var result = await GetOrCreateCache(id, async () => { return await _dbContext.TransactionEntity.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId); });
        return result != null && result.ApplicationId == applicationId ? result : null;
    }

    public async Task<TransactionEntity> DeleteAsync(Guid applicationId, Guid id)
    {
        // Wraps the batch delete for one id and throws ArgumentException("NotFound") when that id
        // matched no row.
        var result = (await DeleteAsync(applicationId, new List<Guid> { id })).FirstOrDefault();
        if (result == null)
            throw new ArgumentException("NotFound");
        return result;
    }

    public async Task<IEnumerable<TransactionEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
    {
        // Get existing records
        var exists = await _dbContext.TransactionEntity.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();
        if (exists == null)
            throw new ArgumentException("NotFound");

        // The rows are deleted in bulk, and their cache entries are cleared before the same
        // entities are returned.
        await _dbContext.BulkDeleteAsync(exists);
        await _dbContext.SaveChangesAsync();

        //invalidate cached data
        foreach (var item in exists)
            InvalidCache(item.Id);

        return exists;
    }

    public async Task<List<TransactionGroupTotalByCustomerModel>> GetSumTotalByCustomer(Guid applicationId, DateTime date)
    {
        // Covers the calendar month before the month of date. For a date in January the range is 1
        // December of the previous year up to, but excluding, 1 January.
        var firstDayOfLastMonth = new DateTime(date.Year, date.Month, 1).AddMonths(-1);
        var firstDayOfCurrentMonth = new DateTime(date.Year, date.Month, 1);
        // Sums THANHTIEN per MATB over that range and orders customers by total, highest first.
        return await _dbContext.TransactionEntity.Where(t => t.THANG >= firstDayOfLastMonth && t.THANG < firstDayOfCurrentMonth).GroupBy(t => t.MATB).Select(g => new TransactionGroupTotalByCustomerModel
        {
            MATB = g.Key,
            TongThanhTien = g.Sum(t => t.THANHTIEN)
        }).OrderByDescending(g => g.TongThanhTien).ToListAsync();
    }

    public async Task MapTransaction(Guid applicationId, Guid? billingPeriodId, DateTime? invoiceDate)
    {
        try
        {
            _dbContext.Database.SetCommandTimeout(15 * 60);
            // Runs sp_MapTransaction with a 900-second timeout; any error is logged by message and
            // rethrown.
            await _dbContext.Database.ExecuteSqlRawAsync("EXEC [dbo].[sp_MapTransaction] {0}, {1}, {2}", applicationId, billingPeriodId, invoiceDate);
        }
        catch (Exception exception)
        {
            Log.Error(exception.Message);
            throw;
        }
    }

    /// <summary>
    /// Runs the recalculation chain for an invoice month. With a billingPeriodId it only runs
    /// ProcessTransaction and returns 1. Otherwise it runs ProcessTransaction, the billing ETL,
    /// promotion apply, promotion post-process, promotion allocation and ProcessTransaction again,
    /// in that order. When processId is given, the matching UnlockLedgers row records progress 5,
    /// 10, 15, 40, 60, 80 and 90, then 100 in finally.
    /// </summary>
    public async Task<int> CalculateTransaction(Guid applicationId, Guid? billingPeriodId, DateTime invoiceDate, Guid actorId, Guid? processId = null,  bool calculatePromotion = false)
    {
        
        try
        {
            // Progress 5 with IsProcessed 0 is written before the branch below, so it also appears
            // on the billing-period path.
            if (processId != null)
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                        UPDATE tv
                        SET 
                            tv.IsProcessed = {0},
                            tv.ProcessedPercent = {1}
                        FROM [UnlockLedgers] tv
                        WHERE tv.ProcessId = {2}", 0, 5, processId);

            if (billingPeriodId.HasValue)
            {
                // Returns early, but the finally block still runs the report ETL and sets progress
                // to 100.
                await ProcessTransaction(applicationId, billingPeriodId, invoiceDate);
                return 1;
            }

            _dbContext.Database.SetCommandTimeout(15 * 60);
            Console.WriteLine("// B0. Tính toán lại tất cả giao dịch ");

            await ProcessTransaction(applicationId, null, invoiceDate);

            if (processId != null)
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                        UPDATE tv
                        SET 
                            tv.IsProcessed = {0},
                            tv.ProcessedPercent = {1}
                        FROM [UnlockLedgers] tv
                        WHERE tv.ProcessId = {2}", 0, 10, processId);

            Console.WriteLine("// B1.Tổng hợp giao dịch thành billing transaction");

            // Runs only after the first ProcessTransaction pass, because the steps rely on the
            // previous step's database results.
            await _dbContext.Database.ExecuteSqlRawAsync("EXEC [dbo].[sp_ETLBillingTransaction] {0}, {1}", invoiceDate, applicationId);


            if (processId != null)
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                        UPDATE tv
                        SET 
                            tv.IsProcessed = {0},
                            tv.ProcessedPercent = {1}
                        FROM [UnlockLedgers] tv
                        WHERE tv.ProcessId = {2}", 0, 15, processId);

            Console.WriteLine("// B2.Tiền xử lý giao dịch ");


            await _dbContext.Database.ExecuteSqlRawAsync("EXEC [dbo].[sp_ETLPromotionApplyItem] {0}, {1}, {2}, {3}", null, invoiceDate, applicationId, 0);

            if (processId != null)
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                        UPDATE tv
                        SET 
                            tv.IsProcessed = {0},
                            tv.ProcessedPercent = {1}
                        FROM [UnlockLedgers] tv
                        WHERE tv.ProcessId = {2}", 0, 40, processId);

            Console.WriteLine("// B3. Hậu tiền xử lý gộp khuyến mại action");
            await _dbContext.Database.ExecuteSqlRawAsync("EXEC [dbo].[sp_ETLPromotionApplyItemPostProcess] {0}, {1}, {2}", invoiceDate, applicationId, 0);

            if (processId != null)
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                        UPDATE tv
                        SET 
                            tv.IsProcessed = {0},
                            tv.ProcessedPercent = {1}
                        FROM [UnlockLedgers] tv
                        WHERE tv.ProcessId = {2}", 0, 60, processId);

            Console.WriteLine("// B5. Alocate lại số tiền giảm trừ vào từng giao dịch con");
            await _dbContext.Database.ExecuteSqlRawAsync("EXEC [dbo].[sp_AlocatePromotionTransaction] {0}, {1}", invoiceDate, applicationId);

            if (processId != null)
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                        UPDATE tv
                        SET 
                            tv.IsProcessed = {0},
                            tv.ProcessedPercent = {1}
                        FROM [UnlockLedgers] tv
                        WHERE tv.ProcessId = {2}", 0, 80, processId);

            Console.WriteLine("// B6. Tính lại giao dịch ");
            await ProcessTransaction(applicationId, null, invoiceDate);


            if (processId != null)
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                        UPDATE tv
                        SET 
                            tv.IsProcessed = {0},
                            tv.ProcessedPercent = {1}
                        FROM [UnlockLedgers] tv
                        WHERE tv.ProcessId = {2}", 1, 90, processId);

            return 1;
        }
        catch (Exception e)
        {
            // The exception is printed to the console and rethrown, so callers still see the
            // failure after finally runs.
            Console.WriteLine(e);
            throw;
        }
        finally
        {
            // Builds the first and last day of the invoice month as yyyy-MM-dd strings; for a
            // February invoice date in a leap year that gives the 1st and the 29th. This runs in
            // finally after success, early return or an exception. An exception thrown here
            // replaces the one already in flight.
            var THANGStart = new DateTime(invoiceDate.Year, invoiceDate.Month, 1).ToString("yyyy-MM-dd");
            var THANGStartEnd = new DateTime(invoiceDate.Year, invoiceDate.Month, 1).AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd");
            // CALL ETL PROCEDURE FOR UPDATE REPORT
            await _dbContext.Database.ExecuteSqlRawAsync("EXEC Exec_all_ETL_procedure @Thang = {0}, @ThangKt = {1}", THANGStart, THANGStartEnd);
            // END CALL 
            if (processId != null)
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                        UPDATE tv
                        SET 
                            tv.IsProcessed = {0},
                            tv.ProcessedPercent = {1}
                        FROM [UnlockLedgers] tv
                        WHERE tv.ProcessId = {2}", 1, 100, processId);
        }
    }

    /// <summary>
    /// Runs sp_ProcessTransaction with a 900-second timeout. It then counts rows whose Exception is
    /// not null, narrowed by billing period and exact THANG when those are given, and returns that
    /// count.
    /// </summary>
    public async Task<int> ProcessTransaction(Guid applicationId, Guid? billingPeriodId, DateTime? invoiceDate)
    {
        try
        {
            _dbContext.Database.SetCommandTimeout(15 * 60);
            await _dbContext.Database.ExecuteSqlRawAsync("EXEC [dbo].[sp_ProcessTransaction] {0}, {1}, {2}", applicationId, billingPeriodId, invoiceDate);
            var query = _dbContext.TransactionEntity.AsNoTracking();

            query = query.Where(x => x.Exception != null);

            if (billingPeriodId.HasValue)
                query = query.Where(x => x.BillingPeriodId == billingPeriodId.Value);

            if (invoiceDate.HasValue)
                query = query.Where(x => x.THANG == invoiceDate.Value);

            return await query.CountAsync();
        }
        catch (Exception e)
        {
            Log.Error(e.Message);
            throw;
        }
    }

    public async Task MoveTransaction(Guid applicationId, Guid billingPeriodId)
    {
        try
        {
            _dbContext.Database.SetCommandTimeout(15 * 60);
            // Runs sp_MoveTransaction for one billing period with a 900-second timeout; errors are
            // logged by message and rethrown.
            await _dbContext.Database.ExecuteSqlRawAsync("EXEC [dbo].[sp_MoveTransaction] {0}", billingPeriodId);
        }
        catch (Exception e)
        {
            Log.Error(e.Message);
            throw;
        }
    }

    /// <summary>
    /// Lấy tổng số giao dịch cần tính toán
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="processId"></param>
    /// <param name="invoiceDate"></param>
    /// <returns></returns>
    public async Task<string> GetCalculateTransaction(Guid applicationId, Guid processId,  DateTime invoiceDate)
    {
        try
        {
            // THANG is set to the first of the invoice month at midnight, and NAM to the year as a
            // string. The result reads "processed/total", so 120 rows tagged with processId out of
            // 500 gives "120/500".
            var THANG = new DateTime(invoiceDate.Year, invoiceDate.Month, 1, 0, 0, 0);
            var NAM = invoiceDate.Year.ToString();

            var processed = await _dbContext.TransactionEntity.Where(x =>  x.ProcessId == processId && x.ApplicationId == applicationId && x.THANG == THANG && x.NAM == NAM).CountAsync();
            var total = await _dbContext.TransactionEntity.Where(x => x.ApplicationId == applicationId  && x.THANG == THANG && x.NAM == NAM).CountAsync();
            return $"{processed}/{total}";
        }
        catch (Exception e)
        {
            Log.Error(e.Message);
            throw;
        }
    }

    public async Task<TransactionSummaryTotal> SummaryTotal(Guid applicationId, TransactionQueryModel queryModel)
    {
        // Loads four columns of every matching row and aggregates them in memory. Amount is the
        // row count, Total sums TRUOCTHUE minus GIAMTRU, and ToTalVolumn sums SOLUONG. Rows (100,
        // 10) and (50, 0) give Total 140.
        var query = BuildQuery(applicationId, queryModel);
        //Lay tung dong
        var listTransactionQuery = (await
                query.Select(x => new
                    {
                        x.TransactionId,
                        x.SOLUONG,
                        x.TRUOCTHUE,
                        x.GIAMTRU
                    })
                .ToListAsync());
        return new TransactionSummaryTotal
        {
            Amount = listTransactionQuery.Count,
            Total = listTransactionQuery.Sum(x => x.TRUOCTHUE - x.GIAMTRU),
            ToTalVolumn = listTransactionQuery.Sum(x => x.SOLUONG)
        };
    }

    
    public async Task<IEnumerable<string>> CheckExistSubscriptionCodeInTransaction(Guid appId, List<string> matb)
    {
        // Opens a separate SqlConnection from the context's connection string and disposes it when
        // the query ends.
        using (SqlConnection connection = new SqlConnection(_dbContext.Database.GetConnectionString()))
        {
            // Splits the comma-joined codes back into values, trims each one and compares it
            // case-insensitively with MATB. It returns the distinct values as sent for which a
            // matching transaction exists in this application.
            string query = @"
                    DECLARE @matbList NVARCHAR(MAX) = @MatbListParameter;

                    SELECT DISTINCT s.value AS MATB
                    FROM string_split(@matbList, ',') s
                    WHERE EXISTS (
                        SELECT 1
                        FROM [Transaction] AS t
                        WHERE t.ApplicationId = @ApplicationId
                          AND LOWER(t.MATB) = LOWER(LTRIM(RTRIM(s.value)))
                    );
                ";

            // Codes are joined with commas into one parameter, so ["a1", "B2"] becomes "a1,B2". A
            // code that itself contains a comma is split into separate values.
            var matbListStr = string.Join(",", matb);
            var result = (await connection.QueryAsync<string>(query, new
            {
                MatbListParameter = matbListStr,
                ApplicationId = appId
            })).ToList();
            return result;
        }
    }
}
