/*
 * Stores and reads TransactionInmQLT rows scoped to one application id, with save, patch, list,
 * page, find and delete operations and a call to a stored procedure that fills the table for a
 * billing period. Saving first rejects Code or Name values that repeat within the input or that
 * belong to another stored row, then splits records into inserts and updates and writes them with
 * bulk operations in chunks of 500. Patching skips those checks and copies only non-blank Name and
 * Description onto loaded or new entities. Every write ends by invalidating per-id cache keys, but
 * the cache helpers bypass the cache while EnableCache returns false, so FindAsync reads the
 * database on every call. Timestamps come from a converter built from the configured time zone.
 */
using EFCore.BulkExtensions;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.TransactionInmQLT
{
    public sealed class TransactionInmQLTRepository : ITransactionInmQLTRepository
    {
        private readonly ZalroLioDbContext _dbContext;
        /// <summary>
        /// Built in the constructor from the configured time zone; both save paths call it once per
        /// batch so every record in a batch gets the same timestamp.
        /// </summary>
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Used only by GetPageDetailsAsync, which joins its transaction query to this table.
        /// </summary>
        private readonly ITransactionRepository _transactionRepository;

        /// <summary>
        /// A key is this prefix plus the id's default Guid string, so cached entries are keyed by
        /// id alone, not by application.
        /// </summary>
        private const string CachePrefix = "TransactionInmQLT-";

        public TransactionInmQLTRepository(ZalroLioDbContext dbContext,
            ICacheService cacheService,
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            ITransactionRepository transactionRepository)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // FindSystemTimeZoneById throws when the TimeZoneId setting is missing or names no
            // known zone, so the repository cannot be constructed without a valid value.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            _dateTimeConverter = new DateTimeConverter(timeZone);
            _transactionRepository = transactionRepository;
        }

        /// <summary>
        /// Returning false makes GetOrCreateCache always run its loader and InvalidCache always
        /// return early; changing it to true enables caching and invalidation together.
        /// </summary>
        private bool EnableCache() { return false; }

        /// <summary>
        /// Both checks return true, so SaveAsync enforces unique Code and unique Name within one
        /// application; PatchUpdateAsync does not consult them.
        /// </summary>
        private bool CheckUniqueCode() { return true; }
        private bool CheckUniqueName() { return true; }

        /// <summary>
        /// Filters are combined with AND on an untracked query that is always limited to
        /// applicationId; each optional filter applies only when its model field is set.
        /// </summary>
        private IQueryable<TransactionInmQLTEntity> BuildQuery(Guid applicationId, TransactionInmQLTQueryModel queryModel)
        {
            var query = _dbContext.TransactionInmQLTEntity.AsNoTracking().Where(x => x.ApplicationId == applicationId);

            if (!string.IsNullOrWhiteSpace(queryModel.Code))
            {
                // Both sides are lowercased, so matching is a case-insensitive substring test: a
                // code filter of "ab" matches stored codes "xAB1" and "ab".
                var codeToLower = queryModel.Code.ToLower();
                query = query.Where(w => w.Code.ToLower().Contains(codeToLower));
            }

            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                var searchTerm = queryModel.FullTextSearch.ToLower();
                // A row matches when the term occurs in Name, Code, or a non-null Description; the
                // null check keeps rows without a description from being tested on it.
                query = query.Where(x =>
                    x.Name.ToLower().Contains(searchTerm) ||
                    (x.Description != null && x.Description.ToLower().Contains(searchTerm)) ||
                    x.Code.ToLower().Contains(searchTerm));
            }

            // An empty ListId is treated as no filter, so it returns every row of the application
            // rather than none.
            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                query = query.Where(x => queryModel.ListId.Contains(x.Id));
            }

            if (queryModel.ApplicationId.HasValue)
            {
                // This further narrows the applicationId filter above; if the model names a
                // different application the query returns no rows.
                query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
            }

            if(queryModel.BillingPeriodId.HasValue)
            {
                query = query.Where(x => x.BillingPeriodId == queryModel.BillingPeriodId.Value);
            }
            return query;
        }

        /// <summary>
        /// Null, empty or whitespace-only values leave the field unchanged, so a patch cannot clear
        /// Name or Description. The passed entity is modified in place and returned.
        /// </summary>
        private TransactionInmQLTEntity PatchMapping(TransactionInmQLTPatchModel item, TransactionInmQLTEntity entity)
        {
            // Patch semantics: only update non-null / valid fields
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
        /// With caching disabled the loader runs on every call; otherwise the cache service decides
        /// whether the loader runs, keyed by id only.
        /// </summary>
        private async Task<TransactionInmQLTEntity?> GetOrCreateCache(Guid id, Func<Task< TransactionInmQLTEntity?>> func)
        {
            if (!EnableCache())
            {
                return await func.Invoke();
            }

            var cacheKey = BuildCacheKey(id);
            return await _cacheService.GetOrCreate(cacheKey, func);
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
            return CachePrefix + id.ToString();
        }

        /// <summary>
        /// The batch overload adds one result per input record, so this returns the saved form of
        /// the single record.
        /// </summary>
        public async Task<TransactionInmQLTEntity> SaveAsync(Guid applicationId, TransactionInmQLTEntity record, Guid actorId)
        {
            var results = await this.SaveAsync(applicationId, new List<TransactionInmQLTEntity> { record }, actorId);
            var result = results.FirstOrDefault();
            if (result == null)
            {
                throw new ArgumentException("NotFound");
            }
            return result;
        }

        /// <summary>
        /// Flow: reject duplicates within the input, reject values held by other stored rows, load
        /// stored rows for the given ids, sort records into inserts and updates, bulk write, then
        /// invalidate cache keys. Every check runs before anything is written, so a rejected batch
        /// changes nothing.
        /// </summary>
        public async Task<IEnumerable<TransactionInmQLTEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionInmQLTEntity> records, Guid actorId)
        {
            // Capture timestamp once for consistent timing across batch
            var now = this._dateTimeConverter.ConvertNowToUtc();

            // Materialized once because the records are enumerated many times below.
            var recordsList = records.ToList();

            // check duplicate Code(s) in input first
            if (CheckUniqueCode())
            {
                // Grouping uses the default string comparer, so it is case-sensitive, and null or
                // empty codes are excluded. Example: codes "A", "A", "a", null, null produce only
                // "A" and the message "Duplicate Code(s) found in input data: A".
                var duplicateInputs = recordsList
               .GroupBy(x => x.Code)
               .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key))
               .Select(g => g.Key)
               .ToList();

                if (duplicateInputs.Any())
                {
                    throw new ArgumentException($"Duplicate Code(s) found in input data: {string.Join(", ", duplicateInputs)}");
                }
            }

            // check duplicate Name(s) in input first
            if (CheckUniqueName())
            {
                // Same rule for Name: repeated non-empty names in one batch are rejected even when
                // the records carry different ids.
                var duplicateInputs = recordsList
               .GroupBy(x => x.Name)
               .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key))
               .Select(g => g.Key)
               .ToList();

                if (duplicateInputs.Any())
                {
                    throw new ArgumentException($"Duplicate Name(s) found in input data: {string.Join(", ", duplicateInputs)}");
                }
            }


            // Non-empty codes and names, used to fetch only the stored rows that could collide.
            var inputCodes = recordsList
                .Where(x => !string.IsNullOrEmpty(x.Code))
                .Select(x => x.Code)
                .ToHashSet();

            var inputNames = recordsList
            .Where(x => !string.IsNullOrEmpty(x.Name))
            .Select(x => x.Name)
            .ToHashSet();

            List<string> dupCodes = new List<string>();
            List<string> dupNames = new List<string>();

            // Query database only once to check for duplicates

            if ((CheckUniqueCode() && inputCodes.Any()) || (CheckUniqueName() && inputNames.Any()))
            {
               
                // Limited to the caller's application, so the same Code or Name may exist under
                // other applications.
                IQueryable<TransactionInmQLTEntity> query = _dbContext
              .Set<TransactionInmQLTEntity>()
               .Where(x =>
             x.ApplicationId == applicationId);

                // filter by query conditions first (improves DB usage)
                if (CheckUniqueCode() && inputCodes.Any() && !(CheckUniqueName() && inputNames.Any()))
                {
                    // Used only when the name check has nothing to filter on; when both apply, the
                    // combined OR filter below replaces it.
                    query = query.Where(x => inputCodes.Contains(x.Code));
                }
                if (CheckUniqueName() && inputNames.Any())
                {
                    // When both checks apply, the filter is an OR over both sets, and the code-only
                    // Where above is skipped so that the OR is not narrowed by it.
                    if (CheckUniqueCode() && inputCodes.Any())
                        query = query.Where(x => inputCodes.Contains(x.Code) || inputNames.Contains(x.Name));
                    else
                        query = query.Where(x => inputNames.Contains(x.Name));
                }

                // project only necessary columns
                var existingItems = await query
                    .Select(x => new
                    {
                        x.Id,
                        Code = x.Code,
                        Name = x.Name
                    })
                    .ToListAsync();
                // build dictionaries for fast lookup (only non-empty keys)
                var existingCodeDict = existingItems
                    .Where(x => !string.IsNullOrEmpty(x.Code))
                    .ToDictionary(x => x.Code!, x => x.Id);

                // ToDictionary throws when two stored rows of the application share a Name (or,
                // above, a Code), so the check fails before comparing any input.
                var existingNameDict = existingItems
                    .Where(x => !string.IsNullOrEmpty(x.Name))
                    .ToDictionary(x => x.Name!, x => x.Id);

                // A stored match conflicts unless the input record carries that same row's id.
                // Example: input Id X with Code "C1" and stored row X with "C1" passes; stored row
                // Y with "C1", or an input with an empty Id, is a conflict.
                foreach (var item in recordsList)
                {
                    // compare code
                    if (CheckUniqueCode() && !string.IsNullOrEmpty(item.Code))
                    {
                        if (existingCodeDict.TryGetValue(item.Code, out var foundId))
                        {
                            // if missing Id OR different Id => duplicate
                            if (item.Id == Guid.Empty || item.Id != foundId)
                            {
                                dupCodes.Add(item.Code);
                            }
                        }
                    }

                    // compare name
                    if (CheckUniqueName() && !string.IsNullOrEmpty(item.Name))
                    {
                        if (existingNameDict.TryGetValue(item.Name, out var foundNameId))
                        {
                            if (item.Id == Guid.Empty || item.Id != foundNameId)
                            {
                                dupNames.Add(item.Name);
                            }
                        }
                    }
                }
            }

            // All conflicting codes are reported in one message, and code conflicts are raised
            // before name conflicts.
            if (CheckUniqueCode() && dupCodes.Any())
            {
                throw new ArgumentException("Code(s) already exist in database: " + string.Join(", ", dupCodes));
            }

            if (CheckUniqueName() && dupNames.Any())
            {
                throw new ArgumentException("Name(s) already exist in database: " + string.Join(", ", dupNames));
            }


            // Map input Id -> Entity to support updates
            var existingById = new Dictionary<Guid, TransactionInmQLTEntity>();
            // Only records with an id can be updates; their stored rows are loaded through
            // ListAllAsync, so ids belonging to another application are not found and those
            // records are inserted.
            var inputIds = recordsList
              .Where(x => x.Id != Guid.Empty)
              .Select(x => x.Id)
              .ToHashSet();

            if (inputIds.Any())
            {
                var existingEntities = await ListAllAsync(applicationId, new TransactionInmQLTQueryModel
                {
                    ListId = inputIds
                });
                existingById = existingEntities.ToDictionary(x => x.Id, x => x);
            }

            // Prepare lists for batch processing
            var itemsToAdd = new List<TransactionInmQLTEntity>();
            var itemsToUpdate = new List<TransactionInmQLTEntity>();
            var result = new List<TransactionInmQLTEntity>(recordsList.Count);

            foreach (var record in recordsList)
            {
                TransactionInmQLTEntity entity;

                // An empty id marks a new row: it gets a fresh Guid and the batch timestamp, and
                // the input object itself is inserted and returned.
                if (record.Id == Guid.Empty)
                {
                    entity = record;
                    entity.Id = Guid.NewGuid();
                    entity.CreatedOnDate = now;
                    entity.ApplicationId = applicationId;
                    // track only last modified metadata
                    entity.LastModifiedOnDate = now;
                    entity.LastModifiedByUserId = actorId;
                    itemsToAdd.Add(entity);
                    result.Add(entity);
                }
                else if (existingById.TryGetValue(record.Id, out var existingEntity))
                {
                    // The update is a mapped copy of the input, not the stored entity. Every
                    // column except CreatedOnDate and CreatedByUserId, kept from the stored entity,
                    // takes the incoming value.
                    var update = AutoMapperUtils.AutoMap<TransactionInmQLTEntity, TransactionInmQLTEntity>(record);
                    update.CreatedOnDate = existingEntity.CreatedOnDate;
                    update.CreatedByUserId = existingEntity.CreatedByUserId;
                    update.LastModifiedOnDate = now;
                    update.LastModifiedByUserId = actorId;
                    // ApplicationId is forced to the caller's application even if the input named
                    // another.
                    update.ApplicationId = applicationId;
                    itemsToUpdate.Add(update);
                    result.Add(update);
                }
                else
                {
                    // The record carries an id that has no stored row in this application, so it
                    // is inserted under the caller's id rather than a new one.
                    record.CreatedOnDate = now;
                    record.ApplicationId = applicationId;
                    // track only last modified metadata
                    record.LastModifiedOnDate = now;
                    record.LastModifiedByUserId = actorId;
                    itemsToAdd.Add(record);
                    result.Add(record);
                }
            }

            // Batch Insert
            for (int i = 0; i < itemsToAdd.Count; i += 500)
            {
                // Chunks of 500: 1,234 inserts run as batches of 500, 500 and 234. The bulk calls
                // write directly, without SaveChanges.
                var batch = itemsToAdd.Skip(i).Take(500).ToList();
                Log.Information($"Inserting batch {batch.Count}");
                await _dbContext.BulkInsertAsync(batch);
            }

            // Batch Update
            for (int i = 0; i < itemsToUpdate.Count; i += 500)
            {
                // Updates are written in a separate pass after all inserts, using the same chunk
                // size.
                var batch = itemsToUpdate.Skip(i).Take(500).ToList();
                Log.Information($"Updating batch {batch.Count}");
                await _dbContext.BulkUpdateAsync(batch);
            }

            // Invalidate cache after saves
            foreach (var item in result)
            {
                // Runs for inserted and updated ids alike; with caching disabled each call returns
                // at once.
                InvalidCache(item.Id);
            }

            return result;
        }

        /// <summary>
        /// The batch overload adds one entity per input, so this returns the patched or created
        /// entity for the single record.
        /// </summary>
        public async Task<TransactionInmQLTEntity> PatchUpdateAsync(Guid applicationId, TransactionInmQLTPatchModel record, Guid actorId)
        {
            var results = await this.PatchUpdateAsync(applicationId, new List<TransactionInmQLTPatchModel> { record }, actorId);
            var result = results.FirstOrDefault();
            if (result == null)
            {
                throw new ArgumentException("NotFound");
            }
            return result;
        }

        /// <summary>
        /// Unlike SaveAsync, no Code or Name uniqueness check is made, and a record whose id is
        /// unknown creates a row instead of failing.
        /// </summary>
        public async Task<IEnumerable<TransactionInmQLTEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionInmQLTPatchModel> records, Guid actorId)
        {
            var recordsList = records.ToList();
            var now = this._dateTimeConverter.ConvertNowToUtc();

            // Distinct non-empty ids, so a repeated id loads its row once and every record with
            // that id patches the same instance.
            var existingIds = recordsList
            .Where(r => r.Id.HasValue && r.Id.Value != Guid.Empty)
            .Select(r => r.Id!.Value)
            .Distinct()
            .ToList();

            // Load existing entities for update
            var existingById = new Dictionary<Guid, TransactionInmQLTEntity>();
            if (existingIds.Any())
            {
                // Loaded with change tracking and modified in place below; the changes are written
                // by BulkUpdateAsync, not by SaveChanges.
                var existingEntities = await _dbContext.Set<TransactionInmQLTEntity>()
                    .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
                    .ToListAsync();
                existingById = existingEntities.ToDictionary(e => e.Id, e => e);
            }

            var itemsToAdd = new List<TransactionInmQLTEntity>();
            var itemsToUpdate = new List<TransactionInmQLTEntity>();
            var result = new List<TransactionInmQLTEntity>(recordsList.Count);

            foreach (var record in recordsList)
            {
                TransactionInmQLTEntity entity;
                bool isNew = false;

                // A record is new when its id is null, empty, or has no stored row in this
                // application; a supplied but unknown id is kept as the new row's id.
                if (record.Id == null || record.Id == Guid.Empty || !existingById.TryGetValue(record.Id.Value, out var existingEntity))
                {
                    isNew = true;
                    // Only Id, ApplicationId, creation fields, and later Name, Description and
                    // last-modified fields are set; every other column keeps its default.
                    entity = new TransactionInmQLTEntity()
                    {
                        Id = record.Id != null && record.Id != Guid.Empty ? record.Id.Value : Guid.NewGuid(),
                        ApplicationId = applicationId,
                        CreatedOnDate = now,
                        CreatedByUserId = actorId,
                    };
                }
                else
                {
                    entity = existingEntity;
                }

                // Apply patch changes
                // Patch semantics: only update non-null / valid fields
                entity = this.PatchMapping(record, entity);

                // track last modified info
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

            // Batch Insert
            for (int i = 0; i < itemsToAdd.Count; i += 500)
            {
                // Same 500-record chunking as SaveAsync, with inserts written before updates.
                var batch = itemsToAdd.Skip(i).Take(500).ToList();
                await _dbContext.BulkInsertAsync(batch);
            }

            // Batch Update
            for (int i = 0; i < itemsToUpdate.Count; i += 500)
            {
                var batch = itemsToUpdate.Skip(i).Take(500).ToList();
                await _dbContext.BulkUpdateAsync(batch);
            }

            // Invalidate caches
            foreach (var entity in result)
            {
                // Clears the cache key of every returned entity, new or updated.
                InvalidCache(entity.Id);
            }

            return result;
        }

        /// <summary>
        /// Returns every matching row, unsorted and unpaged, as untracked entities.
        /// </summary>
        public async Task<IEnumerable<TransactionInmQLTEntity>> ListAllAsync(Guid applicationId, TransactionInmQLTQueryModel queryModel)
        {
            var query = BuildQuery(applicationId, queryModel);
            return await query.ToListAsync();
        }

        public async Task<Pagination<TransactionInmQLTEntity>> GetPageAsync(Guid applicationId, TransactionInmQLTQueryModel queryModel)
        {
            // Defaults of page 20 and page 1 are written back into the caller's model when the
            // caller left them null.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            var query = BuildQuery(applicationId, queryModel);
            var columnName = string.Empty;

            // An empty sort or "-LastModifiedOnDate" orders newest-modified first and passes an
            // empty column name; any other value is handed to GetPagedAsync as the column name
            // without an OrderBy here.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.LastModifiedOnDate);
            }
            else {
                columnName = queryModel.Sort;
            }
               
            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, columnName);
        }

        public async Task<Pagination<TransactionInmQLTModel>> GetPageDetailsAsync(Guid applicationId, TransactionInmQLTQueryModel model)
        {
            // Unlike GetPageAsync, no page defaults are applied: a null CurrentPage or PageSize
            // makes the .Value reads below throw InvalidOperationException.
            var query = BuildQuery(applicationId, model);
            //add transaction model
            model.TransactionTypes = new List<ProductConfigTypeEnum>() { ProductConfigTypeEnum.TransactionInmQLT };
            // The transaction types are set on the caller's model before the transaction
            // repository builds its query from it, so the model is changed for the caller as well.
            var transactionQuery = _transactionRepository.BuildQuery(applicationId, model);
            // An inner join on TransactionId, so rows with no matching transaction in the filtered
            // transaction query are left out of the page and its counts.
            var entitiesPage = query.Join(transactionQuery,
                             TransactionInmQLT => TransactionInmQLT.TransactionId,
                             transaction => transaction.TransactionId,
                             (TransactionInmQLT, transaction) => new
                             {
                                 TransactionInmQLT = TransactionInmQLT,
                                 Transaction = transaction,
                             });
            var columnName = string.Empty;
            // An empty column name is passed, and no ordering is applied to the joined query here.
            var result = await entitiesPage.GetPagedAsync(model.CurrentPage!.Value, model.PageSize!.Value, columnName);
            var items = new List<TransactionInmQLTModel>();
            // With zero total pages the content stays an empty list rather than null.
            if (result.TotalPages > 0)
            {
                foreach (var entity in result.Content)
                {
                    // Each joined pair becomes one model with its transaction mapped into the
                    // Transaction property.
                    var item = AutoMapperUtils.AutoMap<TransactionInmQLTEntity, TransactionInmQLTModel>(entity.TransactionInmQLT);
                    item.Transaction = AutoMapperUtils.AutoMap<TransactionEntity, TransactionModel>(entity.Transaction);
                    items.Add(item);
                }
            }
            

            // Create a new Pagination object with the transformed content
            var mappedPagination = new Pagination<TransactionInmQLTModel>
            {
                CurrentPage = result.CurrentPage,
                PageSize = result.PageSize,
                TotalPages = result.TotalPages,
                TotalRecords = result.TotalRecords,
                NumberOfRecords = result.NumberOfRecords,
                Content = items
            };

            // The paging counts are copied unchanged from the joined result; only the content is
            // mapped.
            return mappedPagination;
        }

        public async Task<TransactionInmQLTEntity?> FindAsync(Guid applicationId, Guid id)
        {
            // The loader filters by both id and application and returns an untracked entity or
            // null.
            var cached = await GetOrCreateCache(id, async () => await _dbContext.TransactionInmQLTEntity
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId));
            // Cache entries are keyed by id alone, so the application is checked again here; an
            // entity from another application yields null.
            return cached != null && cached.ApplicationId == applicationId ? cached : null;
        }

        /// <summary>
        /// Throws "NotFound" when the id has no row in this application, because the batch delete
        /// then returns an empty list.
        /// </summary>
        public async Task<TransactionInmQLTEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            var result = await this.DeleteAsync(applicationId, new List<Guid> { id });
            var entity = result.FirstOrDefault();
            if (entity == null)
            {
                throw new ArgumentException("NotFound");
            }
            return entity;
        }

        public async Task<IEnumerable<TransactionInmQLTEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Ids that do not exist in this application are skipped silently; only rows found here
            // are deleted and returned.
            var exists = await _dbContext.TransactionInmQLTEntity
                .Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id))
                .ToListAsync();

            if (exists == null) { throw new ArgumentException("NotFound"); }
            // The bulk delete removes the rows directly; SaveChangesAsync then runs on the same
            // context.
            await _dbContext.BulkDeleteAsync(exists);
            await _dbContext.SaveChangesAsync();

            // Invalidate cache after deletes
            foreach (var item in exists)
            {
                // Cache keys are cleared only for rows that were actually found and deleted.
                InvalidCache(item.Id);
            }

            return exists;
        }

        public async Task MapTransactionAsync(DateTime billingDate, Guid billingPeriodId,
            Guid applicationId, Guid actorId)
        {
            // The 900-second timeout is set on this context's database facade, so later commands
            // on the same context also get it.
            _dbContext.Database.SetCommandTimeout(900);
            // ExecuteSqlRawAsync sends the four values as parameters in {0} to {3} order: billing
            // date, billing period id, application id, actor id.
            await _dbContext.Database.ExecuteSqlRawAsync(
            "EXEC [dbo].[sp_ETLTransactionInmQLT] {0}, {1}, {2}, {3}",
            billingDate, billingPeriodId, applicationId, actorId
            );
        }
    }
}
