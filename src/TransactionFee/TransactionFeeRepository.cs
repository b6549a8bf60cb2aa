/*
 * Stores and reads transaction fee rows in one database through Entity Framework Core, with every
 * read and write scoped to an application id. Reads go through BuildQuery, which turns a query
 * model into a composable filter; ListAllAsync, GetPageAsync and GetPageDetailsAsync build on it,
 * and SaveAsync reuses ListAllAsync to find stored rows. SaveAsync and PatchUpdateAsync sort
 * incoming records into inserts and updates, then write them through bulk extensions in batches of
 * 500 and drop each saved id from the cache. The remaining methods run raw SQL: one runs a stored
 * procedure and then copies prices from Transaction rows, and one deletes a billing period's
 * Transaction and TransactionFee rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EFCore.BulkExtensions;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using Serilog;
using GALREVAN.ZalroLio.Business.Transaction;

namespace GALREVAN.ZalroLio.Business.TransactionFee;

/// <summary>
/// The single-record Save, Patch and Delete overloads wrap the list overloads, so rules and
/// batching live in one place.
/// </summary>
public sealed class TransactionFeeRepository(
    ZalroLioDbContext dbContext,
    ICacheService cacheService,
    IConfiguration configuration,
    ITransactionRepository transactionRepository) : ITransactionFeeRepository
{
    private readonly ZalroLioDbContext _dbContext = dbContext;
    /// <summary>
    /// Built from the "TimeZoneId" setting when the repository is constructed; a missing or unknown
    /// zone id makes FindSystemTimeZoneById throw, so construction fails.
    /// </summary>
    private readonly DateTimeConverter _dateTimeConverter = new(TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]));
    private readonly ICacheService _cacheService = cacheService;
    private readonly ITransactionRepository _transactionRepository = transactionRepository;
    /// <summary>
    /// Keys have the form "TransactionFee-" followed by the Guid's default string form, so entries
    /// are keyed by id alone, not by application.
    /// </summary>
    private const string CachePrefix = "TransactionFee-";

    #region Common
    /// <summary>
    /// Gates both GetOrCreateCache and InvalidCache; while it returns false, reads go straight to
    /// the database and invalidation does nothing.
    /// </summary>
    private bool EnableCache()
    {
        return false;
    }
    #endregion
    // Validation helper methods
    #region Validation helpers
    private bool CheckUniqueCode() => false;
    private bool CheckUniqueName() => false;
    #endregion
    #region Private methods
    /// <summary>
    /// Each optional filter is added only when its value is present, and all added filters are
    /// combined with AND on top of the application scope.
    /// </summary>
    private IQueryable<TransactionFeeEntity> BuildQuery(Guid applicationId, TransactionFeeQueryModel queryModel)
    {
        // AsNoTracking means entities returned from this query are not change-tracked by the
        // context.
        var query = _dbContext.TransactionFeeEntity.AsNoTracking().Where(x => x.ApplicationId == applicationId);    

        if (!string.IsNullOrWhiteSpace(queryModel.Code))
        {
            var codeToLower = queryModel.Code.ToLower();
            // Both sides are lowered, so the match is a case-insensitive substring test; for
            // example "tf" matches a Code of "TF-01".
            query = query.Where(w => w.Code.ToLower().Contains(codeToLower));
        }
        if (!string.IsNullOrWhiteSpace(queryModel.SearchTerm))
        {
            var searchTerm = queryModel.SearchTerm.ToLower();
            // SearchTerm is matched only against SOTB, unlike FullTextSearch below.
            query = query.Where(x => x.SOTB.ToLower().Contains(searchTerm));
        }
        // Apply FullTextSearch
        if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
        {
            var searchTerm = queryModel.FullTextSearch.ToLower();
            // A row passes when the term appears in Name, Description or Code; the null check
            // keeps rows without a Description from failing the test.
            query = query.Where(x => x.Name.ToLower().Contains(searchTerm) ||
                                    (x.Description != null && x.Description.ToLower().Contains(searchTerm)) || x.Code.ToLower().Contains(searchTerm));
        }

        // Apply ListTextSearch (Search multiple conditions) 
        if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
        {
            // Terms are joined with Or, so a row is kept when any one term appears in its Name or
            // Code; for the terms "fee" and "vat", a row named "VAT fee" and a row coded "FEE-2"
            // both pass.
            var predicate = PredicateBuilder.New<TransactionFeeEntity>();
            foreach (var lts in queryModel.ListTextSearch)
            {
                predicate = predicate.Or(t => t.Name.ToLower().Contains(lts.ToLower()) ||
                                                 t.Code.ToLower().Contains(lts.ToLower()));
            }

            query = query.Where(predicate);
        }
        // Apply ListId filter
        if (queryModel.ListId != null && queryModel.ListId.Any())
        {
            // Becomes an IN filter over the given ids; SaveAsync relies on this to load stored
            // rows by id.
            query = query.Where(x => queryModel.ListId.Contains(x.Id));
        }
        if (queryModel.BillingPeriodId != null)
        {
            query = query.Where(x => x.BillingPeriodId == queryModel.BillingPeriodId.Value);
        }

        // This is ANDed with the applicationId argument, so a model ApplicationId that differs
        // from the argument yields no rows.
        if(queryModel.ApplicationId != null){
            query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
        }

        return query;
    }

    /// <summary>
    /// Only fields with non-blank values are copied, so a patch cannot clear Name or Description;
    /// null, empty or whitespace leaves the stored value unchanged.
    /// </summary>
    private TransactionFeeEntity PatchMapping(TransactionFeePatchModel item, TransactionFeeEntity entity)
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
    /// When caching is off, the loader runs on every call; otherwise the cache service returns the
    /// stored entry for the id or runs the loader to fill it.
    /// </summary>
    private async Task<TransactionFeeEntity> GetOrCreateCache(Guid id, Func<Task<TransactionFeeEntity>> func)
    {
        if (!EnableCache())
        {
            return await func();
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

        var cacheKey = BuildCacheKey(id);
        _cacheService.Remove(cacheKey);
    }
    private string BuildCacheKey(Guid id) => CachePrefix+id.ToString();
    #endregion

    #region Command
    public async Task<TransactionFeeEntity> SaveAsync(Guid applicationId, TransactionFeeEntity record, Guid actorId)
    {
        return (await SaveAsync(applicationId, new List<TransactionFeeEntity>() { record }, actorId)).FirstOrDefault() ?? throw new ArgumentException("NotFound");
    }

    /// <summary>
    /// Runs optional uniqueness checks, sorts records into inserts and updates, stamps audit
    /// fields, then writes them in batches. Returns one entity per input record in input order;
    /// updated records come back as copies, not the caller's objects.
    /// </summary>
    public async Task<IEnumerable<TransactionFeeEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionFeeEntity> records, Guid actorId)
    {
        var now = _dateTimeConverter.ConvertNowToUtc();
        var inputRecords = records.ToList();

        // Phát hiện trùng lặp trong dữ liệu đầu vào (chỉ cho Code và Name)
        if (CheckUniqueCode())
        {
            // Within-input duplicates: codes "A", "A", "B" group into A with two members and B
            // with one, so only "A" is reported; empty codes are never reported.
            var duplicateCodesInInput = inputRecords
                .GroupBy(x => x.Code)
                .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key))
                .Select(g => g.Key)
                .ToList();
            if (duplicateCodesInInput.Any())
            {
                throw new ArgumentException($"Duplicate Code(s) found in input data: {string.Join(", ", duplicateCodesInInput)}");
            }
        }
        if (CheckUniqueName())
        {
            var duplicateNamesInInput = inputRecords
                .GroupBy(x => x.Name)
                .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key))
                .Select(g => g.Key)
                .ToList();
            if (duplicateNamesInInput.Any())
            {
                throw new ArgumentException($"Duplicate Name(s) found in input data: {string.Join(", ", duplicateNamesInInput)}");
            }
        }

        // Database Validation - Kiểm tra trùng lặp với dữ liệu hiện có
        var inputCodes = inputRecords.Where(x => !string.IsNullOrEmpty(x.Code)).Select(x => x.Code).ToHashSet();
        var inputNames = inputRecords.Where(x => !string.IsNullOrEmpty(x.Name)).Select(x => x.Name).ToHashSet();

        // The database lookup runs only when a uniqueness check is enabled and the input has at
        // least one non-empty value for it.
        if ((CheckUniqueCode() && inputCodes.Any()) || (CheckUniqueName() && inputNames.Any()))
        {
            var existingDataQuery = _dbContext.Set<TransactionFeeEntity>()
                .Where(x => x.ApplicationId == applicationId);

            // Lọc theo Code và/hoặc Name dựa trên constraint đã set
            if (CheckUniqueCode() && inputCodes.Any())
            {
                existingDataQuery = existingDataQuery.Where(x => inputCodes.Contains(x.Code));
            }

            if (CheckUniqueName() && inputNames.Any())
            {
                if (CheckUniqueCode() && inputCodes.Any())
                {
                    // Cả Code và Name đều có constraint - lọc trùng nào tồn tại trước
                    existingDataQuery = existingDataQuery.Where(x => inputCodes.Contains(x.Code) || inputNames.Contains(x.Name));
                }
                else
                {
                    // Chỉ có Name constraint
                    existingDataQuery = existingDataQuery.Where(x => inputNames.Contains(x.Name));
                }
            }

            // Only Id, Code and Name are selected, which is all the comparison below needs.
            var existingData = await existingDataQuery
                .Select(x => new { x.Id, x.Code, x.Name })
                .ToListAsync();

            // ToDictionary throws if two selected rows share a Code; the same applies to Name
            // below.
            var existingCodes = existingData
                .Where(x => !string.IsNullOrEmpty(x.Code))
                .ToDictionary(x => x.Code, x => x.Id);
            var existingNames = existingData
                .Where(x => !string.IsNullOrEmpty(x.Name))
                .ToDictionary(x => x.Name, x => x.Id);

            var duplicateCodes = new List<string>();
            var duplicateNames = new List<string>();

            foreach (var record in inputRecords)
            {
                // A stored match is a conflict unless the record carries the same Id. If code "F1"
                // is stored under id X, a record with id X passes as an update, while a record
                // with an empty or different id is reported.
                if (CheckUniqueCode() && !string.IsNullOrEmpty(record.Code) && existingCodes.TryGetValue(record.Code, out var existingCodeId))
                {
                    // Cho phép update nếu Id khớp
                    if (record.Id == Guid.Empty || record.Id != existingCodeId)
                    {
                        duplicateCodes.Add(record.Code);
                    }
                }

                if (CheckUniqueName() && !string.IsNullOrEmpty(record.Name) && existingNames.TryGetValue(record.Name, out var existingNameId))
                {
                    // Cho phép update nếu Id khớp
                    if (record.Id == Guid.Empty || record.Id != existingNameId)
                    {
                        duplicateNames.Add(record.Name);
                    }
                }
            }

            if (duplicateCodes.Any())
            {
                throw new ArgumentException($"Code(s) already exist in database: {string.Join(", ", duplicateCodes)}");
            }
            if (duplicateNames.Any())
            {
                throw new ArgumentException($"Name(s) already exist in database: {string.Join(", ", duplicateNames)}");
            }
        }

        // Phân loại records thành Add vs Update dựa trên việc check tồn tại trong DB trước
        // Load tất cả entities đã tồn tại dựa trên các Id được cung cấp
        var existingIds = inputRecords.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();
        // Stays empty when every record has an empty Id, which skips the lookup.
        var existingEntities = new Dictionary<Guid, TransactionFeeEntity>();

        if (existingIds.Any())
        {
            // ListAllAsync goes through BuildQuery, so ids belonging to another application are
            // not found here and those records fall to the insert branch.
            existingEntities = (await ListAllAsync(applicationId, new TransactionFeeQueryModel { ListId = existingIds }))
                .ToDictionary(x => x.Id, x => x);
        }

        var itemsToAdd = new List<TransactionFeeEntity>();
        var itemsToUpdate = new List<TransactionFeeEntity>();
        var result = new List<TransactionFeeEntity>(inputRecords.Count);

        foreach (var record in inputRecords)
        {
            // An empty Id marks a new record; it gets a fresh Guid, and its fields are stamped on
            // the caller's object, which is also what gets returned.
            if (record.Id == Guid.Empty)
            {
                // Record mới - thêm vào list Add
                record.Id = Guid.NewGuid();
                record.CreatedOnDate = now;
                record.ApplicationId = applicationId;
                record.LastModifiedOnDate = now;
                record.LastModifiedByUserId = actorId;
                itemsToAdd.Add(record);
                result.Add(record);
            }
            else if (existingEntities.TryGetValue(record.Id, out var existingEntity))
            {
                // The copy keeps the caller's object out of the update list; the stored entity
                // loaded above supplies the original creation date and creator.
                var entity = AutoMapperUtils.AutoMap<TransactionFeeEntity, TransactionFeeEntity>(record);
                // Creation audit fields are taken from the stored row, so values sent by the
                // caller for them are ignored on update.
                entity.CreatedOnDate = existingEntity.CreatedOnDate;
                entity.CreatedByUserId = existingEntity.CreatedByUserId;
                entity.LastModifiedOnDate = now;
                entity.LastModifiedByUserId = actorId;
                entity.ApplicationId = applicationId;
                itemsToUpdate.Add(entity);
                result.Add(entity);
            }
            else
            {
                // A record with an Id that has no stored row in this application is inserted under
                // the caller's Id rather than a new one.
                record.CreatedOnDate = now;
                record.ApplicationId = applicationId;
                record.LastModifiedOnDate = now;
                record.LastModifiedByUserId = actorId;
                itemsToAdd.Add(record);
                result.Add(record);
            }
        }

        // Chunk insertion to avoid SqlQueryBuilder stack overflow
        for (int i = 0; i < itemsToAdd.Count; i += 500)
        {
            // Batches of at most 500: for 1,203 inserts the loop runs at i = 0, 500 and 1000,
            // giving batches of 500, 500 and 203; updates below follow the same pattern.
            var batch = itemsToAdd.Skip(i).Take(500).ToList();
            Log.Information($"Inserting batch {batch.Count}");
            await _dbContext.BulkInsertAsync(batch);
        }
        // Chunk update to avoid SqlQueryBuilder stack overflow
        for (int i = 0; i < itemsToUpdate.Count; i += 500)
        {
            var batch = itemsToUpdate.Skip(i).Take(500).ToList();
            Log.Information($"Updating batch {batch.Count}");
            await _dbContext.BulkUpdateAsync(batch);
        }

        // Invalidate cache after successful save
        foreach (var record in result)
        {
            // Runs only after all batches finish; if a batch throws, no ids are invalidated.
            InvalidCache(record.Id);
        }

        return result;
    }
    #endregion Command
    #region Command Patch
    public async Task<TransactionFeeEntity> PatchUpdateAsync(Guid applicationId, TransactionFeePatchModel record, Guid actorId)
    {
        return (await PatchUpdateAsync(applicationId, new List<TransactionFeePatchModel>() { record }, actorId)).FirstOrDefault()
            ?? throw new ArgumentException("NotFound");
    }
    /// <summary>
    /// Records whose Id is null, empty or not stored in this application become inserts; the rest
    /// are patched onto their stored entities. Only Name and Description are copied from the patch,
    /// and audit fields are stamped on both paths.
    /// </summary>
    public async Task<IEnumerable<TransactionFeeEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionFeePatchModel> records, Guid actorId)
    {
        var recordsList = records.ToList();
        var now = _dateTimeConverter.ConvertNowToUtc();

        // Load existing entities that need to be updated
        var existingIds = recordsList
            .Where(r => r.Id.HasValue && r.Id.Value != Guid.Empty)
            .Select(r => r.Id.Value)
            .Distinct()
            .ToList();

        var existingEntities = new Dictionary<Guid, TransactionFeeEntity>();
        if (existingIds.Any())
        {
            // Unlike ListAllAsync, this load does not use AsNoTracking, so the patched entities
            // are the context's tracked instances.
            existingEntities = (await _dbContext.Set<TransactionFeeEntity>()
                .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
                .ToListAsync())
                .ToDictionary(e => e.Id);
        }

        var itemsToAdd = new List<TransactionFeeEntity>();
        var itemsToUpdate = new List<TransactionFeeEntity>();
        var result = new List<TransactionFeeEntity>(recordsList.Count);

        foreach (var record in recordsList)
        {
            TransactionFeeEntity entity;
            bool isNew = false;

            // Phân biệt Add vs Update trong memory
            if (record.Id == null || record.Id == Guid.Empty || !existingEntities.TryGetValue(record.Id.Value, out entity))
            {
                // Add new entity
                isNew = true;
                // A new entity keeps a non-empty Id from the patch, so a client can create a row
                // under an id it chooses.
                entity = new TransactionFeeEntity
                {
                    Id = record.Id != null && record.Id != Guid.Empty ? record.Id.Value : Guid.NewGuid(),
                    ApplicationId = applicationId,
                    CreatedOnDate = now,
                    CreatedByUserId = actorId
                };
            }

            // Apply patch
            entity = PatchMapping(record, entity);
            // Modification audit fields are set after the patch, so they are stamped even when the
            // patch changed nothing.
            entity.LastModifiedOnDate = now;
            entity.LastModifiedByUserId = actorId;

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

        // Perform bulk operations in chunks
        // Chunk insertion (max 500)
        for (int i = 0; i < itemsToAdd.Count; i += 500)
        {
            // Same 500-row batching as SaveAsync: 750 inserts run as batches of 500 and 250.
            var batch = itemsToAdd.Skip(i).Take(500).ToList();
            await _dbContext.BulkInsertAsync(batch);
        }

        // Chunk update (max 500)
        for (int i = 0; i < itemsToUpdate.Count; i += 500)
        {
            var batch = itemsToUpdate.Skip(i).Take(500).ToList();
            await _dbContext.BulkUpdateAsync(batch);
        }

        // Invalidate cache after successful save
        foreach (var item in result)
        {
            InvalidCache(item.Id);
        }

        return result;
    }
    #endregion Command
    #region Queries
    /// <summary>
    /// Returns every matching row with no paging or ordering beyond what the database gives.
    /// </summary>
    public async Task<IEnumerable<TransactionFeeEntity>> ListAllAsync(Guid applicationId, TransactionFeeQueryModel queryModel)
    {
        var query = BuildQuery(applicationId, queryModel);
        return await query.ToListAsync();
    }
    /// <summary>
    /// Missing paging values default to page 1 of 20 and are written back onto the caller's model.
    /// </summary>
    public async Task<Pagination<TransactionFeeEntity>> GetPageAsync(Guid applicationId, TransactionFeeQueryModel queryModel)
    {

        queryModel.PageSize ??= 20;
        queryModel.CurrentPage ??= 1;

        var query = BuildQuery(applicationId, queryModel);
        var sort = string.Empty;
        // A blank sort or "-LastModifiedOnDate" orders newest changes first here and passes an
        // empty sort string on; any other value is passed to GetPagedAsync unchanged.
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

    /// <summary>
    /// Pairs each fee with its transaction and returns both as models; both queries are built from
    /// the same query model.
    /// </summary>
    public async Task<Pagination<TransactionFeeModel>> GetPageDetailsAsync(Guid applicationId, TransactionFeeQueryModel model)
    {
        var query = BuildQuery(applicationId, model);
        var queryTransaction = _transactionRepository.BuildQuery(applicationId, model);
        // This is an inner join on TransactionId, so fees without a matching transaction from the
        // second query are left out of both the page and its counts.
        var joinQuery = query.Join(
            queryTransaction,
            transactionFee => transactionFee.TransactionId,
            transaction => transaction.TransactionId,
            (transactionFee, transaction) => new { Transaction = transaction, TransactionFee = transactionFee }
        );
        var sort = string.Empty;
        
        model.PageSize ??= 20;
        model.CurrentPage ??= 1;
        // Paging defaults match GetPageAsync, but no sort is passed.
        var entities = await joinQuery.GetPagedAsync(model.CurrentPage.Value, model.PageSize.Value, sort);
            List<TransactionFeeModel> modelItems = new List<TransactionFeeModel>();
            // When there are no pages, Content is an empty list rather than null.
            if (entities.TotalPages > 0)
            {
                foreach (var entity in entities.Content)
                {
                    var modelItem = AutoMapperUtils.AutoMap<TransactionFeeEntity, TransactionFeeModel>(entity.TransactionFee);
                    modelItem.Transaction = AutoMapperUtils.AutoMap<TransactionEntity, TransactionModel>(entity.Transaction);
                    modelItems.Add(modelItem);
                }
            }
            return new Pagination<TransactionFeeModel>
            {
                CurrentPage = entities.CurrentPage,
                PageSize = entities.PageSize,
                TotalPages = entities.TotalPages,
                TotalRecords = entities.TotalRecords,
                NumberOfRecords = entities.NumberOfRecords,
                Content = modelItems
            };
    }

    /// <summary>
    /// The cache key holds only the id, so a cached entry is checked against applicationId again
    /// before it is returned.
    /// </summary>
    public async Task<TransactionFeeEntity> FindAsync(Guid applicationId, Guid id)
    {
        var cached = await GetOrCreateCache(id, async () =>
        {
            var query = _dbContext.TransactionFeeEntity.AsNoTracking();
            return await query.FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId);
        });
        // Returns null when the row is missing or belongs to another application, rather than
        // throwing.
        return cached != null && cached.ApplicationId == applicationId ? cached : null;
    }
    #endregion Queries
    #region Delete
    public async Task<TransactionFeeEntity> DeleteAsync(Guid applicationId, Guid id)
    {
        return (await DeleteAsync(applicationId, new List<Guid>() { id })).FirstOrDefault()
            ?? throw new ArgumentException("NotFound");
    }
    /// <summary>
    /// Ids that are not stored in this application are skipped, and the result lists only the rows
    /// actually removed.
    /// </summary>
    public async Task<IEnumerable<TransactionFeeEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
    {
        // Ids not found here simply yield fewer rows, so the result may be shorter than the id
        // list.
        var exists = await _dbContext.TransactionFeeEntity.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();
        if (exists is null)
        {
            throw new ArgumentException("NotFound");
        }
        // Rows are deleted through the bulk extension before the cache entries for their ids are
        // removed.
        await _dbContext.BulkDeleteAsync(exists);
        await _dbContext.SaveChangesAsync();

        foreach (var item in exists)
        {
            InvalidCache(item.Id);
        }

        return exists;
    }
    #endregion
    #region Proc
    /// <summary>
    /// Runs the ETL stored procedure for the date range and billing period, then overwrites PHITB
    /// and TONGPHI on that period's fee rows with the DONGIA of the matching Transaction row.
    /// </summary>
    public async Task MapTransactionAsync(DateTime startDate, DateTime endDate, DateTime invoiceDate, Guid billingPeriodId, Guid applicationId, Guid actorId)
    {
        // The timeout is in seconds (15 minutes) and stays set on this context for later commands
        // as well.
        _dbContext.Database.SetCommandTimeout(900);
        await _dbContext.Database.ExecuteSqlRawAsync(
        "EXEC [dbo].[sp_ETLTransactionFee] {0}, {1}, {2}, {3}, {4}, {5}",
        startDate, endDate, invoiceDate, billingPeriodId, applicationId, actorId);
        // The {0} placeholder is sent as a parameter by ExecuteSqlRawAsync; the update covers
        // every fee row in the billing period, whatever its application.
        await _dbContext.Database.ExecuteSqlRawAsync(@"
                    UPDATE tv
                        SET 
                           tv.PHITB = t.DONGIA,
                           tv.TONGPHI= t.DONGIA
                        FROM [TransactionFee] tv
                        JOIN [Transaction] t
                        ON t.TransactionId = tv.TransactionId 
                        WHERE tv.BillingPeriodId = {0}",
                    billingPeriodId);
    }

    /// <summary>
    /// Logs the message and rethrows with throw, which keeps the original stack trace.
    /// </summary>
    public async Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId)
    {
        try
        {
            await DeleteOldTransactionAsync(applicationId, new List<Guid>() { billingPeriodId });
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Removes Transaction rows first and then TransactionFee rows for the given application and
    /// billing periods, running two separate commands.
    /// </summary>
    public async Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodIds)
    {
        // An empty id list returns before any SQL runs or the timeout changes.
        if (!billingPeriodIds.Any())
        {
            return;
        }
        try
        {
            _dbContext.Database.SetCommandTimeout(900);

            // Tạo parameterized query thay vì xây dựng chuỗi SQL
            // Build parameters array
            var parameters = billingPeriodIds
                .Select((id, index) => new Microsoft.Data.SqlClient.SqlParameter($"@p{index}", id))
                .ToList();

            // Add appId parameter first, then all billing period parameters
            parameters.Insert(0, new Microsoft.Data.SqlClient.SqlParameter("@appId", applicationId));

            // The list is built from every parameter name in the list; each id becomes its own
            // SqlParameter, so ids are never written into the SQL text.
            var paramPlaceholders = string.Join(",", parameters.Select(p => p.ParameterName));

            var sql = $@"DELETE FROM [Transaction] 
                        WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";

            // Same 900-second timeout as MapTransactionAsync, since large periods can hold many
            // rows.
            await _dbContext.Database.ExecuteSqlRawAsync(sql, parameters.ToArray());

            // Delete transaction fee
            sql = $@"DELETE FROM [TransactionFee] 
                        WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";

            // Uses the same placeholders and parameter values as the Transaction delete, so both
            // statements target the same set of ids.
            await _dbContext.Database.ExecuteSqlRawAsync(sql, parameters.ToArray());
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message);
            throw;
        }
    }
    #endregion
}
