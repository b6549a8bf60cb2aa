/*
 * Provides the data access for TransactionVTDTB records: filtered listing, paging, lookup by id,
 * batch upsert, partial patch, delete, and a join with transactions. The public single-record
 * methods wrap their batch counterparts and throw "NotFound" when nothing comes back. Every batch
 * write follows the same order: load the affected rows, build insert and update lists, run
 * EFCore.BulkExtensions operations in batches of 500, then invalidate the cache entry for each
 * returned id. Reads build on BuildQuery, which always scopes to one application.
 * MapTransactionAsync hands the ETL work to a stored procedure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using EFCore.BulkExtensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Entities;
using Serilog;
using GALREVAN.ZalroLio.Business.Transaction;

namespace GALREVAN.ZalroLio.Business.TransactionVTDTB
{
    /// <summary>
    /// Every query and write is limited to the applicationId passed in, so rows that belong to
    /// other applications are never read, changed or deleted.
    /// </summary>
    public sealed class TransactionVTDTBRepository : ITransactionVTDTBRepository
    {
        /// <summary>
        /// The context is shared by every method, so entities loaded with tracking in
        /// PatchUpdateAsync stay attached to it for its whole lifetime.
        /// </summary>
        private readonly ZalroLioDbContext _dbContext;
        /// <summary>
        /// Supplies the single UTC "now" that each write stamps on all of its records.
        /// </summary>
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Used only by GetPageDetailsAsync, which takes its transaction query to join against.
        /// </summary>
        private readonly ITransactionRepository _transactionRepository;

        /// <summary>
        /// Cache keys take the form prefix plus the id's default Guid string, e.g.
        /// "TransactionVTDTB-" followed by the 36-character id.
        /// </summary>
        private const string CachePrefix = "TransactionVTDTB-";

        public TransactionVTDTBRepository(
            ZalroLioDbContext dbContext,
            ICacheService cacheService,
            IConfiguration configuration,
            ITransactionRepository transactionRepository
        )
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // The TimeZoneId setting must name a zone known to the host OS; FindSystemTimeZoneById
            // throws if the setting is missing or the zone is unknown, so construction fails
            // early.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]!);
            _dateTimeConverter = new DateTimeConverter(timeZone);
            _transactionRepository = transactionRepository;
        }

        /// <summary>
        /// These switches are read on every call. With EnableCache returning false, all cache calls
        /// are skipped, and with both uniqueness checks returning true, SaveAsync always validates
        /// Code and Name.
        /// </summary>
        private bool EnableCache() => false;
        private bool CheckUniqueCode() => true;
        private bool CheckUniqueName() => true;

        /// <summary>
        /// All filters are ANDed, and an empty or whitespace filter value adds no condition. The
        /// query is not tracked, so results are read-only snapshots.
        /// </summary>
        private IQueryable<TransactionVTDTBEntity> BuildQuery(Guid applicationId, TransactionVTDTBQueryModel queryModel)
        {
            var query = _dbContext.TransactionVTDTBEntity.AsNoTracking().Where(x => x.ApplicationId == applicationId);

            if (!string.IsNullOrWhiteSpace(queryModel.Code))
            {
                // Lowering both sides gives a case-insensitive substring match that stays
                // translatable to SQL; "ab" matches Code "XABY".
                var codeToLower = queryModel.Code.ToLower();
                query = query.Where(w => w.Code.ToLower().Contains(codeToLower));
            }

            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                var searchTerm = queryModel.FullTextSearch.ToLower();
                // A single search term is matched against Name, Description and Code together. The
                // null check on Description keeps rows that have no description from failing the
                // comparison.
                query = query.Where(x => x.Name.ToLower().Contains(searchTerm)
                                        || (x.Description != null && x.Description.ToLower().Contains(searchTerm))
                                        || x.Code.ToLower().Contains(searchTerm));
            }

            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                // An empty ListId is treated as no filter at all, not as "match nothing".
                query = query.Where(x => queryModel.ListId.Contains(x.Id));
            }

            if (queryModel.ApplicationId.HasValue)
            {
                // This sits alongside the mandatory applicationId filter above, so if the two
                // values differ, no row can match and the result is empty.
                query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
            }

            if (queryModel.BillingPeriodId.HasValue)
            {
                query = query.Where(x => x.BillingPeriodId == queryModel.BillingPeriodId.Value);
            }

            return query;
        }

        /// <summary>
        /// Only non-blank values overwrite the entity, so a patch cannot clear Name or Description.
        /// A blank value leaves the current text in place, or null on a new entity.
        /// </summary>
        private TransactionVTDTBEntity PatchMapping(TransactionVTDTBPatchModel item, TransactionVTDTBEntity entity)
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
        /// When caching is off, the loader delegate runs on every call. When it is on, the cache
        /// service decides whether the delegate runs.
        /// </summary>
        private async Task<TransactionVTDTBEntity> GetOrCreateCache(Guid id, Func<Task<TransactionVTDTBEntity>> func)
        {
            if (!EnableCache())
            {
                return await func();
            }

            string cacheKey = BuildCacheKey(id);
            return await _cacheService.GetOrCreate(cacheKey, func);

        }

        /// <summary>
        /// Must be called after every write for each affected id, so a later FindAsync cannot
        /// return a stale row once caching is enabled.
        /// </summary>
        private void InvalidCache(Guid id)
        {
            if (!EnableCache())
            {
                return;
            }

            string cacheKey = BuildCacheKey(id);
            _cacheService.Remove(cacheKey);
        }

        private string BuildCacheKey(Guid id)
        {
            return CachePrefix + id.ToString();
        }

        public async Task<TransactionVTDTBEntity> SaveAsync(Guid applicationId, TransactionVTDTBEntity record, Guid actorId)
        {
            // Wrapping one record in a list reuses all the validation and the bulk path of the
            // batch overload.
            var result = (await SaveAsync(applicationId, new List<TransactionVTDTBEntity> { record }, actorId)).FirstOrDefault();
            if (result == null) throw new ArgumentException("NotFound");
            return result!;
        }

        /// <summary>
        /// All validation finishes before any write. A duplicate or conflicting Code or Name throws
        /// ArgumentException and nothing is inserted. Records with an empty Id are inserted with a
        /// new Guid. Records whose Id exists in this application are updated. Records whose Id is
        /// not found are inserted with that Id.
        /// </summary>
        public async Task<IEnumerable<TransactionVTDTBEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionVTDTBEntity> records, Guid actorId)
        {
            // The anonymous type is reassigned below with the same property names and types in the
            // same order, which the compiler requires; the first instance only fixes the shape and
            // the timestamp.
            var context = new
            {
                applicationId = applicationId,
                actorId = actorId,
                now = _dateTimeConverter.ConvertNowToUtc(),
                inputCodes = default(HashSet<string>)!,
                inputNames = default(HashSet<string>)!
            };

            var recordsList = records.ToList();

            if (CheckUniqueCode())
            {
                // Checks duplicates inside the request itself. Empty or null codes are ignored, so
                // several records may leave Code blank.
                var duplicateCodes = recordsList.GroupBy(x => x.Code).Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key)).Select(g => g.Key).ToList();
                if (duplicateCodes.Any()) throw new ArgumentException($"Duplicate Code(s) found in input data: {string.Join(", ", duplicateCodes)}");
            }

            if (CheckUniqueName())
            {
                var duplicateNames = recordsList.GroupBy(x => x.Name).Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key)).Select(g => g.Key).ToList();
                if (duplicateNames.Any()) throw new ArgumentException($"Duplicate Name(s) found in input data: {string.Join(", ", duplicateNames)}");
            }

            // The timestamp is carried over so every record in the batch shares one CreatedOnDate
            // or LastModifiedOnDate.
            context = new
            {
                applicationId = applicationId,
                actorId = actorId,
                now = context.now,
                inputCodes = recordsList.Where(x => !string.IsNullOrEmpty(x.Code)).Select(x => x.Code!).ToHashSet(),
                inputNames = recordsList.Where(x => !string.IsNullOrEmpty(x.Name)).Select(x => x.Name!).ToHashSet()
            };

            // VALIDATION: Check Duplicates - Optimized to fetch all needed data
            var notAvailableCodes = new List<string>();
            var notAvailableNames = new List<string>();

            // With neither Code nor Name given in any record, the database lookup is skipped and
            // there is nothing to conflict with.
            if (CheckUniqueCode() && context.inputCodes.Any() || CheckUniqueName() && context.inputNames.Any())
            {
                // Optimization: Fetch ID, Code, Name for existing records that match our input criteria

                var query = _dbContext.Set<TransactionVTDTBEntity>().Where(x => x.ApplicationId == context.applicationId);

                // The code-only filter applies only when names are not being checked too;
                // otherwise the combined filter below takes its place.
                if (CheckUniqueCode() && context.inputCodes.Any() && !(CheckUniqueName() && context.inputNames.Any()))
                {
                    query = query.Where(x => context.inputCodes.Contains(x.Code));
                }

                if (CheckUniqueName() && context.inputNames.Any())
                {
                    if (CheckUniqueCode() && context.inputCodes.Any())
                    {
                        // With both checks active, the filter has to be an OR, and the code-only
                        // filter above is skipped; otherwise a row that clashes only by name would
                        // never be fetched.
                        query = query.Where(x => context.inputCodes.Contains(x.Code) || context.inputNames.Contains(x.Name));
                    }
                    else
                    {
                        query = query.Where(x => context.inputNames.Contains(x.Name));
                    }
                }

                // Only Id, Code and Name are projected, because the conflict checks need nothing
                // else.
                var allExistingData = await query
                    .Select(x => new { x.Id, x.Code, x.Name })
                    .ToListAsync();

                var existingCodesMap = allExistingData
                    .Where(x => !string.IsNullOrEmpty(x.Code))
                    .ToDictionary(x => x.Code!, x => x.Id);

                var existingNamesMap = allExistingData
                    .Where(x => !string.IsNullOrEmpty(x.Name))
                    .ToDictionary(x => x.Name!, x => x.Id);

                if (CheckUniqueCode() && existingCodesMap.Any())
                {
                    foreach (var item in recordsList)
                    {
                        if (!CheckUniqueCode()) continue;
                        if (string.IsNullOrEmpty(item.Code)) continue;
                        if (existingCodesMap.TryGetValue(item.Code, out var foundId))
                        {
                            // A match counts as a conflict unless it is the record's own row. For
                            // example, an item with Id X and Code "A" passes if the stored "A"
                            // also has Id X, but fails if it has Id Y or if the item has no Id.
                            if (item.Id == Guid.Empty || item.Id != foundId)
                            {
                                notAvailableCodes.Add(item.Code);
                            }
                        }
                    }
                }
                if (CheckUniqueName() && existingNamesMap.Any())
                {
                    foreach (var item in recordsList)
                    {
                        if (!CheckUniqueName()) continue;
                        if (string.IsNullOrEmpty(item.Name)) continue;
                        // Uses the same own-row rule as for codes, applied to Name.
                        if (existingNamesMap.TryGetValue(item.Name, out var foundId))
                        {
                            if (item.Id == Guid.Empty || item.Id != foundId)
                            {
                                notAvailableNames.Add(item.Name);
                            }
                        }
                    }
                }
            }

            // The message lists every conflicting value at once, so the caller sees them all in a
            // single error.
            if (CheckUniqueCode() && notAvailableCodes.Any()) throw new ArgumentException($"Code(s) already exist in database: {string.Join(", ", notAvailableCodes)}");
            if (CheckUniqueName() && notAvailableNames.Any()) throw new ArgumentException($"Name(s) already exist in database: {string.Join(", ", notAvailableNames)}");

            // --- OPTIMIZATION START ---
            // 1. Fetch existing records for Upserts (Batch Optimization)
            var itemsWithIdDictionary = new Dictionary<Guid, TransactionVTDTBEntity>();
            var existingIdsInRequest = recordsList
                .Where(x => x.Id != Guid.Empty)
                .Select(x => x.Id)
                .ToHashSet();

            if (existingIdsInRequest.Any())
            {
                // Loads the stored rows in one query through BuildQuery's ListId filter, already
                // scoped to this application. Ids that belong to another application are not
                // found, so they go down the create-with-id path.
                var existingEntities = await ListAllAsync(context.applicationId, new TransactionVTDTBQueryModel { ListId = existingIdsInRequest });
                itemsWithIdDictionary = existingEntities.ToDictionary(x => x.Id, x => x);
            }

            var itemsToAdd = new List<TransactionVTDTBEntity>();
            var itemsToUpdate = new List<TransactionVTDTBEntity>();
            var result = new List<TransactionVTDTBEntity>();

            // 2. Iterate and Split
            foreach (var item in recordsList)
            {
                // An empty Id marks a new record: the repository assigns the key and stamps the
                // application and modification fields.
                if (item.Id == Guid.Empty)
                {
                    // --- CREATE ---
                    item.Id = Guid.NewGuid();
                    item.CreatedOnDate = context.now;
                    item.ApplicationId = context.applicationId;
                    item.LastModifiedOnDate = context.now;
                    item.LastModifiedByUserId = actorId;
                    itemsToAdd.Add(item);
                    result.Add(item);
                }
                else
                {
                    // Item has Id (Intent to Update or Create-with-Id)
                    if (itemsWithIdDictionary.TryGetValue(item.Id, out var existingRecord))
                    {
                        // --- UPDATE ---
                        var updateObj = item.AutoMap<TransactionVTDTBEntity, TransactionVTDTBEntity>();
                        // The update copy takes its creation fields from the database row, so a
                        // caller cannot overwrite who created a record or when. ApplicationId is
                        // forced to the caller's application.
                        updateObj.CreatedOnDate = existingRecord.CreatedOnDate;
                        updateObj.CreatedByUserId = existingRecord.CreatedByUserId;
                        updateObj.LastModifiedOnDate = context.now;
                        updateObj.LastModifiedByUserId = actorId;
                        updateObj.ApplicationId = context.applicationId;

                        // The mapped copy is queued and returned, not the caller's instance.
                        itemsToUpdate.Add(updateObj);
                        result.Add(updateObj);
                    }
                    else
                    {
                        // --- CREATE with provided ID ---
                        item.CreatedOnDate = context.now;
                        item.ApplicationId = context.applicationId;
                        item.LastModifiedOnDate = context.now;
                        item.LastModifiedByUserId = actorId;

                        itemsToAdd.Add(item);
                        result.Add(item);
                    }
                }
            }

            // 3. Bulk Operations (No SaveChangesAsync needed for Bulk)

            // Add
            const int batchSize = 500;
            // Bulk writes go in chunks of 500. For example, 1200 items give batches of 500, 500
            // and 200 at offsets 0, 500 and 1000. The bulk calls write directly, so the context's
            // change tracker is not involved.
            for (int i = 0; i < itemsToAdd.Count; i += batchSize)
            {
                var batch = itemsToAdd.Skip(i).Take(batchSize).ToList();
                Log.Information($"Inserting batch {batch.Count}");
                await _dbContext.BulkInsertAsync(batch);
            }

            // Update
            for (int i = 0; i < itemsToUpdate.Count; i += batchSize)
            {
                var batch = itemsToUpdate.Skip(i).Take(batchSize).ToList();
                Log.Information($"Updating batch {batch.Count}");
                await _dbContext.BulkUpdateAsync(batch);
            }
            // --- OPTIMIZATION END ---

            // Invalidate Cache
            foreach (var item in result)
            {
                InvalidCache(item.Id);
            }

            return result;
        }

        public async Task<TransactionVTDTBEntity> PatchUpdateAsync(Guid applicationId, TransactionVTDTBPatchModel record, Guid actorId)
        {
            // A single patch goes through the batch overload; because a missing Id creates a
            // record, one input always yields one result.
            var result = (await PatchUpdateAsync(applicationId, new List<TransactionVTDTBPatchModel> { record }, actorId)).FirstOrDefault();
            if (result == null) throw new ArgumentException("NotFound");
            return result!;
        }

        /// <summary>
        /// Unlike SaveAsync, this applies no Code or Name uniqueness checks. Only the non-blank
        /// fields mapped by PatchMapping change, and an Id that is absent or not found creates a
        /// new record.
        /// </summary>
        public async Task<IEnumerable<TransactionVTDTBEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionVTDTBPatchModel> records, Guid actorId)
        {
            var recordsList = records.ToList();
            var now = _dateTimeConverter.ConvertNowToUtc();

            // Optimization: Fetch existing only for records with Id
            var existingIds = recordsList
                .Where(r => r.Id.HasValue && r.Id.Value != Guid.Empty)
                .Select(r => r.Id!.Value)
                .Distinct()
                .ToList();

            var existingItemsDict = new Dictionary<Guid, TransactionVTDTBEntity>();
            if (existingIds.Any())
            {
                // Loaded without AsNoTracking, so these entities are modified in place and stay
                // tracked by the context.
                existingItemsDict = await _dbContext.Set<TransactionVTDTBEntity>()
                    .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
                    .ToDictionaryAsync(e => e.Id);
            }

            var itemsToAdd = new List<TransactionVTDTBEntity>();
            var itemsToUpdate = new List<TransactionVTDTBEntity>();
            var result = new List<TransactionVTDTBEntity>(recordsList.Count);

            foreach (var item in recordsList)
            {
                TransactionVTDTBEntity? entity;
                bool isNew = false;

                // An Id is an update only if it was found in this application; every other case
                // falls through to creation.
                if (item.Id.HasValue && item.Id.Value != Guid.Empty && existingItemsDict.TryGetValue(item.Id.Value, out var foundEntity))
                {
                    entity = foundEntity;
                }
                else
                {
                    isNew = true;
                    entity = new TransactionVTDTBEntity
                    {
                        Id = item.Id.HasValue && item.Id.Value != Guid.Empty ? item.Id.Value : Guid.NewGuid(),
                        ApplicationId = applicationId,
                        CreatedOnDate = now,
                        CreatedByUserId = actorId
                    };
                }

                // Apply Mapping
                entity = PatchMapping(item, entity);

                // Modification fields are stamped after mapping, on both new and existing
                // entities.
                entity.LastModifiedOnDate = now;
                entity.LastModifiedByUserId = actorId;

                if (isNew) itemsToAdd.Add(entity);
                else itemsToUpdate.Add(entity);

                result.Add(entity);
            }

            // Uses the same 500-row chunking as SaveAsync.
            const int batchSize = 500;

            // Insert New
            for (int i = 0; i < itemsToAdd.Count; i += batchSize)
            {
                var batch = itemsToAdd.Skip(i).Take(batchSize).ToList();
                await _dbContext.BulkInsertAsync(batch);
            }

            // Update Existing
            for (int i = 0; i < itemsToUpdate.Count; i += batchSize)
            {
                var batch = itemsToUpdate.Skip(i).Take(batchSize).ToList();
                await _dbContext.BulkUpdateAsync(batch);
            }

            // Cache Invalidation
            foreach (var item in result)
            {
                InvalidCache(item.Id);
            }

            return result;
        }

        /// <summary>
        /// Runs the whole filtered query at once with no paging, so a broad filter returns every
        /// matching row.
        /// </summary>
        public async Task<IEnumerable<TransactionVTDTBEntity>> ListAllAsync(Guid applicationId, TransactionVTDTBQueryModel queryModel)
        {
            var baseQuery = BuildQuery(applicationId, queryModel);
            return await baseQuery.ToListAsync();
        }

        public async Task<Pagination<TransactionVTDTBEntity>> GetPageAsync(Guid applicationId, TransactionVTDTBQueryModel queryModel)
        {
            // Missing paging values default to page 1 with 20 rows, and those defaults are written
            // back into the caller's model.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            var baseQuery = BuildQuery(applicationId, queryModel);
            var sortMember = string.Empty;

            // With no sort, or with "-LastModifiedOnDate", results are newest first and an empty
            // sort member is passed on. Any other value goes to GetPagedAsync as the sort member
            // unchanged.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                baseQuery = baseQuery.OrderByDescending(x => x.LastModifiedOnDate);
            }
            else
            {
                sortMember = queryModel.Sort;
            }

            return await baseQuery.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sortMember);
        }

        /// <summary>
        /// CurrentPage and PageSize must already be set, because their Value is read here without
        /// the defaults GetPageAsync applies.
        /// </summary>
        public async Task<Pagination<TransactionVTDTBModel>> GetPageDetailsAsync(Guid applicationId, TransactionVTDTBQueryModel model)
        {
            var query = BuildQuery(applicationId, model);

            // Setting TransactionTypes changes the caller's model, and the same model also drives
            // the transaction side of the query.
            model.TransactionTypes = new List<ProductConfigTypeEnum>() { ProductConfigTypeEnum.ETL_TT_VTDTB };
            var queryTransaction = _transactionRepository.BuildQuery(applicationId, model);

            // This is an inner join on TransactionId, so VTDTB rows that have no matching
            // transaction in the transaction query are left out of both the content and the
            // totals.
            var join = query
                .Join(queryTransaction,
                    transactionVTDTB => transactionVTDTB.TransactionId,
                    transaction => transaction.TransactionId,
                    (transactionVTDTB, transaction) => new { Transaction = transaction, TransactionVTDTB = transactionVTDTB });

            // An empty sort member is passed here, so the join is paged without the default
            // LastModifiedOnDate ordering.
            var pageReponse = await join
                .GetPagedAsync(model.CurrentPage!.Value, model.PageSize!.Value, string.Empty);

            var result = new List<TransactionVTDTBModel>();

            // When there are no pages, Content stays an empty list, while the counts still come
            // from the paged response.
            if (pageReponse.TotalPages > 0)
            {
                foreach (var item in pageReponse.Content)
                {
                    // Each row becomes a model, with its joined transaction mapped into the nested
                    // Transaction property.
                    var transactionVTDTBModel = item.TransactionVTDTB.AutoMap<TransactionVTDTBEntity, TransactionVTDTBModel>();
                    transactionVTDTBModel!.Transaction = item.Transaction.AutoMap<TransactionEntity, TransactionModel>();
                    result.Add(transactionVTDTBModel);
                }
            }

            return new Pagination<TransactionVTDTBModel>()
            {
                CurrentPage = pageReponse.CurrentPage,
                PageSize = pageReponse.PageSize,
                TotalPages = pageReponse.TotalPages,
                TotalRecords = pageReponse.TotalRecords,
                NumberOfRecords = pageReponse.NumberOfRecords,
                Content = result,
            };
        }

        public async Task<TransactionVTDTBEntity> FindAsync(Guid applicationId, Guid id)
        {
            // The loader already filters by application. The application check after it also
            // guards the cached path, since the cache key holds only the id and a cached entry
            // could belong to another application.
            var cached = await GetOrCreateCache(id, async () =>
            {
                return await _dbContext.TransactionVTDTBEntity.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId);
            });
            // A missing row or a row from another application both give null, with no exception.
            return cached != null && cached.ApplicationId == applicationId ? cached : null;
        }

        public async Task<TransactionVTDTBEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            // The single-id form throws "NotFound" when the id does not exist in this application.
            var result = (await DeleteAsync(applicationId, new List<Guid> { id })).FirstOrDefault();
            if (result == null) throw new ArgumentException("NotFound");
            return result!;
        }

        /// <summary>
        /// Ids that are missing or belong to another application are skipped without error, and
        /// only rows that were actually found are deleted and returned.
        /// </summary>
        public async Task<IEnumerable<TransactionVTDTBEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var exists = await _dbContext.TransactionVTDTBEntity
                .Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id))
                .ToListAsync();

            if (exists == null) throw new ArgumentException("NotFound");

            // BulkDeleteAsync removes the rows directly; SaveChangesAsync then flushes any other
            // pending changes on the shared context.
            await _dbContext.BulkDeleteAsync(exists);
            await _dbContext.SaveChangesAsync();

            // Invalidate cache
            foreach (var item in exists)
            {
                // Cache entries are cleared for the deleted ids only.
                InvalidCache(item.Id);
            }

            return exists;
        }
        /// <summary>
        /// Runs the ETL stored procedure, which is assumed to populate TransactionVTDTB rows for
        /// the given billing date and period; no result comes back here.
        /// </summary>
        public async Task MapTransactionAsync(DateTime billingDate, Guid billingPeriodId, Guid applicationId, Guid actorId, string loaiGiaoDich = "1234")
        {
            // The command timeout is raised to 900 seconds on the shared context, and the higher
            // limit stays in effect for later commands on that context.
            _dbContext.Database.SetCommandTimeout(900);
            // The doubled braces produce the literal placeholders {0} to {4}, which
            // ExecuteSqlRawAsync binds as database parameters instead of pasting the values into
            // the SQL text.
            await _dbContext.Database.ExecuteSqlRawAsync(
                $"EXEC [dbo].[sp_ETLTransactionVTDTB] {{0}}, {{1}}, {{2}}, {{3}}, {{4}}",
                billingDate, billingPeriodId, applicationId, actorId, loaiGiaoDich);
        }
    }
}
