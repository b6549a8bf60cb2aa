/*
 * Reads and writes TransactionDNT rows in the database context, always limited to one application
 * id. Each list-based save, patch and delete finds which rows already exist, then writes through
 * EF Core bulk extensions in batches of 500 rows. The single-item overloads wrap their item in a
 * list and call the list version. Reads share BuildQuery, and GetPageDetailsAsync joins its result
 * with the transaction repository's query on TransactionId. A per-id cache sits behind
 * EnableCache, and every write, patch and delete clears the key of each row it touched.
 */
using LinqKit;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System.Linq;
using EFCore.BulkExtensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GALREVAN.ZalroLio.Business.Transaction;
using Serilog;

namespace GALREVAN.ZalroLio.Business.TransactionDNT
{
    /// <summary>
    /// Repository over TransactionDNTEntity. Every public method takes applicationId and filters or
    /// stamps rows with it, so a caller cannot read or change another application's rows by id
    /// alone.
    /// </summary>
    public sealed class TransactionDNTRepository : ITransactionDNTRepository
    {
        /// <summary>
        /// Shared context for both LINQ queries and bulk operations; raw SQL in MapTransactionAsync
        /// and DeleteOldTransactionAsync also goes through its Database facade.
        /// </summary>
        private readonly ZalroLioDbContext _dbContext;
        /// <summary>
        /// Built in the constructor from the configured time zone; SaveAsync and PatchUpdateAsync
        /// use it to stamp created and modified dates.
        /// </summary>
        private readonly DateTimeConverter _dateTimeConverter;

        private readonly ICacheService _cacheService;
        /// <summary>
        /// Supplies the transaction query that GetPageDetailsAsync joins against.
        /// </summary>
        private readonly ITransactionRepository _transactionRepository;

        /// <summary>
        /// Cache keys are this prefix plus the row id, for example "TransactionDNT-" followed by
        /// the Guid text.
        /// </summary>
        private const string CachePrefix = "TransactionDNT-";

        /// <summary>
        /// The configuration must contain "TimeZoneId" with an id known to the host, because
        /// FindSystemTimeZoneById throws when the id is missing or not found, and then the
        /// repository is never built.
        /// </summary>
        public TransactionDNTRepository(ZalroLioDbContext dbContext
                                , ICacheService cacheService
                                , IConfiguration configuration
                                , ITransactionRepository
                                    transactionRepository
                                )
        {
            this._dbContext = dbContext;
            this._cacheService = cacheService;
            TimeZoneInfo timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            this._dateTimeConverter = new DateTimeConverter(timeZoneInfo);
            _transactionRepository = transactionRepository;
        }

        /// <summary>
        /// Gates both GetOrCreateCache and InvalidCache. While it returns false, reads go straight
        /// to the database and invalidation returns at once.
        /// </summary>
        private bool EnableCache()
        {
            return false;
        }

        /// <summary>
        /// Gates the duplicate-code checks in SaveAsync, both inside the input list and against the
        /// database.
        /// </summary>
        private bool CheckUniqueCode()
        {
            return false;
        }

        /// <summary>
        /// Gates the duplicate-name checks in SaveAsync, both inside the input list and against the
        /// database.
        /// </summary>
        private bool CheckUniqueName()
        {
            return false;
        }

