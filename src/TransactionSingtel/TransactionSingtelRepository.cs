/*
 * Reads and writes per-application transaction detail rows through EF Core and bulk extensions.
 * BuildQuery builds one shared filter that listing, paging, the joined detail page and the save
 * path's lookup of stored rows all reuse. Saves and patches sort the input into insert and update
 * lists and stamp audit fields from a single UTC time. They write in bulk batches of 500 and then
 * clear each touched id from the cache. Two raw SQL statements map a billing period's rows to
 * product configuration and copy the result onto the parent transactions, and a separate purge
 * deletes a period's rows from both tables.
 */
using EFCore.BulkExtensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using LinqKit;
using GALREVAN.ZalroLio.Business.Transaction;
using Microsoft.Data.SqlClient;
using Serilog;

namespace GALREVAN.ZalroLio.Business.TransactionSingtel;

public sealed class TransactionSingtelRepository : ITransactionSingtelRepository
{
    private readonly ZalroLioDbContext _dbContext;
    private readonly DateTimeConverter _dateTimeConverter;
    private readonly ICacheService _cacheService;
    private readonly ITransactionRepository _transactionRepository;
    /// <summary>
    /// Cache keys are this prefix followed by the Guid's default string form, so each key names one
    /// row id and carries no application id.
    /// </summary>
    private const string CachePrefix = "TransactionSingtel-";

    public TransactionSingtelRepository(ZalroLioDbContext dbContext, ICacheService cacheService, IConfiguration configuration, ITransactionRepository transactionRepository)
    {
        _dbContext = dbContext;
        _transactionRepository = transactionRepository;
        _cacheService = cacheService;
        // The configured TimeZoneId must name a time zone the host knows, or construction throws;
        // the converter built from it supplies the UTC "now" used for audit stamps.
        var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
        _dateTimeConverter = new DateTimeConverter(timeZoneInfo);
    }

    /// <summary>
    /// Switch for caching: while it returns false, GetOrCreateCache runs its loader on every call
    /// and InvalidCache returns at once.
    /// </summary>
    private bool EnableCache()
    {
        return false;
    }
    
    /// <summary>
    /// While this returns false, SaveAsync runs neither the in-batch nor the database
    /// duplicate-code check.
    /// </summary>
    private bool CheckUniqueCode()
    {
        return false;
    }

    /// <summary>
    /// While this returns false, SaveAsync runs neither the in-batch nor the database
    /// duplicate-name check.
    /// </summary>
    private bool CheckUniqueName()
    {
        return false;
    }
    
    /// <summary>
    /// Starts from an untracked query limited to applicationId and adds one Where per filter that
    /// is set, so all filters combine with AND. Text filters match substrings without regard to
    /// case by lowering both sides.
    /// </summary>
    private IQueryable<TransactionSingtelEntity> BuildQuery(Guid applicationId, TransactionSingtelQueryModel queryModel)
    {
        var query = _dbContext.TransactionSingtelEntity
            .AsNoTracking()
            .Where(x => x.ApplicationId == applicationId);
            
        if (!string.IsNullOrWhiteSpace(queryModel.Code))
        {
            var codeToLower = queryModel.Code.ToLower();
            // Example: Code "ab" becomes "ab" and matches a stored code "XABY".
            query = query.Where(w => w.Code.ToLower().Contains(codeToLower));
        }

        if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
        {
            var searchTerm = queryModel.FullTextSearch.ToLower();
            // The null guard lets rows with no Description still match on Name or Code.
            query = query.Where(x => x.Name.ToLower().Contains(searchTerm) ||
                                     (x.Description != null && x.Description.ToLower().Contains(searchTerm)) || 
                                     x.Code.ToLower().Contains(searchTerm)
                                     );
        }
        
        if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
        {
            // Each Or adds one alternative, so a row passes when any listed term appears in its
            // Name or Code; the block runs only when the list has at least one term.
            var criteria = PredicateBuilder.New<TransactionSingtelEntity>();
            foreach (var lts in queryModel.ListTextSearch)
            {
                criteria.Or(t => t.Name.ToLower().Contains(lts.ToLower()) 
                                 || t.Code.ToLower().Contains(lts.ToLower()) 
                );
            }
            query = query.Where(criteria);
        }
        if (queryModel.ListId != null && queryModel.ListId.Any())
        {
            // Translates to an IN list over the given ids; the save path uses this to load stored
            // rows by id.
            query = query.Where(x => queryModel.ListId.Contains(x.Id));
        }
        if (queryModel.BillingPeriodId != null)
        {
            query = query.Where(x => x.BillingPeriodId == queryModel.BillingPeriodId.Value);
        }
        if (queryModel.ApplicationId != null)
        {
            // Applied in addition to the applicationId parameter, so a different value here leaves
            // no rows.
            query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
        }
        return query;
    }
    
