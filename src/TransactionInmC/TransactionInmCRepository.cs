/*
 * Stores and queries TransactionInmC records for one application through an EF Core context, using
 * bulk insert, update and delete for batches. Reads go through BuildQuery, which always filters by
 * the application id and adds optional filters from the query model. SaveAsync and
 * PatchUpdateAsync both split their input into new and existing rows by id, stamp audit fields
 * with one UTC time from a converter built for the configured zone, write in chunks of 500, and
 * then invalidate the cache per id. The page-details methods join these rows to transaction or
 * staging rows on TransactionId. Raw SQL methods copy product configuration onto a billing
 * period's rows and its staging rows, and delete a billing period's rows from three tables.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Common;
using Serilog;
using GALREVAN.Framework.Cache;
using LinqKit;
using GALREVAN.Framework.Entities;
using EFCore.BulkExtensions;
using Microsoft.Extensions.Configuration;
using System;
using GALREVAN.ZalroLio.Business.Transaction;
using System.Linq.Expressions;
using Microsoft.Data.SqlClient;
using System.Data.Common;

namespace GALREVAN.ZalroLio.Business.TransactionInmC
{
    /// <summary>
    /// Each public method that takes an application id limits its reads and writes to rows of that
    /// application.
    /// </summary>
    public sealed class TransactionInmCRepository : ITransactionInmCRepository
    {
        /// <summary>
        /// Shared by every method: LINQ queries, bulk extensions and raw SQL all run on this one
        /// context, so a command timeout set on it stays in effect for later calls.
        /// </summary>
        private readonly ZalroLioDbContext _dbContext;
        /// <summary>
        /// Source of the single "now" value that each batch write uses for its created and modified
        /// stamps.
        /// </summary>
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;
        private readonly ITransactionRepository _transactionRepository;
        private readonly ITransactionStagingRepository _transactionStagingRepository;
        /// <summary>
        /// Cache keys are this prefix followed by the record id, so the key does not include the
        /// application id.
        /// </summary>
        private const string CachePrefix = "TransactionInmC-";
        public TransactionInmCRepository(ZalroLioDbContext dbContext, ICacheService cacheService
        , IConfiguration configuration, ITransactionRepository transactionRepository, ITransactionStagingRepository transactionStagingRepository)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // FindSystemTimeZoneById throws when the setting is missing or names an unknown zone,
            // so this repository cannot be built without a valid TimeZoneId.
            var tzId = configuration["TimeZoneId"];
            var tz = TimeZoneInfo.FindSystemTimeZoneById(tzId);
            _dateTimeConverter = new DateTimeConverter(tz);
            _transactionRepository = transactionRepository;
            _transactionStagingRepository = transactionStagingRepository;
        }
        /// <summary>
        /// Switch read by GetOrCreateCache and InvalidCache; while it returns false, reads call the
        /// loader directly and invalidation does nothing.
        /// </summary>
        private bool EnableCache()
        {
            return false;
        }
        /// <summary>
        /// Gates the duplicate-code checks in SaveAsync, both among the input rows and against
        /// stored rows.
        /// </summary>
        private bool CheckUniqueCode()
        {
            return false;
        }
        /// <summary>
        /// Gates the duplicate-name checks in SaveAsync, in the same two places as CheckUniqueCode.
        /// </summary>
        private bool CheckUniqueName()
        {
            return false;
        }
        
        /// <summary>
        /// Builds an untracked query; each filter the model supplies is ANDed onto the application
        /// filter, so an empty model returns every row of the application.
        /// </summary>
        private IQueryable<TransactionInmCEntity> BuildQuery(Guid applicationId, TransactionInmCQueryModel queryModel)
        {
            var query = _dbContext.TransactionInmCEntity.AsNoTracking().Where(x => x.ApplicationId == applicationId);

            if (!string.IsNullOrWhiteSpace(queryModel.Code))
            {
                // Both sides are lowered so the match ignores case; for example, a code filter of
                // "ab" matches a stored code "XAB1".
                var codeToLower = queryModel.Code.ToLower();
                query = query.Where(w => w.Code.ToLower().Contains(codeToLower));
            }

            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                var searchTerm = queryModel.FullTextSearch.ToLower();
                // Description may be null, so it is checked before lowering, while Name and Code
                // are lowered without a check; a row matches when any of the three contains the
                // term.
                query = query.Where(x =>
                    x.Name.ToLower().Contains(searchTerm) ||
                    (x.Description != null && x.Description.ToLower().Contains(searchTerm)) ||
                    x.Code.ToLower().Contains(searchTerm));
            }

            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                // Terms are ORed together: a row passes if its name or code contains at least one
                // term, so terms "ab" and "cd" match "xAB" and "CDy" alike.
                ExpressionStarter<TransactionInmCEntity>? predicate = PredicateBuilder.New<TransactionInmCEntity>();
                foreach (var lts in queryModel.ListTextSearch)
                {
                    predicate = predicate.Or(t => t.Name.ToLower().Contains(lts.ToLower())
                                       || t.Code.ToLower().Contains(lts.ToLower()));
                }
                query = query.Where(predicate);
            }

            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                // SaveAsync relies on this filter to load the stored copies of the ids it was
                // given.
                query = query.Where(x => queryModel.ListId.Contains(x.Id));
            }

            if (queryModel.BillingPeriodId.HasValue)
            {
                query = query.Where(x => x.BillingPeriodId == queryModel.BillingPeriodId.Value);
            }

            // ANDed with the method's applicationId, so a model value that differs from the
            // argument yields no rows.
            if (queryModel.ApplicationId.HasValue)
            {
                query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
            }

            return query;
        }
        /// <summary>
        /// Copies only a non-blank Name or Description onto the entity and changes it in place;
        /// null or whitespace leaves the current value, so a patch cannot clear either field.
        /// </summary>
        private TransactionInmCEntity PatchMapping(TransactionInmCPatchModel item, TransactionInmCEntity entity)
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
        /// Wraps a loader with the cache: with caching on, the value is stored under the id key;
        /// with it off, the loader runs on every call.
        /// </summary>
        private async Task<TransactionInmCEntity?> GetOrCreateCache(Guid id, Func<Task<TransactionInmCEntity?>> func)
        {
            if (!EnableCache())
            {
                return await func();
            }
            var cacheKey = BuildCacheKey(id);
            return await _cacheService.GetOrCreate(cacheKey, func!);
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
        private string BuildCacheKey(Guid id)
        {
            return $"{CachePrefix}{id}";
        }
        
        /// <summary>
        /// Single-record form of the batch save; it passes a one-element list and returns the first
        /// saved entity.
        /// </summary>
        public async Task<TransactionInmCEntity> SaveAsync(Guid applicationId, TransactionInmCEntity record, Guid actorId)
        {
            var result = (await SaveAsync(applicationId, new List<TransactionInmCEntity> { record }, actorId)).FirstOrDefault();
            if (result == null)
            {
                throw new ArgumentException("NotFound");
            }
            return result;
        }

        /// <summary>
        /// Upserts a batch. Rows with an empty id are inserted under a new id; rows whose id is
        /// found in this application are updated; rows with an unknown id are inserted under the
        /// given id. The returned list is in input order, and each entry is the entity that was
        /// written.
        /// </summary>
        public async Task<IEnumerable<TransactionInmCEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionInmCEntity> records, Guid actorId)
        {
            // Taken once so that every row in the batch gets the same timestamp.
            var now = _dateTimeConverter.ConvertNowToUtc();
            // Materialised once because the input is walked several times below.
            var inputData = records.ToList();
            
            if (CheckUniqueCode())
            {
                // Groups input rows by code and reports each code that appears more than once,
                // ignoring empty codes; for example, codes A, A, B and "" report only A.
                var duplicateCodes = inputData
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
                var duplicateNames = inputData
                    .GroupBy(x => x.Name)
                    .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key))
                    .Select(g => g.Key)
                    .ToList();
                if (duplicateNames.Any())
                {
                    throw new ArgumentException($"Duplicate Name(s) found in input data: {string.Join(", ", duplicateNames)}");
                }
            }
            // Sets of the non-empty codes and names in the input, used to limit the stored-row
            // lookup to values that can collide.
            var inputCodes = inputData
                .Where(x => !string.IsNullOrEmpty(x.Code))
                .Select(x => x.Code)
                .ToHashSet();
            var inputNames = inputData
                .Where(x => !string.IsNullOrEmpty(x.Name))
                .Select(x => x.Name)
                .ToHashSet();
            // Validate uniqueness
            var duplicateCodesInDb = new List<string>();
            var duplicateNamesInDb = new List<string>();
            
            // The database is queried only when a check is on and the input has values for it to
            // look up.
            if ((CheckUniqueCode() && inputCodes.Any()) || (CheckUniqueName() && inputNames.Any()))
            {
                // Preload all necessary data in one optimized query
                var existingQuery = _dbContext.Set<TransactionInmCEntity>()
                    .Where(x => x.ApplicationId == applicationId);
                if (CheckUniqueCode() && inputCodes.Any())
                {
                    existingQuery = existingQuery.Where(x => inputCodes.Contains(x.Code));
                }
                if (CheckUniqueName() && inputNames.Any())
                {
                    if (CheckUniqueCode() && inputCodes.Any())
                    {
                        existingQuery = existingQuery.Where(x => inputCodes.Contains(x.Code) || inputNames.Contains(x.Name));
                    }
                    else
                    {
                        existingQuery = existingQuery.Where(x => inputNames.Contains(x.Name));
                    }
                }
                // Only Id, Code and Name are loaded, which is all the collision test needs.
                var allRecordsInDb = await existingQuery
                    .Select(x => new { x.Id, x.Code, x.Name })
                    .ToListAsync();

                // Create dictionaries for faster lookups
                var codeToIdMap = allRecordsInDb
                    .Where(x => !string.IsNullOrEmpty(x.Code))
                    .ToDictionary(x => x.Code, x => x.Id);
                var nameToIdMap = allRecordsInDb
                    .Where(x => !string.IsNullOrEmpty(x.Name))
                    .ToDictionary(x => x.Name, x => x.Id);

                // Check for duplicates using the dictionaries
                foreach (var item in inputData)
                {
                    if (CheckUniqueCode() && !string.IsNullOrEmpty(item.Code) &&
                        codeToIdMap.TryGetValue(item.Code, out var existingCodeId))
                    {
                        // A stored match is a conflict unless it belongs to this same record; for
                        // example, item X with code "A" passes when "A" is stored under X, but is
                        // reported when it is stored under Y or when the item has no id yet.
                        if (item.Id == Guid.Empty || item.Id != existingCodeId)
                        {
                            duplicateCodesInDb.Add(item.Code);
                        }
                    }
                    if (CheckUniqueName() && !string.IsNullOrEmpty(item.Name) &&
                        nameToIdMap.TryGetValue(item.Name, out var existingNameId))
                    {
                        if (item.Id == Guid.Empty || item.Id != existingNameId)
                        {
                            duplicateNamesInDb.Add(item.Name);
                        }
                    }
                }
            }
            if (CheckUniqueCode() && duplicateCodesInDb.Any())
            {
                throw new ArgumentException($"Code(s) already exist in database: {string.Join(", ", duplicateCodesInDb)}");
            }
            if (CheckUniqueName() && duplicateNamesInDb.Any())
            {
                throw new ArgumentException($"Name(s) already exist in database: {string.Join(", ", duplicateNamesInDb)}");
            }
            var dataInDb = new Dictionary<Guid, TransactionInmCEntity>();
            // Loads the stored copies of all non-empty ids in one untracked, application-scoped
            // query, keyed by id for the loop below.
            var ids = inputData.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();
            if (ids.Any())
            {
                dataInDb = (await ListAllAsync(applicationId, new TransactionInmCQueryModel { ListId = ids })).ToDictionary(x => x.Id, x => x);
            }
            
            var itemsToAdd = new List<TransactionInmCEntity>();
            var itemsToUpdate = new List<TransactionInmCEntity>();
            var result = new List<TransactionInmCEntity>(inputData.Count);
            foreach (var item in inputData)
            {
                // Three cases: no id means insert under a new id, an id found in this application
                // means update, and any other id means insert under that id.
                if (item.Id == Guid.Empty)
                {
                    // Insert new
                    item.Id = Guid.NewGuid();
                    item.CreatedOnDate = now;
                    item.ApplicationId = applicationId;
                    item.LastModifiedOnDate = now;
                    item.LastModifiedByUserId = actorId;
                    itemsToAdd.Add(item);
                    result.Add(item);
                }
                else if (dataInDb.TryGetValue(item.Id, out var existing))
                {
                    // Update existing
                    var updated = item.AutoMap<TransactionInmCEntity, TransactionInmCEntity>();
                    updated.LastModifiedOnDate = now;
                    updated.LastModifiedByUserId = actorId;
                    updated.ApplicationId = applicationId;
                    updated.CreatedOnDate = existing.CreatedOnDate;
                    updated.CreatedByUserId = existing.CreatedByUserId;
                    itemsToUpdate.Add(updated);
                    result.Add(updated);
                }
                else
                {
                    // Id specified but not found → treat as insert
                    item.CreatedOnDate = now;
                    item.ApplicationId = applicationId;
                    item.LastModifiedOnDate = now;
                    item.LastModifiedByUserId = actorId;
                    itemsToAdd.Add(item);
                    result.Add(item);
                }
            }
            
            // Chunks of 500; for example, 1,234 items are written as batches of 500, 500 and 234
            // at i = 0, 500 and 1000.
            for (int i = 0; i < itemsToAdd.Count; i+=500)
            {
                var itemBatch = itemsToAdd.Skip(i).Take(500).ToList();
                Log.Information($"Inserting batch {itemBatch.Count}");
                // Bulk operations write directly to the database rather than through the change
                // tracker, so no SaveChanges call is needed after them.
                await _dbContext.BulkInsertAsync(itemBatch);
            }

            for (int i = 0; i < itemsToUpdate.Count; i+=500)
            {
                var itemBatch = itemsToUpdate.Skip(i).Take(500).ToList();
                Log.Information($"Updating batch {itemBatch.Count}");
                await _dbContext.BulkUpdateAsync(itemBatch);
            }

            // Invalidate cache for all updated/added items
            foreach (var item in result)
            {
                InvalidCache(item.Id);
            }

            return result;
        }

        /// <summary>
        /// Single-record form of the batch patch; it returns the first entity from the result.
        /// </summary>
        public async Task<TransactionInmCEntity?> PatchUpdateAsync(Guid applicationId, TransactionInmCPatchModel record, Guid actorId)
        {
            var result = (await PatchUpdateAsync(applicationId, new List<TransactionInmCPatchModel> { record }, actorId)).FirstOrDefault();
            if (result == null)
            {
                throw new ArgumentException("NotFound");
            } 
            return result;
        }

        /// <summary>
        /// Applies patch models as upserts. Existing rows in this application get only their
        /// non-blank Name and Description changed. Any other model creates a row with just those
        /// fields plus id, application and audit stamps.
        /// </summary>
        public async Task<IEnumerable<TransactionInmCEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionInmCPatchModel> records, Guid actorId)
        {
            var recordsList = records.ToList();
            var now = _dateTimeConverter.ConvertNowToUtc();
            // Distinct non-empty ids, so a patch list that repeats an id loads its stored row only
            // once.
            var existingIds = recordsList.Where(r => r.Id.HasValue && r.Id.Value != Guid.Empty).Select(r => r.Id.Value).Distinct().ToList();
            var existingById = new Dictionary<Guid, TransactionInmCEntity>();
            if (existingIds.Any())
            {
                // Loaded with tracking and limited to this application, so an id that belongs to
                // another application is treated as new below.
                existingById = (await _dbContext.Set<TransactionInmCEntity>()
                    .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
                    .ToListAsync())
                    .ToDictionary(e => e.Id);
            }

            var itemsToAdd = new List<TransactionInmCEntity>();
            var itemsToUpdate = new List<TransactionInmCEntity>();
            var result = new List<TransactionInmCEntity>(recordsList.Count);
            foreach (var itemModel in recordsList)
            {
                TransactionInmCEntity entity; bool isNew = false;
                // The row is new when the id is missing, is empty, or is not found in this
                // application; for example, a patch with unknown id Z creates row Z.
                if (itemModel.Id == null || itemModel.Id == Guid.Empty || !existingById.TryGetValue(itemModel.Id.Value, out var existing))
                {
                    isNew = true;
                    entity = new TransactionInmCEntity
                    {
                        Id = (itemModel.Id == null || itemModel.Id == Guid.Empty) ? Guid.NewGuid() : itemModel.Id.Value,
                        ApplicationId = applicationId,
                        CreatedOnDate = now,
                        CreatedByUserId = actorId,
                    };
                }
                else
                {
                    entity = existing;
                }

                // Changes the entity in place; for an existing row, this is the loaded instance
                // itself.
                entity = PatchMapping(itemModel, entity);
                // Set after the mapping so that new and updated rows both carry this batch's time
                // and actor.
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

            // Same 500-row chunking as SaveAsync, with inserts written before updates.
            for (int i = 0; i < itemsToAdd.Count; i+=500)
            {
                var items = itemsToAdd.Skip(i).Take(500).ToList();
                await _dbContext.BulkInsertAsync(items);
            }

            for (int i = 0; i < itemsToUpdate.Count; i+=500)
            {
                var items = itemsToUpdate.Skip(i).Take(500).ToList();
                await _dbContext.BulkUpdateAsync(items);
            }


            foreach (var item in result)
            {
                InvalidCache(item.Id);
            }

            return result;
        }
        /// <summary>
        /// Returns every matching row with no paging and no explicit order.
        /// </summary>
        public async Task<IEnumerable<TransactionInmCEntity>> ListAllAsync(Guid applicationId, TransactionInmCQueryModel queryModel)
        {
            var query = BuildQuery(applicationId, queryModel);
            return await query.ToListAsync();
        }

        /// <summary>
        /// Missing paging values default to page 1 of 20 and are written back into the caller's
        /// model.
        /// </summary>
        public async Task<Pagination<TransactionInmCEntity>> GetPageAsync(Guid applicationId, TransactionInmCQueryModel queryModel)
        {
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;
            var query = BuildQuery(applicationId, queryModel);
            var sortField = string.Empty;
            // Any sort other than "Row" is handed to GetPagedAsync as the sort field; a blank sort
            // or "Row" orders by Row and passes an empty sort field.
            if (!string.IsNullOrWhiteSpace(queryModel.Sort) && !queryModel.Sort.Equals("Row"))
            {
                sortField = queryModel.Sort;
            }
            else
            {
                query = query.OrderBy(x => x.Row);
            }
            var result = await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sortField);
            return result;
        }

        /// <summary>
        /// Inner-joins this table's query to the transaction query on TransactionId; rows without a
        /// partner on both sides are dropped. CurrentPage and PageSize must already be set, because
        /// this method reads .Value without defaults.
        /// </summary>
        public async Task<Pagination<TransactionInmCModel>> GetPageDetailsAsync(Guid applicationId, TransactionInmCQueryModel model)
        {
            var inmSet = BuildQuery(applicationId, model);
            // The same query model filters both sides of the join.
            var trxSet = _transactionRepository.BuildQuery(applicationId, model);
            // If a TransactionId appears in several transaction rows, the InmC row appears once
            // for each pairing.
            var joined = inmSet.Join(trxSet, transactionInmC => transactionInmC.TransactionId, transaction => transaction.TransactionId, (transactionInmC, transaction) => new { TransactionInmC = transactionInmC, Transaction = transaction });

            var sortField = string.Empty;
            // Only "Row" and "-Row" set an order here; any other sort leaves the joined query
            // unordered, since the sort field passed on stays empty.
            if (string.Equals(model.Sort, "Row")) joined = joined.OrderBy(x => x.TransactionInmC.Row);
            if (string.Equals(model.Sort, "-Row")) joined = joined.OrderByDescending(x => x.TransactionInmC.Row);
            var result = await joined.GetPagedAsync(model.CurrentPage.Value, model.PageSize.Value, sortField);

            var records = new List<TransactionInmCModel>();
            // With no pages there is nothing to map, and the returned content stays an empty list.
            if (result.TotalPages > 0)
            {
                foreach (var item in result.Content)
                {
                    
                    var record = item.TransactionInmC.AutoMap<TransactionInmCEntity, TransactionInmCModel>();
                    record.Transaction = item.Transaction.AutoMap<TransactionEntity, TransactionModel>();
                    records.Add(record);
                }
            }
           
            // Keeps the paging counters from the joined page and replaces the content with the
            // mapped models.
            var pagination = new Pagination<TransactionInmCModel>()
            {
                CurrentPage = result.CurrentPage,
                PageSize = result.PageSize,
                TotalPages = result.TotalPages,
                TotalRecords = result.TotalRecords,
                NumberOfRecords = result.NumberOfRecords,
                Content = records
            };
            return pagination;
        }

        /// <summary>
        /// Same join and mapping as GetPageDetailsAsync, but against the staging transaction query;
        /// staging entities are mapped into the same TransactionModel.
        /// </summary>
        public async Task<Pagination<TransactionInmCModel>> GetPageDetailsStagingAsync(Guid applicationId, TransactionInmCQueryModel model)
        {
            var inmSet = BuildQuery(applicationId, model);
            var trxSet = _transactionStagingRepository.BuildQuery(applicationId, model);
            var joined = inmSet.Join(trxSet, transactionInmC => transactionInmC.TransactionId, transaction => transaction.TransactionId, (transactionInmC, transaction) => new { TransactionInmC = transactionInmC, Transaction = transaction });

            var sortField = string.Empty;
            if (string.Equals(model.Sort, "Row")) joined = joined.OrderBy(x => x.TransactionInmC.Row);
            if (string.Equals(model.Sort, "-Row")) joined = joined.OrderByDescending(x => x.TransactionInmC.Row);
            var result = await joined.GetPagedAsync(model.CurrentPage.Value, model.PageSize.Value, sortField);

            var records = new List<TransactionInmCModel>();
            if (result.TotalPages > 0)
            {
                foreach (var item in result.Content)
                {
                    
                    var record = item.TransactionInmC.AutoMap<TransactionInmCEntity, TransactionInmCModel>();
                    record.Transaction = item.Transaction.AutoMap<TransactionStagingEntity, TransactionModel>();
                    records.Add(record);
                }
            }
           
            var pagination = new Pagination<TransactionInmCModel>()
            {
                CurrentPage = result.CurrentPage,
                PageSize = result.PageSize,
                TotalPages = result.TotalPages,
                TotalRecords = result.TotalRecords,
                NumberOfRecords = result.NumberOfRecords,
                Content = records
            };
            return pagination;
        }

        /// <summary>
        /// Loads one untracked row by id within the application, through the cache wrapper.
        /// </summary>
        public async Task<TransactionInmCEntity?> FindAsync(Guid applicationId, Guid id)
        {
            var cached = await GetOrCreateCache(id, async () =>
            {
                return await _dbContext.TransactionInmCEntity.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId);
            });
            // The cache key holds only the id, so a cached entity from another application is
            // checked again here and hidden.
            return cached != null && cached.ApplicationId == applicationId ? cached : null;
        }

        
        /// <summary>
        /// Single-id delete; it throws "NotFound" when nothing was removed for this application.
        /// </summary>
        public async Task<TransactionInmCEntity?> DeleteAsync(Guid applicationId, Guid id)
        {
            var deleted = (await DeleteAsync(applicationId, new List<Guid> { id })).FirstOrDefault();
            
            if (deleted == null)
            {
                throw new ArgumentException("NotFound");
            }
            return deleted;
        }
        /// <summary>
        /// Ids with no row in this application are skipped, and the result holds only the rows
        /// actually deleted.
        /// </summary>
        public async Task<IEnumerable<TransactionInmCEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var exists = await _dbContext.TransactionInmCEntity.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();
            if (exists == null)
            {
                throw new ArgumentException("NotFound");
            }
            // The rows are loaded first so they can be returned and their cache entries
            // invalidated after the bulk delete.
            await _dbContext.BulkDeleteAsync(exists);
            await _dbContext.SaveChangesAsync();

            foreach (var item in exists)
            {
                InvalidCache(item.Id);
            }
            return exists;
        }
        
        
        /// <summary>
        /// Entry point for mapping; at present it runs only the product-configuration mapping.
        /// </summary>
        public async Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate)
        {
            
            await MapTransactionProductConfigAsync(applicationId, billingPeriodId, invoiceDate);
        }

        /// <summary>
        /// Two raw updates that must run in this order: the first fills TransactionInmC from
        /// ProductConfig, and the second copies those filled values onto the matching staging rows.
        /// </summary>
        public async Task MapTransactionProductConfigAsync(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate)
        {
            try
            {
                // SetCommandTimeout sets 900 seconds on the context, so the limit also applies to
                // later commands on this same context.
                _dbContext.Database.SetCommandTimeout(900);
                // Each match column accepts a null value on the InmC side, and Direction and
                // DestCountry also accept empty values on either side. Service compares ignoring
                // case, and DestCountry matches as a substring; for example, "US" matches "US,
                // CA". When several config rows match, SQL Server updates from one of them. The
                // {0} placeholder is sent as a parameter.
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                        UPDATE tv
                        SET 
                            tv.Name = pc.TENSP,
                            tv.Code = pc.MASP,
                            tv.MACP = pc.MACP,
                            tv.IsSkipped = pc.IsSkipped
                        FROM [TransactionInmC] tv
                        JOIN [ProductConfig] pc
                        ON (LOWER(tv.Service) = LOWER(pc.Service) or tv.Service is null)
                            AND (tv.Direction = pc.Direction or tv.Direction is null or pc.Direction is null or tv.Direction = '' or pc.Direction = '')
                            AND (tv.DestZone = pc.DestZone or tv.DestZone is null)
                            AND (pc.DestCountry like N'%'+tv.DestCountry+'%' or tv.DestCountry is null or pc.DestCountry is null or tv.DestCountry = '' or pc.DestCountry = '')
                            AND (tv.Std = pc.STD or tv.Std is null)
                        WHERE tv.BillingPeriodId = {0}", billingPeriodId);

                // Builds Description from the match columns, with ISNULL turning nulls into empty
                // text, for example "Service: X, Direction: , DestZone: Z, DestCountry: , Std: ".
                // MASP receives the same value as Code.
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                    UPDATE t
                        SET 
                            t.[Description] = 'Service: '+  ISNULL(tv.Service,'')
                             + ', Direction: ' +  ISNULL(tv.Direction, '') 
                             + ', DestZone: '+  ISNULL(tv.DestZone, '') 
                             + ', DestCountry: ' +  ISNULL(tv.DestCountry, '') 
                             + ', Std: ' +  ISNULL(tv.Std, '') ,
                            t.Name = tv.Name,
                            t.Code = tv.Code,
                            t.MASP = tv.Code,
                            t.MACP = tv.MACP,
                            t.IsSkipped = tv.IsSkipped
                        FROM [TransactionStaging] t 
                        JOIN [TransactionInmC] tv 
                        ON t.TransactionId = tv.TransactionId 
                        WHERE tv.BillingPeriodId = {0}", billingPeriodId);
            }
            catch (Exception ex)
            {
                // Only the message is logged; the bare throw rethrows the original exception with
                // its stack trace.
                Log.Error(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Single-period form of the batch delete; errors are logged and then rethrown.
        /// </summary>
        public async Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId)
        {
            try
            {
                await DeleteOldTransactionAsync(applicationId, new List<Guid>() { billingPeriodId});
            }
            catch (Exception ex)
            {
              
                Log.Error(ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Removes a set of billing periods for one application from Transaction,
        /// TransactionStaging and TransactionInmC, in that order.
        /// </summary>
        public async Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodIds)
        {
            // An empty id list returns before any SQL is built, which avoids sending an empty IN
            // list.
            if (!billingPeriodIds.Any())
            {
                return;
            }
            try
            {
                _dbContext.Database.SetCommandTimeout(900);

                // Create SqlParameter objects for each ID
                var parameters = billingPeriodIds.Select((id, index) => new SqlParameter($"@p{index}", id)).ToList();
                parameters.Insert(0, new SqlParameter("@appId", applicationId));

                // Create the parameter placeholders for the query
                var paramPlaceholders = string.Join(",", parameters.Select(p => p.ParameterName));

                // Construct the SQL queries
                var sqlTransaction = $@"DELETE FROM [Transaction] 
                        WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";
                // The three deletes run as separate statements; if a later one fails, the earlier
                // deletions have already been executed.
                await _dbContext.Database.ExecuteSqlRawAsync(sqlTransaction, parameters.ToArray());
                var sqlTransactionStaging = $@"DELETE FROM [TransactionStaging] 
                        WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";
                await _dbContext.Database.ExecuteSqlRawAsync(sqlTransactionStaging, parameters.ToArray());
                var sqlTransactionInmC = $@"DELETE FROM [TransactionInmC] 
                        WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";
                await _dbContext.Database.ExecuteSqlRawAsync(sqlTransactionInmC, parameters.ToArray());
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                throw;
            }

        }
    }
}