        /// <summary>
        /// Builds a no-tracking query. Each filter set on queryModel adds a further Where, so all
        /// given filters must match together (AND). Only the ListTextSearch terms are ORed among
        /// themselves.
        /// </summary>
        private IQueryable<TransactionDNTEntity> BuildQuery(Guid applicationId, TransactionDNTQueryModel queryModel)
        {

            // The applicationId argument is always applied first. A queryModel.ApplicationId
            // applied later can only narrow this further, and a different value gives an empty
            // result.
            var builder = _dbContext.TransactionDNTEntity
                .AsNoTracking()
                .Where(x => x.ApplicationId == applicationId);

            // Case-insensitive substring match: both sides are lowered, so the code "ab" matches a
            // stored "XABY".
            if (!string.IsNullOrWhiteSpace(queryModel.Code))
            {
                var codeToLower = queryModel.Code.ToLower();
                builder = builder.Where(w => w.Code.ToLower().Contains(codeToLower));
            }

            // Custom seach:
            if (!string.IsNullOrWhiteSpace(queryModel.SearchTerm))
            {
                // Matches the term against any of MATB, MAKH or MAHS. Each column is null-checked
                // because these columns are compared only when present.
                var searchTerm = queryModel.SearchTerm.ToLower();
                builder = builder
                    .Where(x => (x.MATB != null && x.MATB.ToLower().Contains(searchTerm))
                    || (x.MAKH != null && x.MAKH.ToLower().Contains(searchTerm))
                    || (x.MAHS != null && x.MAHS.ToLower().Contains(searchTerm))
                    );
            }

            // Implement search logic with FullTextSearch        
            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                // Free-text match over Name, Description or Code. Only Description is null-guarded
                // here.
                var searchTerm = queryModel.FullTextSearch.ToLower();
                builder = builder
                    .Where(x => x.Name.ToLower().Contains(searchTerm)
                    || (x.Description != null && x.Description.ToLower().Contains(searchTerm))
                    || x.Code.ToLower().Contains(searchTerm));
            }

            // An empty list is treated like null, so no name/code term filter is applied at all.
            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                var predicates = PredicateBuilder.New<TransactionDNTEntity>();

                foreach (string lts in queryModel.ListTextSearch)
                {
                    // Each term adds an OR branch on Name or Code. A foreach variable is fresh on
                    // each pass in C#, so each lambda keeps its own term. Terms ["a","b"] give
                    // (Name or Code contains "a") OR (Name or Code contains "b").
                    predicates = predicates.Or(t => t.Name.ToLower().Contains(lts.ToLower())
                        || t.Code.ToLower().Contains(lts.ToLower()));
                }

                builder = builder.Where(predicates);
            }