    /// <summary>
    /// Inner-joins this repository's filtered query with the transaction repository's query built
    /// from the same model on TransactionId. Detail rows without a matching transaction are
    /// dropped, and each page item carries both mapped sides.
    /// </summary>
    public async Task<Pagination<TransactionSingtelModel>> GetPageDetailsAsync(Guid applicationId, TransactionSingtelQueryModel model)
    {
        var transactionSingtelQuery = BuildQuery(applicationId, model);
        var transactionQuery = _transactionRepository.BuildQuery(applicationId, model);
        var query = transactionSingtelQuery.Join(transactionQuery, transactionSingtel => transactionSingtel.TransactionId,
            transaction => transaction.TransactionId,
            (transactionSingtel, transaction) => new {Transaction = transaction, TransactionSingtel = transactionSingtel});
            
        // Only "Row" and "-Row" set an order here. sortExp stays empty, so any other Sort value
        // adds no ordering in this method.
        string sortExp = string.Empty;
        if ("Row".Equals(model.Sort))
        {
            query = query.OrderBy(x => x.TransactionSingtel.Row);
        }

        if ("-Row".Equals(model.Sort))
        {
            query = query.OrderByDescending(x => x.TransactionSingtel.Row);
        }
        
        // Unlike GetPageAsync, no defaults are applied, so the caller must set CurrentPage and
        // PageSize; a null value throws when .Value is read.
        var modelList = await query.GetPagedAsync(model.CurrentPage!.Value, model.PageSize!.Value, sortExp);
        var records = new List<TransactionSingtelModel>();

        // When the page result has no pages, Content stays an empty list.
        if (modelList.TotalPages > 0)
        {
            foreach (var item in modelList.Content)
            {
                var record = item.TransactionSingtel.AutoMap<TransactionSingtelEntity, TransactionSingtelModel>();
                record.Transaction = item.Transaction.AutoMap<TransactionEntity, TransactionModel>();
                records.Add(record);
            }
        }

        return new Pagination<TransactionSingtelModel>
        {
            CurrentPage = modelList.CurrentPage,
            PageSize = modelList.PageSize,
            TotalPages = modelList.TotalPages,
            TotalRecords = modelList.TotalRecords,
            NumberOfRecords = modelList.NumberOfRecords,
            Content = records
        };
    }

    
    /// <summary>
    /// Copies only a non-blank Name or Description onto the entity. A null, empty or whitespace
    /// value keeps the stored text, so a patch cannot clear these fields. It returns the same
    /// instance it was given.
    /// </summary>
    private TransactionSingtelEntity PatchMapping(TransactionSingtelPatchModel item,
        TransactionSingtelEntity entity)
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
    /// With caching off, this awaits the loader directly; otherwise the cache service returns the
    /// entry stored under the id's key or creates it with the loader.
    /// </summary>
    private async Task<TransactionSingtelEntity?> GetOrCreateCache(Guid id, Func<Task<TransactionSingtelEntity>> func)
    {
        if (!EnableCache())
        {
            return await func();
        }
        var cacheKey = BuildCacheKey(id);
        return await _cacheService.GetOrCreate(cacheKey, func);
    }

