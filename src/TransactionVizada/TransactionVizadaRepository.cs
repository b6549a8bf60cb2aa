/*
 * Stores, queries and deletes TransactionVizada rows for one application. It also runs set-based
 * SQL that fills their product fields from ProductConfig and copies those fields onto
 * TransactionStaging rows. Reads go through BuildQuery, which adds optional filters to an
 * untracked query, and the detail page methods join that query with the transaction or staging
 * repository's query on TransactionId. Writes split the input into inserts and updates by Id,
 * stamp audit fields with one UTC time per call, and send rows in bulk batches of 500, optionally
 * to the staging table. A per-id cache wraps FindAsync and is cleared after writes and deletes,
 * but EnableCache returns false, so every read goes to the database.
 */
using EFCore.BulkExtensions;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using GALREVAN.ZalroLio.Business.Transaction;

namespace GALREVAN.ZalroLio.Business.TransactionVizada
{
    /// <summary>
    /// Holds no state beyond the injected context and services. All methods share one DbContext, so
    /// a command timeout set by the SQL methods stays on it for later calls.
    /// </summary>
    public sealed class TransactionVizadaRepository : ITransactionVizadaRepository
    {
        /// <summary>
        /// Serves both LINQ queries and raw SQL. DeleteAsync and PatchUpdateAsync load tracked
        /// entities from it, while the other reads use AsNoTracking.
        /// </summary>
        private readonly ZalroLioDbContext _dbContext;
        /// <summary>
        /// Built once from the configured time zone; its ConvertNowToUtc value stamps CreatedOnDate
        /// and LastModifiedOnDate.
        /// </summary>
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;
        /// <summary>
        /// These two repositories supply the transaction-side queries joined in GetPageDetailsAsync
        /// and GetPageDetailsStagingAsync respectively.
        /// </summary>
        private readonly ITransactionRepository _transactionRepository;
        private readonly ITransactionStagingRepository _transactionStagingRepository;

        public TransactionVizadaRepository(ZalroLioDbContext dbContext, ICacheService cacheService, ITransactionRepository transactionRepository, IConfiguration configuration, ITransactionStagingRepository transactionStagingRepository)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // Reads the TimeZoneId setting. FindSystemTimeZoneById throws if the setting is
            // missing or names no time zone on this host, so construction fails before any
            // conversion is attempted.
            var timeZoneId = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            _dateTimeConverter = new DateTimeConverter(timeZoneId);
            _transactionRepository = transactionRepository;
            _transactionStagingRepository = transactionStagingRepository;
        }

        //implement cache
        private bool EnableCache()
        {
            // Returning false makes GetOrCreateCache call the loader directly and makes
            // InvalidCache do nothing.
            return false;
        }

        //code verify in Save/Update method
        private bool CheckUniqueCode()
        {
            // While this returns false, SaveAsync skips both the in-input and the database code
            // checks.
            return false;
        }

        //name verify in Save/Update method
        private bool CheckUniqueName()
        {
            // While this returns false, SaveAsync skips both the in-input and the database name
            // checks.
            return false;
        }

        /// <summary>
        /// Builds an untracked TransactionEntity query for one application, with an optional
        /// case-insensitive substring match on Code; a whitespace-only Code adds no filter.
        /// </summary>
        private IQueryable<TransactionEntity> BuildQueryTransaction(Guid applicationId, TransactionQueryModel queryModel)
        {
            //Chuẩn bị IQueryable từ Database
            var query = _dbContext.TransactionEntity.AsNoTracking().Where(x => x.ApplicationId == applicationId);
            //Lọc dữ liệu theo điều kiện search
            if (!string.IsNullOrWhiteSpace(queryModel.Code))
            {
                // Lowering both sides makes the match case-insensitive whatever the column
                // collation, e.g. "ab" matches Code "XAB1".
                var codeSearch = queryModel.Code.ToLower();
                query = query.Where(w => w.Code.ToLower().Contains(codeSearch));
            }

            return query;
        }

        /// <summary>
        /// Every filter is ANDed onto the application filter and is skipped when its model field is
        /// null, empty or whitespace, so an empty query model lists all rows of the application.
        /// The result is untracked and unordered, and callers add the ordering.
        /// </summary>
        private IQueryable<TransactionVizadaEntity> BuildQuery(Guid applicationId, TransactionVizadaQueryModel queryModel)
        {
            //Chuẩn bị IQueryable từ Database
            var query = _dbContext.TransactionVizadaEntity.AsNoTracking().Where(x => x.ApplicationId == applicationId);
            //Lọc dữ liệu theo điều kiện search

            if (!string.IsNullOrWhiteSpace(queryModel.Code))
            {
                var codeSearch = queryModel.Code.ToLower();
                query = query.Where(w => w.Code.ToLower().Contains(codeSearch));
            }

            if (!string.IsNullOrWhiteSpace(queryModel.Calsig))
            {
                var calsigSearch = queryModel.Calsig.ToLower();
                // CALSIG is matched the same way as Code: lower-cased substring containment.
                query = query.Where(w => w.CALSIG.ToLower().Contains(calsigSearch));
            }

            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                var searchTerm = queryModel.FullTextSearch.ToLower();
                // A row matches when its Name, Description or Code contains the term. The null
                // check on Description means a row without a description can still match on Name
                // or Code.
                query = query.Where(x =>
                    x.Name.ToLower().Contains(searchTerm) ||
                    (x.Description != null && x.Description.ToLower().Contains(searchTerm))||
                    x.Code.ToLower().Contains(searchTerm));
            }