            // Restricts to the given ids. SaveAsync uses this to load the rows it is about to
            // update.
            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                builder = builder
                .Where(x => queryModel.ListId.Contains(x.Id));
            }

            // Optional exact filters. Each is applied only when the nullable value is set.
            if (queryModel.BillingPeriodId.HasValue)
            {
                builder = builder.Where(x => x.BillingPeriodId == queryModel.BillingPeriodId.Value);
            }
            if (queryModel.TransactionType.HasValue)
            {
                builder = builder.Where(x => x.TransactionType == queryModel.TransactionType.Value);
            }

            if (queryModel.ApplicationId.HasValue)
            {
                builder = builder.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
            }


            return builder;
        }

        /// <summary>
        /// Copies only the patch fields that are not blank onto the entity. A null, empty or
        /// whitespace Name or Description leaves the stored value as it was, so a patch cannot
        /// clear these fields.
        /// </summary>
        private TransactionDNTEntity PatchMapping(TransactionDNTPatchModel item, TransactionDNTEntity entity)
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
        /// Runs func for the row with this id, through the cache service when EnableCache is on.
        /// Otherwise it calls func directly, so each call hits the database.
        /// </summary>
        private async Task<TransactionDNTEntity> GetOrCreateCache(Guid id, Func<Task<TransactionDNTEntity>> func)
        {
            if (!EnableCache())
            {
                return await func();
            }

            // The key depends on the id only, not the application, which is why FindAsync checks
            // ApplicationId again on the returned entity.
            var cacheKey = BuildCacheKey(id);
            return await _cacheService.GetOrCreate(cacheKey, func);
        }

        /// <summary>
        /// Removes the row's cache entry after a write, so a later FindAsync does not return stale
        /// data when caching is on.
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

            return $"{CachePrefix}{id}";
        }

        /// <summary>
        /// Saves one record through the list overload and returns its saved form. It throws
        /// ArgumentException("NotFound") if the list version returns nothing.
        /// </summary>
        public async Task<TransactionDNTEntity> SaveAsync(Guid applicationId, TransactionDNTEntity record, Guid actorId)
        {
            var result = (await SaveAsync(applicationId, new List<TransactionDNTEntity> { record }, actorId)).FirstOrDefault();
            if (result is null)
                throw new ArgumentException("NotFound");
            return result;
        }

        /// <summary>
        /// Upserts records in four phases: optional duplicate checks, loading the rows that already
        /// exist, sorting each record into insert or update, then bulk writes in batches. Results
        /// come back in input order, one entity per input record.
        /// </summary>
        public async Task<IEnumerable<TransactionDNTEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionDNTEntity> records, Guid actorId)
        {
            // One timestamp is taken for the whole call, so every record in the batch gets the
            // same created/modified time.
            var now = _dateTimeConverter.ConvertNowToUtc();
            var recordsList = records.ToList();

            // Check for duplicates within the input data
            if (CheckUniqueCode())
            {
                // Finds codes that appear more than once in the input itself; blank codes are
                // ignored. Codes ["A","A","B",""] give ["A"] and throw before any database access.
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
            // Same in-input duplicate check as for codes, applied to Name.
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

            // Get distinct input codes (excluding empty)
            var inputCodes = new HashSet<string>(
                recordsList.Where(x => !string.IsNullOrEmpty(x.Code)).Select(x => x.Code)
            );

            // Get distinct input names (excluding empty)
            var inputNames = new HashSet<string>(
                recordsList.Where(x => !string.IsNullOrEmpty(x.Name)).Select(x => x.Name)
            );

            // Initialize check lists
            var existedCodes = new List<string>();
            // Collect input codes and names that clash with rows already stored for this
            // application; they are thrown after the loop so one message lists every clash.
            var existedNames = new List<string>();

            // Only check for duplicates if we have data to check
            if ((CheckUniqueCode() && inputCodes.Any()) || (CheckUniqueName() && inputNames.Any()))
            {
                // A single query loads just Id, Code and Name for stored rows matching any input
                // code or name in this application.
                var existInDbQuery = _dbContext.Set<TransactionDNTEntity>()
                    .Where(x => x.ApplicationId == applicationId);

                // Build combined query filter
                if (CheckUniqueCode() && inputCodes.Any())
                {
                    // With only the code check active, rows are matched on code alone.
                    existInDbQuery = existInDbQuery.Where(x => inputCodes.Contains(x.Code));
                }
                if (CheckUniqueName() && inputNames.Any())
                {
                    if (CheckUniqueCode() && inputCodes.Any())
                    {
                        // With both checks active, this replaces the code-only filter with an OR,
                        // so one round trip finds rows that clash on either field.
                        existInDbQuery = existInDbQuery.Where(x => inputCodes.Contains(x.Code) || inputNames.Contains(x.Name));
                    }
                    else
                    {
                        existInDbQuery = existInDbQuery.Where(x => inputNames.Contains(x.Name));
                    }
                }

                // Get only necessary fields
                var existingRecords = await existInDbQuery
                    .Select(x => new { x.Id, x.Code, x.Name })
                    .ToListAsync();

                // Create lookup dictionaries for faster checks
                var existingCodesDict = existingRecords
                    .Where(x => !string.IsNullOrEmpty(x.Code))
                    .ToDictionary(x => x.Code, x => x.Id);

                // Lookups from a stored code or name to the id of the row that holds it, used for
                // O(1) checks per input record.
                var existingNamesDict = existingRecords
                    .Where(x => !string.IsNullOrEmpty(x.Name))
                    .ToDictionary(x => x.Name, x => x.Id);

                // A clash only counts when it belongs to a different row. A new record (empty Id),
                // or one whose Id differs from the holder's, is rejected, while a record keeping
                // its own code or name passes.
                foreach (var record in recordsList)
                {
                    if (CheckUniqueCode() && !string.IsNullOrEmpty(record.Code)
                        && existingCodesDict.TryGetValue(record.Code, out var existingCodeId))
                    {
                        if (record.Id == Guid.Empty || record.Id != existingCodeId)
                        {
                            existedCodes.Add(record.Code);
                        }
                    }

                    if (CheckUniqueName() && !string.IsNullOrEmpty(record.Name)
                        && existingNamesDict.TryGetValue(record.Name, out var existingNameId))
                    {
                        if (record.Id == Guid.Empty || record.Id != existingNameId)
                        {
                            existedNames.Add(record.Name);
                        }
                    }
                }
            }

            // Check for duplicates and throw appropriate exceptions
            if (CheckUniqueCode() && existedCodes.Any())
            {
                // Throws before any write, so a clash leaves the database unchanged.
                throw new ArgumentException($"Code(s) already exist in database: {string.Join(", ", existedCodes)}");
            }
            if (CheckUniqueName() && existedNames.Any())
            {
                throw new ArgumentException($"Name(s) already exist in database: {string.Join(", ", existedNames)}");
            }

            // Fetch existing records for update operations
            var existingRecordsDict = new Dictionary<Guid, TransactionDNTEntity>();
            // Only records with a non-empty Id can be updates. Their current rows are loaded
            // through BuildQuery, so the filter stays within this application.
            var idsToFetch = recordsList.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();

            if (idsToFetch.Any())
            {
                // Rows keyed by id; updates use them to keep CreatedOnDate and CreatedByUserId.
                existingRecordsDict = (await ListAllAsync(applicationId, new TransactionDNTQueryModel { ListId = idsToFetch }))
                    .ToDictionary(x => x.Id, x => x);
            }

            // Entities are split into insert and update lists, because bulk insert and bulk update
            // are separate calls. result keeps the input order across both.
            var addedEntities = new List<TransactionDNTEntity>();
            var updatedEntities = new List<TransactionDNTEntity>();
            var result = new List<TransactionDNTEntity>(recordsList.Count);

            foreach (var record in recordsList)
            {
                // A record without an Id gets a fresh Guid and full audit stamps. The input object
                // itself is inserted and returned.
                if (record.Id == Guid.Empty)
                {
                    // New entity
                    record.Id = Guid.NewGuid();
                    record.CreatedOnDate = now;
                    record.ApplicationId = applicationId;
                    record.LastModifiedOnDate = now;
                    record.LastModifiedByUserId = actorId;
                    addedEntities.Add(record);
                    result.Add(record);
                }
                else if (existingRecordsDict.TryGetValue(record.Id, out var existingEntity))
                {
                    // Update existing entity
                    var entity = AutoMapperUtils.AutoMap<TransactionDNTEntity, TransactionDNTEntity>(record);

                    // The update is a mapped copy of the incoming record. Only the created fields
                    // come from the stored row, so every other column is overwritten with the
                    // caller's values. applicationId is forced so a record cannot move to another
                    // application.
                    entity.CreatedOnDate = existingEntity.CreatedOnDate;
                    entity.CreatedByUserId = existingEntity.CreatedByUserId;
                    entity.LastModifiedOnDate = now;
                    entity.LastModifiedByUserId = actorId;
                    entity.ApplicationId = applicationId;
                    updatedEntities.Add(entity);
                    result.Add(entity);
                }
                else
                {
                    // Record has ID but doesn't exist in DB - treat as new
                    record.CreatedOnDate = now;
                    // A record whose Id is set but not found in this application is inserted with
                    // the caller's Id rather than rejected.
                    record.ApplicationId = applicationId;
                    record.LastModifiedOnDate = now;
                    record.LastModifiedByUserId = actorId;
                    addedEntities.Add(record);
                    result.Add(record);
                }
            }

            // Bulk operations with batching

            // Insert in batches of 500
            var batchSize = 500;

            // Inserts go in chunks of 500 rows. For 1,200 new records, i takes 0, 500 and 1000,
            // giving batches of 500, 500 and 200.
            for (int i = 0; i < addedEntities.Count; i += batchSize)
            {
                var batch = addedEntities.Skip(i).Take(batchSize).ToList();

                Log.Information($"Inserting batch {batch.Count}");

                await _dbContext.BulkInsertAsync(batch);
            }

            // Update in batches of 500
            for (int i = 0; i < updatedEntities.Count; i += batchSize)
            {
                // Updates are batched the same way and only run after all inserts have finished.
                var batch = updatedEntities.Skip(i).Take(batchSize).ToList();

                Log.Information($"Updating batch {batch.Count}");

                await _dbContext.BulkUpdateAsync(batch);
            }

            // Invalidate cache
            foreach (var item in result)
            {
                // Clears the cache entry of each row returned, inserts and updates alike.
                InvalidCache(item.Id);
            }

            return result;
        }

        /// <summary>
        /// Patches one record through the list overload. It throws ArgumentException("NotFound") if
        /// nothing comes back.
        /// </summary>
        public async Task<TransactionDNTEntity> PatchUpdateAsync(Guid applicationId, TransactionDNTPatchModel record, Guid actorId)
        {
            var result = (await PatchUpdateAsync(applicationId, new List<TransactionDNTPatchModel> { record }, actorId)).FirstOrDefault();
            if (result is null)
                throw new ArgumentException("NotFound");
            return result;
        }

        /// <summary>
        /// Applies partial updates. Existing rows are loaded once, each patch is mapped onto a
        /// stored or a new entity, and the results are bulk inserted and updated in batches of 500.
        /// </summary>
        public async Task<IEnumerable<TransactionDNTEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionDNTPatchModel> records, Guid actorId)
        {
            var recordsList = records.ToList();
            var now = _dateTimeConverter.ConvertNowToUtc();

            // Only non-empty ids are looked up, and Distinct keeps a repeated id to a single query
            // parameter.
            var existingIds = recordsList
                .Where(r => r.Id.HasValue && r.Id.Value != Guid.Empty)
                .Select(r => r.Id!.Value)
                .Distinct()
                .ToList();

            var existingEntities = new Dictionary<Guid, TransactionDNTEntity>();
            if (existingIds.Any())
            {
                // Loaded with the application filter, so an id that belongs to another application
                // is not found and falls through to the new-entity branch below.
                existingEntities = (await _dbContext.Set<TransactionDNTEntity>()
                    .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
                    .ToListAsync())
                    .ToDictionary(e => e.Id);
            }

            var itemsToAdd = new List<TransactionDNTEntity>();
            var itemsToUpdate = new List<TransactionDNTEntity>();
            var result = new List<TransactionDNTEntity>(recordsList.Count);

            foreach (var item in recordsList)
            {
                TransactionDNTEntity entity;
                bool isNew = false;

                // A patch whose id matches a stored row updates that row in place.
                if (item.Id.HasValue && item.Id.Value != Guid.Empty
                    && existingEntities.TryGetValue(item.Id.Value, out var existingEntity))
                {
                    entity = existingEntity;
                }
                else
                {
                    isNew = true;
                    // Otherwise a new row is built. The patch's id is kept if given, else a new
                    // Guid is made. Only Name and Description come from the patch, through
                    // PatchMapping.
                    entity = new TransactionDNTEntity
                    {
                        Id = item.Id.HasValue && item.Id.Value != Guid.Empty ? item.Id.Value : Guid.NewGuid(),
                        ApplicationId = applicationId,
                        CreatedOnDate = now,
                        CreatedByUserId = actorId
                    };
                }

                // The same mapping and modified stamps apply to new and existing entities alike.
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

            // Same 500-row batching as SaveAsync: inserts first, then updates.
            var batchSize = 500;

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

            // Each patched id is invalidated so cached copies do not outlive the change.
            foreach (var item in result)
            {
                InvalidCache(item.Id);
            }

            return result;
        }

        /// <summary>
        /// Runs the shared filter with no paging or ordering and loads every matching row.
        /// </summary>
        public async Task<IEnumerable<TransactionDNTEntity>> ListAllAsync(Guid applicationId, TransactionDNTQueryModel queryModel)
        {
            var query = BuildQuery(applicationId, queryModel);
            return await query.ToListAsync();
        }

        /// <summary>
        /// Returns one page of rows. This mutates queryModel by filling in a missing PageSize (20)
        /// and CurrentPage (1).
        /// </summary>
        public async Task<Pagination<TransactionDNTEntity>> GetPageAsync(Guid applicationId, TransactionDNTQueryModel queryModel)
        {
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            var query = BuildQuery(applicationId, queryModel);

            var sort = string.Empty;
            // A blank sort or "-LastModifiedOnDate" gives newest-modified first, and an empty sort
            // string is passed on. Any other value is handed to GetPagedAsync unchanged.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.LastModifiedOnDate);
            }
            else
            {
                sort = queryModel.Sort;
            }

            // GetPagedAsync comes from the framework's DB extensions and takes the page number,
            // page size and sort text.
            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sort);

        }

        /// <summary>
        /// Returns a page of TransactionDNT rows, each with its matching transaction attached.
        /// Unlike GetPageAsync, no default is set here, so model must already carry CurrentPage and
        /// PageSize.
        /// </summary>
        public async Task<Pagination<TransactionDNTModel>> GetPageDetailsAsync(Guid applicationId, TransactionDNTQueryModel model)
        {
            var query = BuildQuery(applicationId, model);
            // The same query model filters both sides, so each filter is applied through both
            // repositories' BuildQuery methods.
            var queryTransaction = _transactionRepository.BuildQuery(applicationId, model);

            // Inner join on TransactionId, so a DNT row whose TransactionId has no matching
            // transaction does not appear. A DNT row with several matching transactions appears
            // once for each.
            var queryJoin = query.Join(queryTransaction, transactionDNT => transactionDNT.TransactionId, transaction => transaction.TransactionId,
                                                (transactionDNT, transaction) => new
                                                {
                                                    Transaction = transaction,
                                                    TransactionDNT = transactionDNT
                                                });


            var sort = string.Empty;
            // An empty sort is passed and no OrderBy is added before paging.
            var paging = await queryJoin.GetPagedAsync(model.CurrentPage!.Value, model.PageSize!.Value, sort);

            var contents = new List<TransactionDNTModel>();
            // When there are no pages, Content is left as an empty list.
            if (paging.TotalPages > 0)
            {
                foreach (var item in paging.Content)
                {

                    // Each joined pair becomes one model, with its transaction mapped into the
                    // nested Transaction property.
                    var tmp = AutoMapperUtils.AutoMap<TransactionDNTEntity, TransactionDNTModel>(item.TransactionDNT);
                    tmp.Transaction = AutoMapperUtils.AutoMap<TransactionEntity, TransactionModel>(item.Transaction);

                    contents.Add(tmp);
                }
            }
            var paginationResult = new Pagination<TransactionDNTModel>
            {
                CurrentPage = paging.CurrentPage,
                PageSize = paging.PageSize,
                TotalPages = paging.TotalPages,
                TotalRecords = paging.TotalRecords,
                NumberOfRecords = paging.NumberOfRecords,
                Content = contents
            };

            return paginationResult;

        }

        /// <summary>
        /// Returns the row only if it belongs to applicationId, otherwise null.
        /// </summary>
        public async Task<TransactionDNTEntity?> FindAsync(Guid applicationId, Guid id)
        {
            // The query already filters by application. The check below guards the cached path,
            // where the key holds only the id.
            var cached = await GetOrCreateCache(id, async () => await _dbContext.TransactionDNTEntity.AsNoTracking().Where(x => x.Id == id && x.ApplicationId == applicationId).FirstOrDefaultAsync());
            return cached != null && cached.ApplicationId == applicationId ? cached : null;
        }

        /// <summary>
        /// Deletes one row through the list overload. It throws ArgumentException("NotFound") when
        /// the id is not in this application.
        /// </summary>
        public async Task<TransactionDNTEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            var result = (await DeleteAsync(applicationId, new List<Guid> { id })).FirstOrDefault();
            if (result is null)
                throw new ArgumentException("NotFound");
            return result;
        }

        /// <summary>
        /// Deletes the given ids that exist in this application and returns the deleted entities.
        /// Ids not found are skipped without error.
        /// </summary>
        public async Task<IEnumerable<TransactionDNTEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {

            // Loaded with tracking and limited to applicationId, so ids from other applications
            // are never deleted.
            var exists = await _dbContext.TransactionDNTEntity.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();
            if (exists == null)
            {
                throw new ArgumentException("NotFound");
            }

            // Bulk delete
            await _dbContext.BulkDeleteAsync(exists);
            // Runs after the bulk delete, so any changes the context is tracking are written as
            // well.
            await _dbContext.SaveChangesAsync();

            foreach (var item in exists)
            {
                InvalidCache(item.Id);
            }

            return exists;

        }

        /// <summary>
        /// Runs the stored procedure that fills TransactionDNT for a date range, invoice date and
        /// billing period.
        /// </summary>
        public async Task MapTransactionAsync(DateTime startDate, DateTime endDate, DateTime invoiceDate, Guid billingPeriodId, Guid applicationId, Guid actorId)
        {
            // 900 seconds (15 minutes) for this context's commands, so a long procedure run is not
            // cut off by the default timeout.
            _dbContext.Database.SetCommandTimeout(900);
            // ExecuteSqlRawAsync turns the {0}..{5} placeholders into database parameters in this
            // order: start, end, invoice date, billing period, application, actor.
            await _dbContext.Database.ExecuteSqlRawAsync("EXEC [dbo].[sp_ETLTransactionDNT] {0}, {1}, {2}, {3}, {4}, {5}",
                                                        startDate, endDate, invoiceDate, billingPeriodId, applicationId, actorId);
        }

        /// <summary>
        /// Single-period wrapper that logs the exception message and rethrows, so the caller still
        /// sees the failure.
        /// </summary>
        public async Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId)
        {
            try
            {
                await DeleteOldTransactionAsync(applicationId, new List<Guid> { billingPeriodId });
            }
            catch (Exception ex)
            {

                Serilog.Log.Error(ex.Message);
                throw;
            }

        }

        /// <summary>
        /// Deletes, with raw SQL, all Transaction and TransactionDNT rows of the given billing
        /// periods in this application. An empty id list returns without touching the database.
        /// </summary>
        public async Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodIds)
        {

            if (!billingPeriodIds.Any())
                return;

            try
            {
                // Same 15-minute command timeout as MapTransactionAsync, for large deletes.
                _dbContext.Database.SetCommandTimeout(900);

                // Create parameters
                var parameters = new List<Microsoft.Data.SqlClient.SqlParameter>(
                    billingPeriodIds.Select((id, index) =>
                        new Microsoft.Data.SqlClient.SqlParameter($"@p{index}", id)));

                // Each period id gets its own parameter named by position, and @appId is put
                // first. For two ids the list is @appId, @p0, @p1, and the IN list, which skips
                // @appId, reads "@p0,@p1".
                parameters.Insert(0, new Microsoft.Data.SqlClient.SqlParameter("@appId", applicationId));

                // Build parameter placeholders dynamically
                var paramPlaceholders = string.Join(",", parameters
                    .Where(p => p.ParameterName != "@appId")
                    .Select(p => p.ParameterName));

                // Build query with properly formatted IN clause
                var sqlTransaction = @"DELETE FROM [Transaction]
                        WHERE ApplicationId = @appId AND BillingPeriodId IN (" + paramPlaceholders + ")";

                // Transaction rows are deleted first, then TransactionDNT rows, in separate
                // statements. If the second fails, the first has already run.
                await _dbContext.Database.ExecuteSqlRawAsync(sqlTransaction, parameters.ToArray());

                // Same WHERE clause and parameters as the Transaction delete, applied to the
                // TransactionDNT table.
                var sql = @"DELETE FROM [TransactionDNT]
                        WHERE ApplicationId = @appId AND BillingPeriodId IN (" + paramPlaceholders + ")";

                // The parameter list is turned into an array again for the second statement, so
                // both deletes get the same names and values.
                await _dbContext.Database.ExecuteSqlRawAsync(sql, parameters.ToArray());

            }
            catch (Exception ex)
            {

                Serilog.Log.Error(ex.Message);
                throw;
            }
        }

    }
}