    /// <summary>
    /// Removes the id's cache entry after writes so a later FindAsync does not return a stale row;
    /// with caching off, it does nothing.
    /// </summary>
    private void InvalidCache(Guid id)
    {
        if (!EnableCache())
        {
            return;
        }
        var cacheKey = BuildCacheKey(id);
        _cacheService.Remove(cacheKey);
    }
    
    private string BuildCacheKey(Guid id)
    {
        return CachePrefix + id;
    }
    
    /// <summary>
    /// Wraps the record in a one-item list for the batch overload and returns its first result,
    /// throwing "NotFound" when none comes back.
    /// </summary>
    public async Task<TransactionSingtelEntity> SaveAsync(Guid applicationId, TransactionSingtelEntity record, Guid actorId)
    {
        var result = (await SaveAsync(applicationId, new List<TransactionSingtelEntity>{record}, actorId)).FirstOrDefault();
        if (result == null)
        {
            throw new ArgumentException("NotFound");
        }

        return result;
    }
    
    /// <summary>
    /// Each input record takes one of three paths. An empty Id is inserted with a new Guid. An Id
    /// found among this application's stored rows becomes an update built from a mapped copy. Any
    /// other Id is inserted under the caller's Id. The result holds one entity per input, in input
    /// order.
    /// </summary>
    public async Task<IEnumerable<TransactionSingtelEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionSingtelEntity> records, Guid actorId)
    {
        // One timestamp is shared by every record in the call, so all rows written together carry
        // the same modified time.
        var now = _dateTimeConverter.ConvertNowToUtc();
        var recordsList = records.ToList();

        if (CheckUniqueCode())
        {
            // Groups the input by Code and keeps keys seen more than once, ignoring empty codes;
            // for codes A, A, B, "" the list is [A].
            var duplicateCodes = recordsList
                .GroupBy(x => x.Code)
                .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key))
                .Select(g => g.Key)
                .ToList();
            if (duplicateCodes.Any())
            {
                throw new ArgumentException($"Duplicate Code(s) found in input data: {string.Join(", ", duplicateCodes)}");
            }
        }

        if (CheckUniqueName())
        {
            var duplicateNames = recordsList
                .GroupBy(x => x.Name)
                .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key))
                .Select(g => g.Key)
                .ToList();
            if (duplicateNames.Any())
            {
                throw new ArgumentException($"Duplicate Name(s) found in input data: {string.Join(", ", duplicateNames)}");
            }
        }

        // Sets of the non-empty input codes and names, used only to narrow the database lookup
        // below.
        var inputCodes = recordsList.Where(x => !string.IsNullOrEmpty(x.Code)).Select(x => x.Code).ToHashSet();
        var inputNames = recordsList.Where(x => !string.IsNullOrEmpty(x.Name)).Select(x => x.Name).ToHashSet();
        
        var duplicateCodesInDatabase = new List<string>();
        var duplicateNamesInDatabase = new List<string>();
        
        // The lookup runs only when at least one check is on and the input has values for it; with
        // both switches false, this whole block is skipped.
        if ((CheckUniqueCode() && inputCodes.Any()) || (CheckUniqueName() && inputNames.Any()))
        {
            var query = _dbContext.Set<TransactionSingtelEntity>()
                .Where(x => x.ApplicationId == applicationId);

            if (CheckUniqueCode() && inputCodes.Any())
            {
                query = query.Where(x => inputCodes.Contains(x.Code));
            }
            
            if (CheckUniqueName() && inputNames.Any())
            {
                if (CheckUniqueCode() && inputCodes.Any())
                {
                    // Codes and names are joined with OR here because a second Where would AND
                    // them and miss rows matching only one of them.
                    query = query.Where(x => inputCodes.Contains(x.Code) || inputNames.Contains(x.Name));
                }
                else
                {
                    query = query.Where(x => inputNames.Contains(x.Name));
                }
            }
            
            var existingRecordsLight = await query.Select(x => new
            {
                x.Id,
                x.Code,
                x.Name
            }).ToListAsync();
            
            // Maps each stored code to its row id. ToDictionary throws if two of the loaded rows
            // share a code, and likewise for names below.
            var existingCodesMap = existingRecordsLight
                .Where(x => !string.IsNullOrEmpty(x.Code))
                .ToDictionary(x => x.Code, x => x.Id);
                
            var existingNamesMap = existingRecordsLight
                .Where(x => !string.IsNullOrEmpty(x.Name))
                .ToDictionary(x => x.Name, x => x.Id);

            foreach (var record in recordsList)
            {
                if (CheckUniqueCode() && !string.IsNullOrEmpty(record.Code))
                {
                    if (existingCodesMap.TryGetValue(record.Code, out var existingId))
                    {
                        // A stored match counts as a clash unless it is the same row. Example:
                        // updating row X while keeping X's own code passes, but a new record
                        // (empty Id) or row Y using X's code is reported.
                        if (record.Id == Guid.Empty || record.Id != existingId)
                        {
                            duplicateCodesInDatabase.Add(record.Code);
                        }
                    }
                }
                
                if (CheckUniqueName() && !string.IsNullOrEmpty(record.Name))
                {
                    if (existingNamesMap.TryGetValue(record.Name, out var existingId))
                    {
                        if (record.Id == Guid.Empty || record.Id != existingId)
                        {
                            duplicateNamesInDatabase.Add(record.Name);
                        }
                    }
                }
            }
        }

        if (CheckUniqueCode() && duplicateCodesInDatabase.Any())
        {
            throw new ArgumentException($"Code(s) already exist in database: {string.Join(", ", duplicateCodesInDatabase)}");
        }

        if (CheckUniqueName() && duplicateNamesInDatabase.Any())
        {
            throw new ArgumentException($"Name(s) already exist in database: {string.Join(", ", duplicateNamesInDatabase)}");
        }

        var dbRecordsDict = new Dictionary<Guid, TransactionSingtelEntity>();
        // Stored rows are loaded through ListAllAsync, so it is untracked and limited to this
        // application; an Id that belongs to another application is not found and falls to the
        // insert path below.
        var existingIds = recordsList.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();
        if (existingIds.Any())
        {
            var dbRecords = await ListAllAsync(applicationId, new TransactionSingtelQueryModel { ListId = existingIds });
            dbRecordsDict = dbRecords.ToDictionary(x => x.Id, x => x);
        }
        
        var recordsToInsert = new List<TransactionSingtelEntity>();
        var recordsToUpdate = new List<TransactionSingtelEntity>();
        var result = new List<TransactionSingtelEntity>(recordsList.Count);
        foreach (var record in recordsList)
        {
            // New records get a fresh Id and creation and modification stamps; CreatedByUserId is
            // not set on this path.
            if (record.Id == Guid.Empty)
            {
                record.Id = Guid.NewGuid();
                record.CreatedOnDate = now;
                record.ApplicationId = applicationId;
                record.LastModifiedOnDate = now;
                record.LastModifiedByUserId = actorId;
                recordsToInsert.Add(record);
                result.Add(record);
            }
            else if (dbRecordsDict.TryGetValue(record.Id, out var dbRecord))
            {
                // The update writes a mapped copy of the input, so its fields come from the
                // caller's record, except CreatedOnDate and CreatedByUserId, kept from the stored row.
                var entityProperties = record.AutoMap<TransactionSingtelEntity, TransactionSingtelEntity>();
                entityProperties.CreatedOnDate = dbRecord.CreatedOnDate;
                entityProperties.CreatedByUserId = dbRecord.CreatedByUserId;
                entityProperties.LastModifiedOnDate = now;
                entityProperties.LastModifiedByUserId = actorId;
                entityProperties.ApplicationId = applicationId;
                recordsToUpdate.Add(entityProperties);
                result.Add(entityProperties);
            }
            else
            {
                record.CreatedOnDate = now;
                record.ApplicationId = applicationId;
                record.LastModifiedOnDate = now;
                record.LastModifiedByUserId = actorId;
                recordsToInsert.Add(record);
                result.Add(record);
            }
        }
        
        // Writes in chunks of 500, so 1,200 inserts go out as batches of 500, 500 and 200. All
        // inserts finish before any update starts.
        const int batchSize = 500;
        for (int i = 0; i < recordsToInsert.Count; i += batchSize)
        {
            var batch = recordsToInsert.Skip(i).Take(batchSize).ToList();
            Log.Information($"Inserting batch {batch.Count}");
            // The bulk extension writes the batch straight to the database rather than through the
            // context's change tracker.
            await _dbContext.BulkInsertAsync(batch);
        }

        for (int i = 0; i < recordsToUpdate.Count; i += batchSize)
        {
            var batch = recordsToUpdate.Skip(i).Take(batchSize).ToList();
            Log.Information($"Updating batch {batch.Count}");
            await _dbContext.BulkUpdateAsync(batch);
        }

        // Cache entries are cleared only after both insert and update loops have finished.
        foreach (var record in result)
        {
            InvalidCache(record.Id);
        }

        return result;
    }

    /// <summary>
    /// Wraps the patch in a one-item list for the batch overload and returns its first entity,
    /// throwing "NotFound" when none comes back.
    /// </summary>
    public async Task<TransactionSingtelEntity> PatchUpdateAsync(Guid applicationId, TransactionSingtelPatchModel record, Guid actorId)
    {
        var result = (await PatchUpdateAsync(applicationId, new List<TransactionSingtelPatchModel>{record}, actorId))
            .FirstOrDefault();
        
        if (result == null)
        {
            throw new ArgumentException("NotFound");
        }
            
        return result;
    }
    
    /// <summary>
    /// Patches apply only Name and Description on top of stored rows. Records whose Id is missing
    /// or not stored for this application are created with new audit stamps. Results follow input
    /// order, one per record.
    /// </summary>
    public async Task<IEnumerable<TransactionSingtelEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionSingtelPatchModel> records, Guid actorId)
    {
        var recordsList = records.ToList();

        var now = _dateTimeConverter.ConvertNowToUtc();
        // Distinct keeps the IN list free of repeated ids when the same row is patched more than
        // once in one call.
        var existingIds = recordsList
            .Where(r => r.Id is not null && r.Id != Guid.Empty)
            .Select(r => r.Id!.Value)
            .Distinct()
            .ToList();

        var dbRecordsDict = new Dictionary<Guid, TransactionSingtelEntity>();
        if (existingIds.Any())
        {
            // Unlike BuildQuery, this load is tracked, and it is limited to applicationId, so ids
            // from another application are not found.
            var query = _dbContext.Set<TransactionSingtelEntity>()
                .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id));
            dbRecordsDict = await query.ToDictionaryAsync(e => e.Id);
        }

        var itemsToAdd = new List<TransactionSingtelEntity>();
        var itemsToUpdate = new List<TransactionSingtelEntity>();

        var result = new List<TransactionSingtelEntity>(recordsList.Count);
        foreach (var record in recordsList)
        {
            TransactionSingtelEntity? entity;
            var isNew = false;

            // The empty branch means a stored row was found and is now held in entity; everything
            // else takes the creation path.
            if (record.Id != Guid.Empty && record.Id != null && dbRecordsDict.TryGetValue(record.Id.Value, out entity))
            {
            }
            else
            {
                isNew = true;
                // A supplied but unknown Id is kept for the new row. Example: Id G, not stored, is
                // inserted as G; a null or empty Id gets a fresh Guid.
                entity = new TransactionSingtelEntity
                {
                    Id = record.Id != null && record.Id != Guid.Empty ? record.Id.Value : Guid.NewGuid(),
                    ApplicationId = applicationId,
                    CreatedOnDate = now,
                    CreatedByUserId = actorId
                };
            }

            // Existing and new entities both pass through PatchMapping, so a new row gets only
            // Name and Description from the patch.
            entity = PatchMapping(record, entity);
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

        foreach (var entity in result)
        {
            InvalidCache(entity.Id);
        }

        return result;
    }

    /// <summary>
    /// Returns every row matching the filters, with no paging and no ordering.
    /// </summary>
    public async Task<IEnumerable<TransactionSingtelEntity>> ListAllAsync(Guid applicationId, TransactionSingtelQueryModel queryModel)
    {
        return await BuildQuery(applicationId, queryModel).ToListAsync();
    }

    /// <summary>
    /// Defaults of 20 per page and page 1 are written back into the caller's model, so the caller
    /// sees them after the call.
    /// </summary>
    public async Task<Pagination<TransactionSingtelEntity>> GetPageAsync(Guid applicationId, TransactionSingtelQueryModel queryModel)
    {
        queryModel.PageSize ??= 20;
        queryModel.CurrentPage ??= 1;
        
        var query = BuildQuery(applicationId, queryModel);
        string sortExp = string.Empty;
        // A blank Sort or "Row" orders by Row ascending; any other value is passed as the sort
        // expression string to GetPagedAsync.
        if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("Row"))
        {
            query = query.OrderBy(x => x.Row);
        }
        else
        {
            sortExp = queryModel.Sort;
        }
        return await query.GetPagedAsync(queryModel.CurrentPage!.Value, queryModel.PageSize!.Value, sortExp);
    }

    /// <summary>
    /// Loads by id within the application and checks the application again on return, because a
    /// cache entry is keyed by id alone. It returns null when the row is missing or belongs to
    /// another application.
    /// </summary>
    public async Task<TransactionSingtelEntity?> FindAsync(Guid applicationId, Guid id)
    {
        var cached = await GetOrCreateCache(id, async () =>
        {
            return await _dbContext.TransactionSingtelEntity
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId);
        });
        return cached != null && cached.ApplicationId == applicationId ? cached : null;
    }

    public async Task<TransactionSingtelEntity> DeleteAsync(Guid applicationId, Guid id)
    {
        // Throws "NotFound" when the id has no row in this application; otherwise it returns the
        // deleted row.
        var result = (await DeleteAsync(applicationId, new List<Guid>{id})).FirstOrDefault();
        if (result == null)
        {
            throw new ArgumentException("NotFound");
        }

        return result;
    }

    /// <summary>
    /// Loads the matching rows of this application and bulk-deletes them. Ids with no row are
    /// ignored, and the returned list holds only the rows that were deleted.
    /// </summary>
    public async Task<IEnumerable<TransactionSingtelEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
    {
        var exists = await _dbContext.TransactionSingtelEntity
            .Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id))
            .ToListAsync();
            
        if (exists == null)
        {
            throw new ArgumentException("NotFound");
        }
        
        await _dbContext.BulkDeleteAsync(exists);
        await _dbContext.SaveChangesAsync();
        
        foreach (var item in exists)
        {
            InvalidCache(item.Id);
        }

        return exists;
    }

    public async Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate)
    {
        try
        {
            // Sets a 900-second timeout for commands on this context, since both statements can
            // update every row of a billing period.
            _dbContext.Database.SetCommandTimeout(900);
            // Copies name, code, MACP and IsSkipped from ProductConfig onto detail rows of the
            // billing period. A '-' in a config column matches any value, and an empty detail
            // value matches any config value. For the region, CTYCODE '000' with CTYCODE_CMP '='
            // matches every region, '=' needs equal codes, and any other compare needs different
            // codes. Example: config CTYCODE "65" with "<>" matches a detail row whose Region is
            // "44".
            await _dbContext.Database.ExecuteSqlRawAsync(@"
                        UPDATE tv
                        SET 
                            tv.Name = pc.TENSP,
                            tv.Code = pc.MASP,
                            tv.MACP = pc.MACP,
                            tv.IsSkipped = pc.IsSkipped
                        FROM [TransactionSingtel] tv
                        JOIN [ProductConfig] pc
                        ON (tv.CDKIND = pc.CDKIND OR tv.CDKIND = '' OR pc.CDKIND = '-')
                        AND (tv.CALLDIR = pc.CDIRCODE OR pc.CDIRCODE = '-')
                        AND (tv.SVCMAIN = pc.MSVCODE OR tv.SVCMAIN = '' OR pc.MSVCODE = '-')
                        AND (tv.SVCSUB = pc.SSVCODE OR tv.SVCSUB = '' OR pc.SSVCODE = '-')
                        AND (tv.ORIGTECH = pc.ORIGTECH OR tv.ORIGTECH = '' OR pc.ORIGTECH = '-')
                        AND (tv.DESTECH = pc.DESTECH OR tv.DESTECH = '' OR pc.DESTECH = '-')
                        AND (
                            (pc.CTYCODE = '000' AND pc.CTYCODE_CMP = '=')
                            OR
                            (tv.Region = pc.CTYCODE AND pc.CTYCODE_CMP = '=')
                            OR
                            (tv.Region <> pc.CTYCODE AND pc.CTYCODE_CMP <> '=')
                        )
                        WHERE tv.BillingPeriodId = {0}", new object[] { billingPeriodId });
            
            // Must run after the first statement, because it copies the values just mapped onto
            // the parent Transaction rows joined on TransactionId. It also builds Description,
            // e.g. "CDKIND: A, SVCMAIN: B, ...". ISNULL covers every field except CALLDIR, so a
            // null CALLDIR leaves the whole Description null under SQL Server's default null
            // concatenation.
            await _dbContext.Database.ExecuteSqlRawAsync(@"
                    UPDATE t
                        SET 
                            t.[Description] = 'CDKIND: ' + ISNULL(tv.CDKIND ,'')
                            + ', SVCMAIN: ' + ISNULL(tv.SVCMAIN ,'')
                            + ', SVCSUB: ' + ISNULL(tv.SVCSUB,'')
                            + ', ORIGTECH: ' + ISNULL(tv.ORIGTECH ,'')
                            + ', DESTTECH: ' + ISNULL(tv.DESTECH,'')
                            + ', CNTRYCD: ' + ISNULL(tv.Region ,'')
                            + ', CALLDIR: ' + CAST(tv.CALLDIR AS VARCHAR) ,
                            t.Name = tv.Name,
                            t.Code = tv.Code,
                            t.MASP = tv.Code,
                            t.MACP = tv.MACP,
                            t.IsSkipped = tv.IsSkipped 
                        FROM [Transaction] t 
                        JOIN [TransactionSingtel] tv 
                        ON t.TransactionId = tv.TransactionId 
                        WHERE tv.BillingPeriodId = {0}", new object[] { billingPeriodId });
        }
        catch (Exception e)
        {
            // Logs only the message, and the bare throw rethrows with the original stack trace.
            Log.Error(e.Message);
            throw;
        }
    }
    
    public async Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId)
    {
        try
        {
            // Wraps the id in a one-item list for the batch overload.
            await DeleteOldTransactionAsync(applicationId, new List<Guid>{billingPeriodId});
        }
        catch (Exception e)
        {
            Log.Error(e.Message);
            throw;
        }
    }
    
    public async Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodIds)
    {
        // An empty id list returns without touching the database.
        if (!billingPeriodIds.Any()) return;

        try
        {
            _dbContext.Database.SetCommandTimeout(900);

            // Creates one named SqlParameter per billing period id, as @p0, @p1 and so on in input
            // order.
            var parameters = billingPeriodIds
                .Select((id, index) => new SqlParameter($"@p{index}", id))
                .ToList();

            parameters.Insert(0, new SqlParameter("@appId", applicationId));

            var paramPlaceholders = string.Join(",", parameters.Select(p => p.ParameterName));

            // Rows are removed from [Transaction] first, then from the detail table, with each
            // statement filtered by application and billing period.
            var sqlRemove = $@"DELETE FROM [Transaction] 
                        WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";

            await _dbContext.Database.ExecuteSqlRawAsync(sqlRemove, parameters.ToArray());
            var sqlUpdate = $@"DELETE FROM [TransactionSingtel] 
                        WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";

            await _dbContext.Database.ExecuteSqlRawAsync(sqlUpdate, parameters.ToArray());

        }
        catch (Exception e)
        {
            Log.Error(e.Message);
            throw;
        }
    }
    
}
