/*
 * Stores and queries TransactionKDDI rows, always scoped to one application id, and copies product
 * mapping data from them into staging transactions. Reads build one shared filter query, which the
 * page-detail methods inner-join with the transaction or staging query of the injected
 * repositories. Writes split the input into insert and update lists, send each list in bulk
 * batches of 500, and then invalidate the per-id cache. The product-config mapping and the
 * billing-period cleanup run raw SQL with a 900-second command timeout. Mapping must run its two
 * UPDATE statements in order, because the second reads the values the first wrote.
 */
using EFCore.BulkExtensions;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System.Data;
using System.Linq.Expressions;
using Microsoft.Data.SqlClient;
using Serilog;

namespace GALREVAN.ZalroLio.Business.TransactionKDDI
{
    /// <summary>
    /// Implements ITransactionKDDIRepository. The cache switch and both uniqueness switches are
    /// private methods that return false, so the cache and duplicate checks are off until those
    /// methods change.
    /// </summary>
    public sealed class TransactionKDDIRepository : ITransactionKDDIRepository
    {
        /// <summary>
        /// Only DeleteAsync and PatchUpdateAsync load tracked entities from this context;
        /// BuildQuery and FindAsync read with AsNoTracking.
        /// </summary>
        private readonly ZalroLioDbContext _dbContext;
        /// <summary>
        /// Built once from configuration. SaveAsync and PatchUpdateAsync take their single UTC
        /// timestamp from it, so every row in one call shares the same Created/LastModified value.
        /// </summary>
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;
        private readonly ITransactionStagingRepository _transactionStagingRepository;
        private readonly ITransactionRepository _transactionRepository;
        /// <summary>
        /// Cache keys are this prefix followed by the entity id; see BuildCacheKey.
        /// </summary>
        private const string CachePrefix = "TransactionKDDI-";
        /// <summary>
        /// The "TimeZoneId" setting must name a time zone the host system knows.
        /// FindSystemTimeZoneById throws for an unknown id, so a bad setting fails construction
        /// rather than a later call.
        /// </summary>
        public TransactionKDDIRepository(ZalroLioDbContext dbContext
            , ICacheService cacheService
            , IConfiguration configuration
            , ITransactionRepository transactionRepository,
            ITransactionStagingRepository transactionStagingRepository)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // The name holds a TimeZoneInfo, not an id string.
            var timeZoneId = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            _dateTimeConverter = new DateTimeConverter(timeZoneId);
            _transactionRepository = transactionRepository;
            _transactionStagingRepository = transactionStagingRepository;
        }



        #region Private methods

        /// <summary>
        /// Returning false makes GetOrCreateCache call the loader straight to the database and
        /// makes InvalidCache return at once.
        /// </summary>
        private bool EnableCache()
        {
            return false;
        }

        /// <summary>
        /// While this is false, SaveAsync skips the in-batch duplicate Code check and the database
        /// conflict lookup for Code.
        /// </summary>
        private bool CheckUniqueCode()
        {
            return false;
        }

        /// <summary>
        /// While this is false, SaveAsync skips the Name duplicate and conflict checks in the same
        /// way.
        /// </summary>
        private bool CheckUniqueName()
        {
            return false;
        }

        // Build query for filtering (Always filter by xApplicationId from header)
        private IQueryable<TransactionKDDIEntity> BuildQuery(Guid applicationId, TransactionKDDIQueryModel queryModel)
        {
            // Every filter below is added with Where, so all supplied criteria are ANDed on top of
            // the application scope. Example: Code "ab" plus SearchTerm "09" returns only rows of
            // the application whose Code contains "ab" and whose NAMEKDDI or NUMBER contains "09".
            var query = _dbContext.TransactionKDDIEntity.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId);

            // Both sides are lower-cased, so the substring match ignores case whatever the column
            // collation is. Null, empty or whitespace input adds no filter.
            if (!string.IsNullOrWhiteSpace(queryModel.Code))
            {
                var codeToLower = queryModel.Code.ToLower();
                query = query.Where(w => w.Code.ToLower().Contains(codeToLower));
            }