            if (queryModel.ListTextSearch is not null && queryModel.ListTextSearch.Any())
            {
                // Each term adds an OR branch, so a row matches when its Name or Code contains any
                // one term, ignoring case. For example, terms ["ab", "cd"] keep rows where either
                // appears.
                var predicate = PredicateBuilder.New<TransactionVizadaEntity>();
                foreach (var lts in queryModel.ListTextSearch)
                {
                    predicate.Or(t => t.Name.ToLower().Contains(lts.ToLower())
                                        || t.Code.ToLower().Contains(lts.ToLower()));
                }
                query = query.Where(predicate);
            }

            if (queryModel.ListId is not null && queryModel.ListId.Any())
            {
                // Restricts the query to the given Ids; SaveAsync uses this through ListAllAsync
                // to load the rows it will update.
                query = query.Where(x => queryModel.ListId.Contains(x.Id));
            }

            if (queryModel.BillingPeriodId.HasValue)
            {
                query = query.Where(x => x.BillingPeriodId == queryModel.BillingPeriodId.Value);
            }

            if (queryModel.ApplicationId.HasValue)
            {
                // This filter is ANDed with the applicationId filter above, so a different value
                // here yields no rows.
                query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
            }

            return query;
        }

        /// <summary>
        /// Copies only a non-blank Name and Description onto the entity and returns the same
        /// instance. A null or whitespace value leaves the field unchanged, so a patch cannot clear
        /// either field.
        /// </summary>
        private TransactionVizadaEntity PatchMapping(TransactionVizadaPatchModel item, TransactionVizadaEntity entity)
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

        #region Cache
        /// <summary>
        /// With caching off, the loader runs on every call. Otherwise the cache service returns the
        /// entity stored under the id key, or runs the loader to fill it.
        /// </summary>
        private async Task<TransactionVizadaEntity> GetOrCreateCache(Guid id, Func<Task<TransactionVizadaEntity>> func)
        {
            if (!EnableCache())
            {
                return await func.Invoke();
            }
            string key = BuildCacheKey(id);
            return await _cacheService.GetOrCreate<TransactionVizadaEntity>(key, func);
        }

        /// <summary>
        /// Removes the id key after a write or delete so that a later FindAsync reloads the row;
        /// does nothing while caching is off.
        /// </summary>
        private void InvalidCache(Guid id)
        {
            if (!EnableCache())
            {
                return;
            }
            string key = BuildCacheKey(id);
            _cacheService.Remove(key);
        }

        private const string CachePrefix = "TransactionVizada-";

        /// <summary>
        /// The key holds only the id, not the application: the prefix followed by the Guid in its
        /// default hyphenated form. FindAsync therefore checks ApplicationId on the cached value.
        /// </summary>
        private string BuildCacheKey(Guid id)
        {
            return CachePrefix + id.ToString();
        }
        #endregion

        /// <summary>
        /// Wraps the record in a one-item list and returns the first result. The list overload adds
        /// one result per input item, in input order.
        /// </summary>
        public async Task<TransactionVizadaEntity> SaveAsync(Guid applicationId, TransactionVizadaEntity record, Guid actorId, bool isStaging = false)
        {
            var items = new List<TransactionVizadaEntity> { record };
            var result = await SaveAsync(applicationId, items, actorId, isStaging);
            var rs =  result.FirstOrDefault();
            if (rs == null)
            {
                throw new ArgumentException("NotFound");
            }

            return rs;
        }

        /// <summary>
        /// Runs the optional duplicate checks, splits the records into inserts and updates by Id,
        /// then bulk-writes them to the main or staging table. Inserted items are returned as the
        /// input objects, changed in place; updated items are returned as fresh copies.
        /// </summary>
        public async Task<IEnumerable<TransactionVizadaEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionVizadaEntity> records, Guid actorId, bool isStaging = false)
        {
            // Materialises the input once so that every pass below sees the same items.
            var itemsToCheck = records.ToList();

            // Takes one timestamp for the whole call, so every row written together shares the
            // same CreatedOnDate or LastModifiedOnDate.
            var now = _dateTimeConverter.ConvertNowToUtc();

            // check unique code/name
            if (CheckUniqueCode())
            {
                // check duplicate codes within input
                var duplicateInputCodes = itemsToCheck.GroupBy(x => x.Code)
                    .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key)).Select(g => g.Key).ToList();
                // Only non-empty codes count: codes ["A", "A", "", ""] report "A" but not the
                // empty ones.
                if (duplicateInputCodes.Any())
                {
                    throw new ArgumentException($"Duplicate Code(s) found in input data: {string.Join(", ", duplicateInputCodes)}");
                }
            }

            if (CheckUniqueName())
            {

                // check duplicate names within input
                var duplicateInputNames = itemsToCheck.GroupBy(x => x.Name)
                    .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key)).Select(g => g.Key).ToList();
                if (duplicateInputNames.Any())
                {
                    throw new ArgumentException($"Duplicate Name(s) found in input data: {string.Join(", ", duplicateInputNames)}");
                }
            }

            // Collect input codes and names for database uniqueness check
            var inputCodes = itemsToCheck
                .Where(x => !string.IsNullOrEmpty(x.Code))
                .Select(x => x.Code)
                .ToHashSet();
            // Both sets drop null and empty values and serve as IN lists for the database query
            // below.
            var inputNames = itemsToCheck
                .Where(x => !string.IsNullOrEmpty(x.Name))
                .Select(x => x.Name)
                .ToHashSet();

            var existingCodesMap = new Dictionary<string, Guid>();
            var existingNamesMap = new Dictionary<string, Guid>();

            var duplicateCodes = new List<string>();
            var duplicateNames = new List<string>();

            // The database lookup runs only when at least one enabled check has values to look
            // for.
            if ((CheckUniqueCode() && inputCodes.Any()) || (CheckUniqueName() && inputNames.Any()))
            {
                // Note: name here can be changed with different entity
                var queryDuplicate = _dbContext.Set<TransactionVizadaEntity>().Where(x => x.ApplicationId == applicationId);
                // if use check code then add where in
                if (CheckUniqueCode() && inputCodes.Any())
                {
                    queryDuplicate = queryDuplicate.Where(x => inputCodes.Contains(x.Code));
                }

                // if use check name then add where in
                if (CheckUniqueName() && inputNames.Any())
                {
                    // if use check code then add where in with or 
                    if (CheckUniqueCode() && inputCodes.Any())
                    {
                        queryDuplicate = queryDuplicate.Where(x => inputCodes.Contains(x.Code) || inputNames.Contains(x.Name));
                    }
                    else
                    {
                        queryDuplicate = queryDuplicate.Where(x => inputNames.Contains(x.Name));
                    }
                }

                // mapping only with Id, Code, Name
                var duplicate = await queryDuplicate.Select(x => new
                {
                    x.Id,
                    x.Code,
                    x.Name
                }).ToListAsync();

                // Maps each existing code and name to the Id of the row holding it. ToDictionary
                // throws if the database returns two rows with the same code or the same name.
                existingCodesMap = duplicate.Where(x => !string.IsNullOrEmpty(x.Code)).ToDictionary(x => x.Code, x => x.Id);

                existingNamesMap = duplicate.Where(x => !string.IsNullOrEmpty(x.Name)).ToDictionary(x => x.Name, x => x.Id);

                foreach (var item in itemsToCheck)
                {
                    if (CheckUniqueCode() && !string.IsNullOrEmpty(item.Code) && existingCodesMap.TryGetValue(item.Code, out var existingCodeId))
                    {
                        // A clash is ignored only when the input item is that same row being
                        // updated. With "A" held by row X, an item with Id X and Code "A" passes;
                        // a new item (empty Id) or one with Id Y is reported.
                        if (item.Id == Guid.Empty || item.Id != existingCodeId)
                        {
                            duplicateCodes.Add(item.Code);
                        }
                    }

                    if (CheckUniqueName() && !string.IsNullOrEmpty(item.Name) && existingNamesMap.TryGetValue(item.Name, out var existingNameId))
                    {
                        if (item.Id == Guid.Empty || item.Id != existingNameId)
                        {
                            duplicateNames.Add(item.Name);
                        }
                    }
                }
            }

            // All clashing codes are collected before throwing, so one message lists every one of
            // them; nothing has been written yet.
            if (CheckUniqueCode() && duplicateCodes.Any())
            {
                throw new ArgumentException($"Code(s) already exist in database: {string.Join(", ", duplicateCodes)}");
            }

            if (CheckUniqueName() && duplicateNames.Any())
            {
                throw new ArgumentException($"Name(s) already exist in database: {string.Join(", ", duplicateNames)}");
            }

            //Build dictionary cho các entity có Id (tối ưu có thể chuyển sang BulkUpload)
            var existedDict = new Dictionary<Guid, TransactionVizadaEntity>();

            // Only items with an Id can be updates. An empty set skips the lookup, so every item
            // becomes an insert.
            var ids = itemsToCheck.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();
            if (ids.Any())
            {
                // The existing-row lookup is limited to this application. An Id that belongs to
                // another application is not found and falls into the insert branch. In staging mode
                // the rows are looked up in the staging table they are written to.
                var existed = isStaging
                    ? AutoMapperUtils.AutoMap<TransactionVizadaStagingEntity, TransactionVizadaEntity>(await _dbContext.TransactionVizadaStagingEntity.AsNoTracking().Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync())
                    : await ListAllAsync(applicationId, new TransactionVizadaQueryModel { ListId = ids });
                existedDict = existed.ToDictionary(x => x.Id);
            }

            var itemsToAdd = new List<TransactionVizadaEntity>();
            var itemsToUpdate = new List<TransactionVizadaEntity>();
            var result = new List<TransactionVizadaEntity>(itemsToCheck.Count);

            foreach (var item in itemsToCheck)
            {
                // An empty Id marks a new row. The fresh Guid is assigned on the input object
                // itself, so the caller's instance carries the new Id afterwards.
                if (item.Id == Guid.Empty)
                {
                    item.Id = Guid.NewGuid();
                    item.CreatedOnDate = now;
                    item.ApplicationId = applicationId;
                    item.LastModifiedOnDate = now;
                    item.LastModifiedByUserId = actorId;
                    itemsToAdd.Add(item);
                    result.Add(item);
                    continue;
                }

                if (existedDict.TryGetValue(item.Id, out var existedItem))
                {
                    // The update goes out from a copy mapped from the input, not from the loaded
                    // row. CreatedOnDate and CreatedByUserId are kept from the loaded row; the other
                    // fields are written exactly as the caller supplied them.
                    var existed = AutoMapperUtils.AutoMap<TransactionVizadaEntity, TransactionVizadaEntity>(item);
                    existed.CreatedOnDate = existedItem.CreatedOnDate;
                    existed.CreatedByUserId = existedItem.CreatedByUserId;
                    existed.LastModifiedOnDate = now;
                    existed.LastModifiedByUserId = actorId;
                    existed.ApplicationId = applicationId;
                    itemsToUpdate.Add(existed);
                    result.Add(existed);
                }
                else
                {
                    // An Id that was not found is inserted as a new row and keeps the caller's Id.
                    item.CreatedOnDate = now;
                    item.ApplicationId = applicationId;
                    item.LastModifiedOnDate = now;
                    item.LastModifiedByUserId = actorId;
                    itemsToAdd.Add(item);
                    result.Add(item);
                }
            }

            if (isStaging)
            {
                // Inserts run before updates, each in slices of 500: 1,201 inserts go out as 500,
                // 500 and 201. In staging mode each slice is mapped to the staging entity type
                // first, and the returned result still holds the main entity objects.
                for (int i = 0; i < itemsToAdd.Count; i += 500)
                {
                    var batchToUpdate = itemsToAdd.Skip(i).Take(500).ToList();
                    Serilog.Log.Information($"Inserting batch {batchToUpdate.Count}");
                    var batchU = AutoMapperUtils.AutoMap<TransactionVizadaEntity, TransactionVizadaStagingEntity>(batchToUpdate);
                    await _dbContext.BulkInsertAsync(batchU);
                }
                for (int i = 0; i < itemsToUpdate.Count; i += 500)
                {
                    var batchToUpdate = itemsToUpdate.Skip(i).Take(500).ToList();
                    Serilog.Log.Information($"Updating batch {batchToUpdate.Count}");
                    var batchU = AutoMapperUtils.AutoMap<TransactionVizadaEntity, TransactionVizadaStagingEntity>(batchToUpdate);
                    await _dbContext.BulkUpdateAsync(batchU);
                }
            }
            else
            {
                // Same batching against the main table, writing the entity objects directly.
                for (int i = 0; i < itemsToAdd.Count; i += 500)
                {
                    var batchToUpdate = itemsToAdd.Skip(i).Take(500).ToList();
                    Serilog.Log.Information($"Inserting batch {batchToUpdate.Count}");
                    await _dbContext.BulkInsertAsync(batchToUpdate);
                }
                for (int i = 0; i < itemsToUpdate.Count; i += 500)
                {
                    var batchToUpdate = itemsToUpdate.Skip(i).Take(500).ToList();
                    Serilog.Log.Information($"Updating batch {batchToUpdate.Count}");
                    await _dbContext.BulkUpdateAsync(batchToUpdate);
                }
            }

            // Clears the cache key of every written Id, newly inserted ones included.
            foreach (var item in result)
            {
                InvalidCache(item.Id);
            }

            return result;
        }

        /// <summary>
        /// Wraps the patch in a one-item list and returns the first result, which the list overload
        /// always produces for each input record.
        /// </summary>
        public async Task<TransactionVizadaEntity> PatchUpdateAsync(Guid applicationId, TransactionVizadaPatchModel record, Guid actorId)
        {
            var items = new List<TransactionVizadaPatchModel> { record };
            var result = await PatchUpdateAsync(applicationId, items, actorId);
            var rs =  result.FirstOrDefault();
            if (rs == null)
            {
                throw new ArgumentException("NotFound");
            }

            return rs;
        }

        /// <summary>
        /// Applies partial updates. Rows found in this application get only their non-blank Name
        /// and Description replaced; every other record becomes a new row built from the patch.
        /// Unlike SaveAsync, there are no uniqueness checks and no staging mode.
        /// </summary>
        public async Task<IEnumerable<TransactionVizadaEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionVizadaPatchModel> records, Guid actorId)
        {
            var recordsList = records.ToList();
            var now = _dateTimeConverter.ConvertNowToUtc();

            // get only id where not Empty
            // using Distinct to verify don't duplicate ids
            var existingIds = recordsList.Where(r => r.Id.HasValue && r.Id.Value != Guid.Empty).Select(r => r.Id.Value).Distinct().ToList();
            var existedDict = new Dictionary<Guid, TransactionVizadaEntity>();
            if (existingIds.Any())
            {
                // Loaded without AsNoTracking, so these instances are tracked by the context while
                // they are patched and bulk-updated.
                var existingEntities = await _dbContext.Set<TransactionVizadaEntity>()
                    .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
                    .ToListAsync();
                existedDict = existingEntities.ToDictionary(e => e.Id);
            }

            var itemsToAdd = new List<TransactionVizadaEntity>();
            var itemsToUpdate = new List<TransactionVizadaEntity>();
            var result = new List<TransactionVizadaEntity>(recordsList.Count);

            foreach (var item in recordsList)
            {
                TransactionVizadaEntity entity;
                bool isNew = false;

                // Three cases lead to a new row: no Id, an empty Id, or an Id not found in this
                // application. An Id that exists only under another application is treated as new
                // and keeps that Id.
                if (!item.Id.HasValue || item.Id.Value == Guid.Empty || !existedDict.TryGetValue(item.Id.Value, out var existedEntity))
                {
                    isNew = true;
                    // if id is null or empty or not exist in database build a new entity
                    entity = new TransactionVizadaEntity
                    {
                        Id = item.Id.HasValue&& item.Id.Value!=Guid.Empty? item.Id.Value : Guid.NewGuid(),
                        ApplicationId = applicationId,
                        CreatedOnDate = now,
                        CreatedByUserId= actorId,
                    };
                }
                else
                {
                    entity = existedEntity;
                }

                // For updates, patch values go onto the loaded instance, so fields the patch
                // leaves blank keep their stored values in the bulk update.
                entity = PatchMapping(item, entity);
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

            // Same 500-row slicing as SaveAsync, with inserts first; there is no per-batch logging
            // here.
            for (int i = 0; i < itemsToAdd.Count; i += 500)
            {
                var batchToUpdate = itemsToAdd.Skip(i).Take(500).ToList();
                await _dbContext.BulkInsertAsync(batchToUpdate);
            }
            for (int i = 0; i < itemsToUpdate.Count; i += 500)
            {
                var batchToUpdate = itemsToUpdate.Skip(i).Take(500).ToList();
                await _dbContext.BulkUpdateAsync(batchToUpdate);
            }

            foreach (var item in result)
            {
                InvalidCache(item.Id);
            }

            return result;
        }

        /// <summary>
        /// Unpaged and unordered; returns every row matching the query model.
        /// </summary>
        public async Task<IEnumerable<TransactionVizadaEntity>> ListAllAsync(Guid applicationId, TransactionVizadaQueryModel queryModel)
        {
            var query = BuildQuery(applicationId, queryModel);
            return await query.ToListAsync();
        }

        /// <summary>
        /// Fills missing paging values on the caller's model, 20 rows and page 1, before the query
        /// is built.
        /// </summary>
        public async Task<Pagination<TransactionVizadaEntity>> GetPageAsync(Guid applicationId, TransactionVizadaQueryModel queryModel)
        {
            //Set default order and page size
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;
            var query = BuildQuery(applicationId, queryModel);

            string sortDefault = String.Empty;

            // A blank Sort or "Row" orders by Row here and passes an empty sort string on. Any
            // other value, such as "-Row", goes to GetPagedAsync unchanged and leaves the query
            // unordered here.
            if (String.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("Row"))
            {
                query = query.OrderBy(x => x.Row);
            }
            else
            {
                sortDefault = queryModel.Sort;
            }

            //Return thành quả
            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sortDefault);
        }

        //implement cache
        public async Task<TransactionVizadaEntity> FindAsync(Guid applicationId, Guid id)
        {
            // The loader filters by Id and application; with caching off it runs on every call.
            var cached = await GetOrCreateCache(id, async () =>
            {
                return await _dbContext.TransactionVizadaEntity.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId);
            });
            // Re-checks the application because a cached entry is keyed by id alone. A row of
            // another application yields null, not an exception.
            return cached != null && cached.ApplicationId == applicationId ? cached : null;
        }

        /// <summary>
        /// Throws ArgumentException "NotFound" when the id has no row in this application.
        /// </summary>
        public async Task<TransactionVizadaEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            var items = new List<Guid> { id };
            var rs = await DeleteAsync(applicationId, items);
            var result =  rs.FirstOrDefault();
            if (result == null)
            {
                throw new ArgumentException("NotFound");
            }

            return result;
        }

        /// <summary>
        /// Loads the rows that exist for this application, bulk-deletes them and returns them. Ids
        /// that match nothing are skipped, so the result can be shorter than the input.
        /// </summary>
        public async Task<IEnumerable<TransactionVizadaEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {            
            // use toList to effect tring, select ids to load data
            var exists = await _dbContext.TransactionVizadaEntity.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();

            if (exists == null) throw new ArgumentException("NotFound");

            await _dbContext.BulkDeleteAsync(exists);
            await _dbContext.SaveChangesAsync();
            // Cache keys are cleared only after both database calls succeed; an exception above
            // leaves them in place.
            foreach (var item in exists)
            {
                InvalidCache(item.Id);
            }
            return exists;
        }

        /// <summary>
        /// Delegates to MapTransactionProductConfigAsync with the same arguments.
        /// </summary>
        public async Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId)
        {
            await MapTransactionProductConfigAsync(applicationId,billingPeriodId);
        }

        /// <summary>
        /// Runs two UPDATE statements in a fixed order. The first fills TransactionVizada product
        /// fields from matching ProductConfig rows; the second copies those fields onto the linked
        /// TransactionStaging rows. The second reads what the first wrote, so swapping them would
        /// copy the old values. Both statements filter only by billing period.
        /// </summary>
        public async Task MapTransactionProductConfigAsync(Guid applicationId, Guid billingPeriodId)
        {
            try
            {
                // Sets a 900-second timeout for this context's later commands; it stays in force
                // for other methods using the same context.
                _dbContext.Database.SetCommandTimeout(900);
                // A '-' in a ProductConfig column matches any value, and an empty
                // TransactionVizada value matches any config value, for CDKIND, SVCMAIN, SVCSUB,
                // ORIGTECH and DESTTECH. CALLDIR accepts only an equal code or '-'. For country,
                // CTYCODE '000' with '=' matches every row; '=' otherwise needs equality, and any
                // other comparator needs inequality, so CTYCODE 'X' with '<>' matches every
                // CNTRYCD except 'X'. A NULL CNTRYCD can satisfy only the '000' branch.
                var sql = @"
                        UPDATE tv
                        SET 
                            tv.Name = pc.TENSP,
                            tv.Code = pc.MASP,
                            tv.MACP = pc.MACP,
                            tv.IsSkipped = pc.IsSkipped
                        FROM [TransactionVizada] tv
                        JOIN [ProductConfig] pc
                        ON 
                            (tv.CDKIND = pc.CDKIND OR tv.CDKIND = '' OR pc.CDKIND = '-')
                        AND (tv.CALLDIR = pc.CDIRCODE OR pc.CDIRCODE = '-')
                        AND (tv.SVCMAIN = pc.MSVCODE OR tv.SVCMAIN = '' OR pc.MSVCODE = '-')
                        AND (tv.SVCSUB = pc.SSVCODE OR tv.SVCSUB = '' OR pc.SSVCODE = '-')
                        AND (tv.ORIGTECH = pc.ORIGTECH OR tv.ORIGTECH = '' OR pc.ORIGTECH = '-')
                        AND (tv.DESTTECH = pc.DESTECH OR tv.DESTTECH = '' OR pc.DESTECH = '-')
                        AND (
                            (pc.CTYCODE = '000' AND pc.CTYCODE_CMP = '=')
                            OR
                            (tv.CNTRYCD = pc.CTYCODE AND pc.CTYCODE_CMP = '=')
                            OR
                            (tv.CNTRYCD <> pc.CTYCODE AND pc.CTYCODE_CMP <> '=')
                        )
                        WHERE tv.BillingPeriodId = {0}";

                // ExecuteSqlRawAsync turns {0} into a database parameter, so the Guid is not
                // spliced into the SQL text.
                await _dbContext.Database.ExecuteSqlRawAsync(sql, billingPeriodId);

                // Builds a readable Description from the matched attribute columns, with ISNULL
                // turning missing values into empty text. It copies Name, Code (also into MASP),
                // MACP and IsSkipped. Staging rows with no TransactionVizada row sharing their
                // TransactionId are left unchanged.
                var sqlTransaction = @"
                    UPDATE t
                        SET 
                            t.[Description] = 'CDKIND: ' + ISNULL(tv.CDKIND ,'')
                            + ', SVCMAIN: ' + ISNULL(tv.SVCMAIN ,'')
                            + ', SVCSUB: ' + ISNULL(tv.SVCSUB,'')
                            + ', ORIGTECH: ' + ISNULL(tv.ORIGTECH ,'')
                            + ', DESTTECH: ' + ISNULL(tv.DESTTECH,'')
                            + ', CNTRYCD: ' + ISNULL(tv.CNTRYCD ,'')
                            + ', CALLDIR: ' + CAST(tv.CALLDIR AS VARCHAR) ,
                            t.Name = tv.Name,
                            t.Code = tv.Code,
                            t.MASP = tv.Code,
                            t.MACP = tv.MACP,
                            t.IsSkipped = tv.IsSkipped 
                        FROM [TransactionStaging] t 
                        JOIN [TransactionVizada] tv 
                        ON t.TransactionId = tv.TransactionId 
                        WHERE tv.BillingPeriodId = {0}";
                await _dbContext.Database.ExecuteSqlRawAsync(sqlTransaction, billingPeriodId);
            }
            catch (Exception e)
            {
                // Logs only the message, then rethrows the original exception with its stack
                // trace.
                Serilog.Log.Error(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Same two-step update as MapTransactionProductConfigAsync, but with strict equality on
        /// every attribute column, no '-' or empty-string wildcards, and MACP not copied; the
        /// country rule is unchanged.
        /// </summary>
        public async Task MapStagingConfig(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate)
        {
            try
            {
                _dbContext.Database.SetCommandTimeout(900);
                var sql = @"
                        UPDATE tv
                        SET 
                            tv.Name = pc.TENSP,
                            tv.Code = pc.MASP,
                            tv.IsSkipped = pc.IsSkipped
                        FROM [TransactionVizada] tv
                        JOIN [ProductConfig] pc
                        ON tv.CDKIND = pc.CDKIND
                        AND tv.CALLDIR = pc.CDIRCODE
                        AND tv.SVCMAIN = pc.MSVCODE
                        AND tv.SVCSUB = pc.SSVCODE
                        AND tv.ORIGTECH = pc.ORIGTECH
                        AND tv.DESTTECH = pc.DESTECH
                        AND (
                            (pc.CTYCODE = '000' AND pc.CTYCODE_CMP = '=')
                            OR
                            (tv.CNTRYCD = pc.CTYCODE AND pc.CTYCODE_CMP = '=')
                            OR
                            (tv.CNTRYCD <> pc.CTYCODE AND pc.CTYCODE_CMP <> '=')
                        )
                        WHERE tv.BillingPeriodId = {0}";

                await _dbContext.Database.ExecuteSqlRawAsync(sql, billingPeriodId);

                var sqlTransaction = @"
                    UPDATE t
                        SET 
                            t.[Description] = 'CDKIND: ' + ISNULL(tv.CDKIND ,'')
                            + ', SVCMAIN: ' + ISNULL(tv.SVCMAIN ,'')
                            + ', SVCSUB: ' + ISNULL(tv.SVCSUB,'')
                            + ', ORIGTECH: ' + ISNULL(tv.ORIGTECH ,'')
                            + ', DESTTECH: ' + ISNULL(tv.DESTTECH,'')
                            + ', CNTRYCD: ' + ISNULL(tv.CNTRYCD ,'')
                            + ', CALLDIR: ' + CAST(tv.CALLDIR AS VARCHAR) ,
                            t.Name = tv.Name,
                            t.Code = tv.Code,
                            t.MASP = tv.Code,
                            t.IsSkipped = tv.IsSkipped 
                        FROM [TransactionStaging] t 
                        JOIN [TransactionVizada] tv 
                        ON t.TransactionId = tv.TransactionId 
                        WHERE tv.BillingPeriodId = {0}";
                await _dbContext.Database.ExecuteSqlRawAsync(sqlTransaction, billingPeriodId);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Wraps the id in a one-element collection. A failure is logged by the overload and again
        /// here before it is rethrown.
        /// </summary>
        public async Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId)
        {
            try
            {
                await DeleteOldTransactionAsync(applicationId, [billingPeriodId]);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Deletes the rows of the given billing periods from Transaction, TransactionStaging and
        /// TransactionVizada, in that order, each as a separate parameterised DELETE.
        /// </summary>
        public async Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodIds)
        {
            // Returning early avoids building an empty IN () list, which SQL Server rejects.
            if (!billingPeriodIds.Any())
            {
                return;
            }
            try
            {
                _dbContext.Database.SetCommandTimeout(900);
                // Create parameter placeholders for the IN clause
                var parameters = billingPeriodIds.Select((id, index) =>
                    new SqlParameter($"@p{index}", id)).ToList();

                parameters.Insert(0, new SqlParameter("@appId", applicationId));
                var paramPlaceholders = string.Join(",", parameters.Select(p => p.ParameterName));

                // Use parameterized query to avoid SQL injection
                var sqlTransaction = $@"DELETE FROM [Transaction] 
                        WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";

                // The same parameter list is passed to all three statements, so they target the
                // same application and periods.
                await _dbContext.Database.ExecuteSqlRawAsync(sqlTransaction, parameters.ToArray());

                var sqlTransactionStaging = $@"DELETE FROM [TransactionStaging] 
                        WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";

                await _dbContext.Database.ExecuteSqlRawAsync(sqlTransactionStaging, parameters.ToArray());

                var sqlTransactionVizada = $@"DELETE FROM [TransactionVizada] 
                        WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";

                await _dbContext.Database.ExecuteSqlRawAsync(sqlTransactionVizada, parameters.ToArray());
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Pages TransactionVizada rows joined to their Transaction rows on TransactionId and maps
        /// each pair into a TransactionVizadaModel with its Transaction set. Rows with no matching
        /// transaction, or filtered out on either side, do not appear.
        /// </summary>
        public async Task<Pagination<TransactionVizadaModel>> GetPageDetailsAsync(Guid applicationId, TransactionVizadaQueryModel model)
        {
            // Lấy danh sách giao dịch dựa trên model
            var query = BuildQuery(applicationId, model);

            // Join với TransactionQueryModel để lấy objTransaction
            var transactionQuery = _transactionRepository.BuildQuery(applicationId, model);

            // Join query
            var joinedQuery = query.Join(
                transactionQuery, // Bảng cần join
                transactionVizada => transactionVizada.TransactionId,
                transaction => transaction.TransactionId,
                (transactionVizada, transaction) => new
                {
                    Transaction = transaction,
                    TransactionVizada = transactionVizada,
                }
            );

            // The sort string stays empty; ordering comes only from the branches below, "Row"
            // ascending and "-Row" descending.
            string sort = string.Empty;

            // CurrentPage and PageSize must be set; no defaults are applied in this method. A null
            // Sort leaves the order unset.
            if (model.Sort == "Row")
            {
                joinedQuery = joinedQuery.OrderBy(x => x.TransactionVizada.Row);
            }

            if (model.Sort == "-Row")
            {
                joinedQuery = joinedQuery.OrderByDescending(x => x.TransactionVizada.Row);
            }

            // CurrentPage.Value and PageSize.Value throw InvalidOperationException when either is
            // null.
            var pagedQuery = await joinedQuery.GetPagedAsync(model.CurrentPage.Value, model.PageSize.Value, sort);
            var listTransactions = new List<TransactionVizadaModel>();
            // With no pages the content list stays empty; the paging counts are copied from the
            // paged result either way.
            if (pagedQuery.TotalPages > 0)
            {
                foreach (var result in pagedQuery.Content)
                {
                    var transaction = AutoMapperUtils.AutoMap<TransactionVizadaEntity, TransactionVizadaModel>(result.TransactionVizada);
                    transaction.Transaction = AutoMapperUtils.AutoMap<TransactionEntity, TransactionModel>(result.Transaction);
                    listTransactions.Add(transaction);
                }
            }

            var transactionPagination = new Pagination<TransactionVizadaModel>
            {
                CurrentPage = pagedQuery.CurrentPage,
                PageSize = pagedQuery.PageSize,
                TotalPages = pagedQuery.TotalPages,
                TotalRecords = pagedQuery.TotalRecords,
                NumberOfRecords = pagedQuery.NumberOfRecords,
                Content = listTransactions
            };

            return transactionPagination;
        }

        /// <summary>
        /// Same as GetPageDetailsAsync, but joined to TransactionStaging rows from the staging
        /// repository, each mapped from TransactionStagingEntity into the same TransactionModel
        /// type.
        /// </summary>
        public async Task<Pagination<TransactionVizadaModel>> GetPageDetailsStagingAsync(Guid applicationId, TransactionVizadaQueryModel model)
        {
            // Lấy danh sách giao dịch dựa trên model
            var query = BuildQuery(applicationId, model);

            // Join với TransactionQueryModel để lấy objTransaction
            var transactionQuery = _transactionStagingRepository.BuildQuery(applicationId, model);

            // Join query
            var joinedQuery = query.Join(
                transactionQuery, // Bảng cần join
                transactionVizada => transactionVizada.TransactionId,
                transaction => transaction.TransactionId,
                (transactionVizada, transaction) => new
                {
                    Transaction = transaction,
                    TransactionVizada = transactionVizada,
                }
            );

            string sort = string.Empty;

            // Only "Row" and "-Row" order the result, and CurrentPage and PageSize must be set
            // here as well, since no defaults are applied.
            if (model.Sort == "Row")
            {
                joinedQuery = joinedQuery.OrderBy(x => x.TransactionVizada.Row);
            }

            if (model.Sort == "-Row")
            {
                joinedQuery = joinedQuery.OrderByDescending(x => x.TransactionVizada.Row);
            }

            var pagedQuery = await joinedQuery.GetPagedAsync(model.CurrentPage.Value, model.PageSize.Value, sort);
            var listTransactions = new List<TransactionVizadaModel>();
            if (pagedQuery.TotalPages > 0)
            {
                foreach (var result in pagedQuery.Content)
                {
                    var transaction = AutoMapperUtils.AutoMap<TransactionVizadaEntity, TransactionVizadaModel>(result.TransactionVizada);
                    transaction.Transaction = AutoMapperUtils.AutoMap<TransactionStagingEntity, TransactionModel>(result.Transaction);
                    listTransactions.Add(transaction);
                }
            }

            var transactionPagination = new Pagination<TransactionVizadaModel>
            {
                CurrentPage = pagedQuery.CurrentPage,
                PageSize = pagedQuery.PageSize,
                TotalPages = pagedQuery.TotalPages,
                TotalRecords = pagedQuery.TotalRecords,
                NumberOfRecords = pagedQuery.NumberOfRecords,
                Content = listTransactions
            };

            return transactionPagination;
        }
    }
}