            // SearchTerm looks only at the KDDI-specific NAMEKDDI and NUMBER columns, while
            // FullTextSearch below looks at Name, Description and Code.
            if (!string.IsNullOrWhiteSpace(queryModel.SearchTerm))
            {
                var searchTerm = queryModel.SearchTerm.ToLower();
                query = query.Where(x =>
                    x.NAMEKDDI.ToLower().Contains(searchTerm) ||
                    x.NUMBER.ToLower().Contains(searchTerm)
                );
            }

            // Description is nullable, so it is null-checked before ToLower. Name and Code are
            // used without that check.
            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                var searchTerm = queryModel.FullTextSearch.ToLower();
                query = query.Where(x =>
                    x.Name.ToLower().Contains(searchTerm) ||
                    (x.Description != null && x.Description.ToLower().Contains(searchTerm)) ||
                    x.Code.ToLower().Contains(searchTerm)
                );
            }

            // The terms are ORed into one LinqKit predicate, so a row passes if its Name or Code
            // contains any one term. Example: ["tel", "sms"] keeps rows whose Name or Code
            // contains "tel" or "sms", ignoring case.
            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                var predicate = PredicateBuilder.New<TransactionKDDIEntity>();
                foreach (var lts in queryModel.ListTextSearch)
                {
                    predicate.Or(t => t.Name.ToLower().Contains(lts.ToLower()) || t.Code.ToLower().Contains(lts.ToLower()));
                }

                query = query.Where(predicate);
            }

            // This is how SaveAsync loads existing rows by id. A null or empty list adds no id
            // filter rather than matching nothing.
            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                query = query.Where(x => queryModel.ListId.Contains(x.Id));
            }

            // The filter is added only when a billing period is given; without one, rows from all
            // periods are returned.
            if (queryModel.BillingPeriodId != null)
            {
                query = query.Where(x => x.BillingPeriodId == queryModel.BillingPeriodId.Value);
            }

            if (queryModel.ApplicationId != null)
            {
                query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
            }

            return query;
        }

        /// <summary>
        /// Returns KDDI rows paired with their transaction. CurrentPage and PageSize are
        /// dereferenced with ! and are not defaulted here, unlike in GetPageAsync.
        /// </summary>
        public async Task<Pagination<TransactionKDDIModel>> GetPageDetailsAsync(Guid applicationId, TransactionKDDIQueryModel model)
        {
            var queryKDDI = BuildQuery(applicationId, model);
            // The transaction repository filters with the same query model, so each shared
            // criterion also narrows the transaction side of the join.
            var queryTransaction = _transactionRepository.BuildQuery(applicationId, model);
         
            // Inner join on TransactionId. A KDDI row with no matching transaction, or whose
            // transaction is filtered out, is left out of the page and out of the record counts.
            var query = queryKDDI
                .Join(queryTransaction,
                    transactionKDDI => transactionKDDI.TransactionId,
                    transaction => transaction.TransactionId,
                    (transactionKDDI, transaction) => new { Transaction = transaction, TransactionKDDI = transactionKDDI }); // Anonymous type

            var sort = string.Empty;
            // Only "Row" and "-Row" set an order here; any other value leaves the order to
            // GetPagedAsync with an empty sort. CurrentPage and PageSize must be set, because
            // this method gives them no defaults.
            if (model.Sort == "Row")
            {
                query = query.OrderBy(x => x.TransactionKDDI.Row);
            }
            if (model.Sort == "-Row")
            {
                query = query.OrderByDescending(x => x.TransactionKDDI.Row);
            }

            var result = await query
                .GetPagedAsync(model.CurrentPage!.Value, model.PageSize!.Value, sort);

            var list = new List<TransactionKDDIModel>();
            // With no results, Content is an empty list rather than null. The paging figures are
            // still copied from the result below.
            if (result.TotalPages > 0)
            {
                foreach (var item in result.Content)
                {
                    // The KDDI row and its transaction are mapped separately and then linked
                    // through the Transaction property of the model.
                    var transactionKDDI = item.TransactionKDDI.AutoMap<TransactionKDDIEntity, TransactionKDDIModel>();
                    transactionKDDI.Transaction = item.Transaction.AutoMap<TransactionEntity, TransactionModel>();
                    list.Add(transactionKDDI);
                }
            }

            var output = new Pagination<TransactionKDDIModel>
            {
                CurrentPage = result.CurrentPage,
                PageSize = result.PageSize,
                TotalPages = result.TotalPages,
                TotalRecords = result.TotalRecords,
                NumberOfRecords = result.NumberOfRecords,
                Content = list,
            };

            return output;
        }



        /// <summary>
        /// Same steps as GetPageDetailsAsync, but joined with the staging repository's query so
        /// that staging rows fill Transaction.
        /// </summary>
        public async Task<Pagination<TransactionKDDIModel>> GetPageDetailsStagingAsync(Guid applicationId, TransactionKDDIQueryModel model)
        {
            var queryKDDI = BuildQuery(applicationId, model);
            // Uses the staging repository's BuildQuery, so the model's filters apply to
            // TransactionStaging rows.
            var queryTransaction = _transactionStagingRepository.BuildQuery(applicationId, model);

            var query = queryKDDI
                .Join(queryTransaction,
                    transactionKDDI => transactionKDDI.TransactionId,
                    transaction => transaction.TransactionId,
                    (transactionKDDI, transaction) => new { Transaction = transaction, TransactionKDDI = transactionKDDI }); // Anonymous type

            var sort = string.Empty;
            if (model.Sort == "Row")
            {
                query = query.OrderBy(x => x.TransactionKDDI.Row);
            }
            if (model.Sort == "-Row")
            {
                query = query.OrderByDescending(x => x.TransactionKDDI.Row);
            }

            var result = await query
                .GetPagedAsync(model.CurrentPage!.Value, model.PageSize!.Value, sort);

            var list = new List<TransactionKDDIModel>();
            if (result.TotalPages > 0)
            {
                foreach (var item in result.Content)
                {
                    var transactionKDDI = item.TransactionKDDI.AutoMap<TransactionKDDIEntity, TransactionKDDIModel>();
                    // The staging entity is mapped into the same TransactionModel type used for
                    // committed transactions, so callers see one model shape from both methods.
                    transactionKDDI.Transaction = item.Transaction.AutoMap<TransactionStagingEntity, TransactionModel>();
                    list.Add(transactionKDDI);
                }
            }

            var output = new Pagination<TransactionKDDIModel>
            {
                CurrentPage = result.CurrentPage,
                PageSize = result.PageSize,
                TotalPages = result.TotalPages,
                TotalRecords = result.TotalRecords,
                NumberOfRecords = result.NumberOfRecords,
                Content = list,
            };

            return output;
        }

        // Patch update logic
        private TransactionKDDIEntity PatchMapping(TransactionKDDIPatchModel item, TransactionKDDIEntity entity)
        {
            // For string fields:
            if (!string.IsNullOrWhiteSpace(item.Name))
            {
                // Only Name and Description can be patched. A null, empty or whitespace value
                // leaves the stored field unchanged, so a patch cannot clear either field.
                entity.Name = item.Name;
            }
            if (!string.IsNullOrWhiteSpace(item.Description))
            {
                entity.Description = item.Description;
            }

            return entity;
        }

        /// <summary>
        /// When the cache is enabled, the loaded entity is stored under BuildCacheKey(id). The key
        /// holds no application id, which is why FindAsync checks ApplicationId again on the
        /// result.
        /// </summary>
        private async Task<TransactionKDDIEntity?> GetOrCreateCache(Guid id, Func<Task<TransactionKDDIEntity?>> func)
        {
            // Cache is off, so every call goes to the database.
            if (!EnableCache())
            {
                return await func();
            }

            var key = BuildCacheKey(id);
            var output = await _cacheService.GetOrCreate(key, func);
            return output;
        }

        /// <summary>
        /// Called after every save, patch and delete for each affected id, so later reads do not
        /// return a stale cached entity once caching is turned on.
        /// </summary>
        private void InvalidCache(Guid id)
        {
            if (!EnableCache())
            {
                return;
            }

            var key = BuildCacheKey(id);
            _cacheService.Remove(key);
        }

        /// <summary>
        /// Guid.ToString() uses the hyphenated "D" format, so a key looks like "TransactionKDDI-"
        /// followed by a 36-character id.
        /// </summary>
        private string BuildCacheKey(Guid id) => $"{CachePrefix}{id.ToString()}";

        // Save single entity
        public async Task<TransactionKDDIEntity?> SaveAsync(Guid applicationId, TransactionKDDIEntity record, Guid actorId)
        {
            // Runs the list overload with a single record and returns its one output entity. It
            // throws ArgumentException("NotFound") if the list comes back empty.
            var entity = (await SaveAsync(applicationId, new List<TransactionKDDIEntity> { record }, actorId)).FirstOrDefault();
            if (entity == null)
            {
                throw new ArgumentException("NotFound");
            }
            return entity;
        }

        // Save multi entities with validation and bulk operation
        public async Task<IEnumerable<TransactionKDDIEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionKDDIEntity> records, Guid actorId)
        {
            // Materialised once, because the list is enumerated many times below and ids are
            // assigned to its items in place.
            var recordsList = records.ToList();
            var now = _dateTimeConverter.ConvertNowToUtc();

            // Check duplicates in input
            if (CheckUniqueCode())
            {
                // Groups with an empty or null Code are not reported, so many records with no Code
                // never count as duplicates of each other.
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

            // These sets feed the database conflict query. They are built even when the switches
            // are off, but are only used when one of the checks is on.
            var inputCodes = recordsList
                .Where(x => !string.IsNullOrEmpty(x.Code))
                .Select(x => x.Code)
                .ToHashSet();

            var inputNames = recordsList
                .Where(x => !string.IsNullOrEmpty(x.Name))
                .Select(x => x.Name)
                .ToHashSet();

            var conflictCodes = new List<string>();
            var conflictNames = new List<string>();

            // The database is queried only when a check is on and there are values to compare. If
            // both checks are on, the query matches rows by Code OR Name.
            if ((CheckUniqueCode() && inputCodes.Any()) || (CheckUniqueName() && inputNames.Any()))
            {
                var existsQuery = _dbContext.Set<TransactionKDDIEntity>()
                    .Where(x => x.ApplicationId == applicationId);

                if (CheckUniqueCode() && inputCodes.Any())
                {
                    existsQuery = existsQuery.Where(x => inputCodes.Contains(x.Code));
                }

                if (CheckUniqueName() && inputNames.Any())
                {
                    if (CheckUniqueCode() && inputCodes.Any())
                    {
                        existsQuery = existsQuery.Where(x => inputCodes.Contains(x.Code) || inputNames.Contains(x.Name));
                    }
                    else
                    {
                        existsQuery = existsQuery.Where(x => inputNames.Contains(x.Name));
                    }
                }

                // Only Id, Code and Name are projected, which is all the conflict test needs.
                var existingList = await existsQuery.Select(x => new { x.Id, x.Code, x.Name }).ToListAsync();

                var existingCodesMap = existingList.Where(x => !string.IsNullOrEmpty(x.Code)).ToDictionary(x => x.Code, x => x.Id);
                var existingNamesMap = existingList.Where(x => !string.IsNullOrEmpty(x.Name)).ToDictionary(x => x.Name, x => x.Id);

                foreach (var r in recordsList)
                {
                    // A stored Code counts as a conflict unless it belongs to the same row being
                    // saved. Example: input Id X with Code "A", where "A" is stored on row X,
                    // passes; a new record (empty Id) with Code "A" conflicts.
                    if (CheckUniqueCode() && !string.IsNullOrEmpty(r.Code) && existingCodesMap.TryGetValue(r.Code, out var id))
                    {
                        // Only a different id, or a new record, is reported, so re-saving a row
                        // with its own Code or Name does not fail.
                        if (r.Id == Guid.Empty || r.Id != id)
                        {
                            conflictCodes.Add(r.Code);
                        }
                    }

                    if (CheckUniqueName() && !string.IsNullOrEmpty(r.Name) && existingNamesMap.TryGetValue(r.Name, out var id2))
                    {
                        if (r.Id == Guid.Empty || r.Id != id2)
                        {
                            conflictNames.Add(r.Name);
                        }
                    }
                }
            }

            if (CheckUniqueCode() && conflictCodes.Any())
            {
                throw new ArgumentException($"Code(s) already exist in database: {string.Join(", ", conflictCodes)}");
            }

            if (CheckUniqueName() && conflictNames.Any())
            {
                throw new ArgumentException($"Name(s) already exist in database: {string.Join(", ", conflictNames)}");
            }

            // Only non-empty ids are looked up, through ListAllAsync and its ListId filter, so
            // existing rows come from this application only.
            var dicRecord = new Dictionary<Guid, TransactionKDDIEntity>();
            var idsToLoad = recordsList
                .Where(x => x.Id != Guid.Empty)
                .Select(x => x.Id)
                .ToHashSet();

            if (idsToLoad.Any())
            {
                // ToDictionary needs unique ids. The ids are unique here because ListAllAsync
                // returns database rows keyed by primary key.
                dicRecord = (await ListAllAsync(applicationId, new TransactionKDDIQueryModel
                {
                    ListId = idsToLoad
                })).ToDictionary(x => x.Id, x => x);
            }

            var insertRecords = new List<TransactionKDDIEntity>();
            var updateRecords = new List<TransactionKDDIEntity>();
            var outputRecords = new List<TransactionKDDIEntity>(recordsList.Count);

            foreach (var record in recordsList)
            {
                // An empty Id means a new row. A fresh Guid is written into the caller's object,
                // so the caller's record and the returned entity are the same instance.
                if (record.Id == Guid.Empty)
                {
                    // Insert new
                    record.Id = Guid.NewGuid();
                    record.CreatedOnDate = now;
                    record.ApplicationId = applicationId;
                    record.LastModifiedOnDate = now;
                    record.LastModifiedByUserId = actorId;
                    insertRecords.Add(record);
                    outputRecords.Add(record);
                    continue;
                }

                // A non-empty Id that exists in this application is updated. A non-empty Id that
                // was not found, including an id that belongs to another application, goes to the
                // else branch and is inserted with the id the caller gave.
                if (dicRecord.TryGetValue(record.Id, out TransactionKDDIEntity existingEntity))
                {

                    // Update existing
                    var entity = record.AutoMap<TransactionKDDIEntity, TransactionKDDIEntity>()!;
                    // The update writes a mapped copy of the input. CreatedOnDate and
                    // CreatedByUserId are taken from the stored row so that an update cannot
                    // change who created it or when.
                    entity.CreatedOnDate = existingEntity.CreatedOnDate;
                    entity.CreatedByUserId = existingEntity.CreatedByUserId;
                    entity.LastModifiedOnDate = now;
                    entity.LastModifiedByUserId = actorId;
                    entity.ApplicationId = applicationId;
                    updateRecords.Add(entity);
                    outputRecords.Add(entity);
                }
                else
                {
                    // Not found in db, treat as insert
                    record.CreatedOnDate = now;
                    // Inserted with the caller's id; only ApplicationId and the timestamps are set
                    // here.
                    record.ApplicationId = applicationId;
                    record.LastModifiedOnDate = now;
                    record.LastModifiedByUserId = actorId;
                    insertRecords.Add(record);
                    outputRecords.Add(record);
                }
            }

            // Inserts are written before updates, in chunks of 500. Example: 1,234 inserts run as
            // batches of 500, 500 and 234. Each bulk call writes directly, without SaveChanges.
            int batchSize = 500;
            for (int i = 0; i < insertRecords.Count; i += batchSize)
            {
                var batch = insertRecords.Skip(i).Take(batchSize).ToList();
                Log.Information($"Inserting batch {batch.Count}");
                await _dbContext.BulkInsertAsync(batch);
            }

            for (int i = 0; i < updateRecords.Count; i += batchSize)
            {
                var batch = updateRecords.Skip(i).Take(batchSize).ToList();
                Log.Information($"Updating batch {batch.Count}");
                await _dbContext.BulkUpdateAsync(batch);
            }


            // Output keeps input order: one entity per input record, either the updated copy or
            // the inserted record.
            foreach (var entity in outputRecords)
            {
                InvalidCache(entity.Id);
            }

            return outputRecords;
        }

        // Patch single entity
        public async Task<TransactionKDDIEntity?> PatchUpdateAsync(Guid applicationId, TransactionKDDIPatchModel record, Guid actorId)
        {
            // Patches one record through the list overload. It throws
            // ArgumentException("NotFound") if no entity comes back.
            var entity = (await PatchUpdateAsync(applicationId, new List<TransactionKDDIPatchModel> { record }, actorId)).FirstOrDefault();
            if (entity == null)
            {
                throw new ArgumentException("NotFound");
            }
            return entity;
        }

        // Patch multi entities with bulk operation similar to SaveAsync
        public async Task<IEnumerable<TransactionKDDIEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionKDDIPatchModel> records, Guid actorId)
        {
            // Materialised once so that each patch model is read in a single pass below.
            var recordsList = records.ToList();
            var now = _dateTimeConverter.ConvertNowToUtc();

            // Preload existing records by id
            var existingIds = recordsList.Where(r => r.Id != null && r.Id != Guid.Empty).Select(r => r.Id!.Value).Distinct().ToList();
            // Ids are de-duplicated before the lookup; null and empty ids are skipped because
            // those records always become inserts.
            Dictionary<Guid, TransactionKDDIEntity> dicRecord = new();

            if (existingIds.Any())
            {
                // Loaded with tracking and limited to this application, so an id owned by another
                // application is not found and the record is treated as an insert below.
                dicRecord = (await _dbContext.Set<TransactionKDDIEntity>()
                    .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
                    .ToListAsync())
                    .ToDictionary(e => e.Id, e => e);
            }

            var itemsToAdd = new List<TransactionKDDIEntity>();
            var itemsToUpdate = new List<TransactionKDDIEntity>();
            var result = new List<TransactionKDDIEntity>(recordsList.Count);

            foreach (var patchModel in recordsList)
            {
                TransactionKDDIEntity entity;
                bool isInsert = false;

                // Patch the stored row when its id is found; otherwise build a new entity. The
                // caller's id is kept if one was given, else a new Guid is created.
                if (patchModel.Id != null && patchModel.Id != Guid.Empty && dicRecord.TryGetValue(patchModel.Id.Value, out var existingEntity))
                {
                    entity = existingEntity;
                }
                else
                {
                    // Insert new entity
                    isInsert = true;
                    // A new entity starts with only identity and audit fields. PatchMapping then
                    // fills Name and Description, if the patch gives them.
                    entity = new TransactionKDDIEntity()
                    {
                        Id = patchModel.Id != null && patchModel.Id != Guid.Empty ? patchModel.Id.Value : Guid.NewGuid(),
                        ApplicationId = applicationId,
                        CreatedOnDate = now,
                        CreatedByUserId = actorId,
                    };
                }

                // Runs for inserts and updates alike. LastModified is always stamped, even when
                // the patch changed no field.
                entity = PatchMapping(patchModel, entity);
                entity.LastModifiedOnDate = now;
                entity.LastModifiedByUserId = actorId;

                if (isInsert)
                {
                    itemsToAdd.Add(entity);
                }
                else
                {
                    itemsToUpdate.Add(entity);
                }

                result.Add(entity);
            }

            // Same batching as SaveAsync: new rows are written first, then updates, 500 per bulk
            // call.
            int batchSize = 500;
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

            // Result order matches input order, one entity per patch model, including duplicates
            // of the same id.
            foreach (var entity in result)
            {
                InvalidCache(entity.Id);
            }

            return result;
        }

        // List all without pagination
        public async Task<IEnumerable<TransactionKDDIEntity>> ListAllAsync(Guid applicationId, TransactionKDDIQueryModel queryModel)
        {
            // Returns every matching row with no paging, for example all rows of one billing
            // period.
            var query = BuildQuery(applicationId, queryModel);
            return await query.ToListAsync();
        }

        // List page with pagination
        public async Task<Pagination<TransactionKDDIEntity>> GetPageAsync(Guid applicationId, TransactionKDDIQueryModel queryModel)
        {
            // Missing paging values are written back into the caller's model as page 1 with 20
            // rows.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            var query = BuildQuery(applicationId, queryModel);

            var sort = string.Empty;
            // An empty sort or "Row" orders by Row here and passes an empty sort string. Any other
            // value, for example "-Row", is passed on to GetPagedAsync unchanged.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("Row"))
            {
                query = query.OrderBy(x => x.Row);
            }
            else
            {
                sort = queryModel.Sort;
            }

            // The ! is satisfied because both values were defaulted above.
            return await query.GetPagedAsync(queryModel.CurrentPage!.Value, queryModel.PageSize!.Value, sort);
        }

        // Find by id from cache or db
        public async Task<TransactionKDDIEntity?> FindAsync(Guid applicationId, Guid id)
        {
            // Reads untracked, by id and application together, so the loader returns null for a
            // row owned by another application.
            var cached = await GetOrCreateCache(id, async () =>
            {
                return await _dbContext.TransactionKDDIEntity.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId);
            });
            // Checked again here because a cached entry is keyed only by id and could belong to
            // another application.
            return cached != null && cached.ApplicationId == applicationId ? cached : null;
        }

        // Delete single entity
        public async Task<TransactionKDDIEntity?> DeleteAsync(Guid applicationId, Guid id)
        {
            // Deletes one id through the list overload. It throws ArgumentException("NotFound")
            // when no row of this application has that id.
            var entity = (await DeleteAsync(applicationId, new List<Guid> { id })).FirstOrDefault();
            if (entity == null)
            {
                throw new ArgumentException("NotFound");
            }
            return entity;
        }

        // Delete multi entities
        public async Task<IEnumerable<TransactionKDDIEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Ids from other applications are not matched and are left alone. The result is an
            // empty list when nothing matches.
            var exists = await _dbContext.TransactionKDDIEntity
                .Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id))
                .ToListAsync();

            if (exists == null)
            {
                throw new ArgumentException("NotFound");
            }

            // The rows are deleted in bulk; SaveChangesAsync follows on the same context.
            await _dbContext.BulkDeleteAsync(exists);
            await _dbContext.SaveChangesAsync();

            foreach (var entity in exists)
            {
                InvalidCache(entity.Id);
            }

            return exists;
        }

        /// <summary>
        /// Entry point that currently runs only the product-config mapping for the given billing
        /// period.
        /// </summary>
        public async Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate)
        {
            await MapTransactionProductConfigAsync(applicationId, billingPeriodId, invoiceDate);
        }

        public async Task MapTransactionProductConfigAsync(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate)
        {
            try
            {
                // Raises this context's command timeout to 900 seconds for the two large UPDATEs
                // below.
                _dbContext.Database.SetCommandTimeout(900);

                // A ProductConfig value of '-' matches any KDDI value, and an empty KDDI CDKIND,
                // SVCMAIN, SVCSUB, ORIGTECH or DESTECH matches any config value; CALLDIR only
                // allows the '-' wildcard. If several config rows match one KDDI row, the
                // statement does not define which one supplies the values. The {0} placeholder
                // becomes a DbParameter.
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                        UPDATE tv
                        SET 
                            tv.Name = pc.TENSP,
                            tv.Code = pc.MASP,
                            tv.MACP = pc.MACP,
                            tv.IsSkipped = pc.IsSkipped
                        FROM [TransactionKDDI] tv
                        JOIN [ProductConfig] pc
                        ON 
                            (tv.CDKIND = pc.CDKIND OR tv.CDKIND = '' OR pc.CDKIND = '-')
                        AND (tv.CALLDIR = pc.CDIRCODE OR pc.CDIRCODE = '-')
                        AND (tv.SVCMAIN = pc.MSVCODE OR tv.SVCMAIN = '' OR pc.MSVCODE = '-')
                        AND (tv.SVCSUB = pc.SSVCODE OR tv.SVCSUB = '' OR pc.SSVCODE = '-')
                        AND (tv.ORIGTECH = pc.ORIGTECH OR tv.ORIGTECH = '' OR pc.ORIGTECH = '-')
                        AND (tv.DESTECH = pc.DESTECH OR tv.DESTECH = '' OR pc.DESTECH = '-')
                        WHERE tv.BillingPeriodId = {0}", new object[] { billingPeriodId });

                // Must run after the first UPDATE: it copies the Name, Code, MACP and IsSkipped
                // just written onto the joined TransactionStaging rows. It also writes Code into
                // MASP and rebuilds Description from the KDDI attribute columns, with ISNULL
                // keeping one null attribute from nulling the whole text.
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                   UPDATE t
                        SET 
                            t.[Description] = 'CDKIND: '+ ISNULL(tv.CDKIND,'')
                            + ', SVCMAIN: '+ ISNULL(tv.SVCMAIN ,'')
                            + ', SVCSUB: '+ ISNULL(tv.SVCSUB,'')
                            + ', ORIGTECH: '+ ISNULL(tv.ORIGTECH ,'')
                            + ', DESTTECH: '+ ISNULL(tv.DESTECH ,'')
                            + ', CALLDIR: '+ CAST(tv.CALLDIR AS VARCHAR) ,
                            t.Name = tv.Name,
                            t.Code = tv.Code,
                            t.MASP = tv.Code,
                            t.MACP = tv.MACP,
                            t.IsSkipped = tv.IsSkipped
                        FROM [TransactionStaging] t
                        JOIN [TransactionKDDI] tv
                        ON t.TransactionId = tv.TransactionId 
                        WHERE tv.BillingPeriodId = {0}", billingPeriodId);
            }
            catch (Exception e)
            {
                // Only the message is logged; throw; rethrows the same exception with its stack
                // trace.
                Log.Error(e.Message);
                throw;
            }


        }

        public async Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId)
        {
            try
            {
                // Wraps the id in a one-element list for the overload below and logs any failure
                // before rethrowing it.
                await DeleteOldTransactionAsync(applicationId, new List<Guid>() { billingPeriodId });
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                throw;
            }
        }


        public async Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodIds)
        {
            // An empty list returns before any SQL runs.
            if (!billingPeriodIds.Any())
            {
                return;
            }

            try
            {
                // Three full-table DELETEs can run longer than the default timeout, so it is set
                // to 900 seconds first.
                _dbContext.Database.SetCommandTimeout(900);

                // Build list of parameters safely
                var parameters = billingPeriodIds
                    .Select((id, index) => new SqlParameter($"@p{index}", id))
                    .ToList();
                // @appId is placed first; the billing period ids follow as @p0, @p1 and so on, in
                // input order.
                parameters.Insert(0, new SqlParameter("@appId", applicationId));

                // Build parameter placeholders
                var paramPlaceholders = string.Join(",", parameters.Select(p => p.ParameterName));

                // Xóa bảng Transaction
                var transactionSql = "DELETE FROM [Transaction] \n                        WHERE ApplicationId = @appId AND BillingPeriodId IN (" + paramPlaceholders + ")";
                // Rows are removed from Transaction, then TransactionStaging, then
                // TransactionKDDI, each in its own statement. Values go in as SqlParameters and
                // are never concatenated into the SQL text.
                await _dbContext.Database.ExecuteSqlRawAsync(transactionSql, parameters.ToArray());

                // Xóa bảng TransactionStaging
                var transactionStagingSql = "DELETE FROM [TransactionStaging] \n                        WHERE ApplicationId = @appId AND BillingPeriodId IN (" + paramPlaceholders + ")";
                // Same filter and the same parameter list as the Transaction delete, run against
                // the staging table.
                await _dbContext.Database.ExecuteSqlRawAsync(transactionStagingSql, parameters.ToArray());

                // Xóa bảng TransactionKDDI
                var transactionKDDISql = "DELETE FROM [TransactionKDDI] \n                        WHERE ApplicationId = @appId AND BillingPeriodId IN (" + paramPlaceholders + ")";
                // The KDDI rows are deleted last.
                await _dbContext.Database.ExecuteSqlRawAsync(transactionKDDISql, parameters.ToArray());


            }
            catch (Exception e)
            {
                // Logs the message and rethrows, so a failure part-way leaves any deletes that
                // already finished in place.
                Log.Error(e.Message);
                throw;
            }
        }

        #endregion
    }
}
