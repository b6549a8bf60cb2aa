/*
 * Stores, reads, patches and deletes order reconciliation rows that are scoped to an application
 * id, using Entity Framework Core for reads and EFCore.BulkExtensions for writes. BuildQuery turns
 * a query model into a filtered no-tracking query, and ListAllAsync, GetPageAsync and SaveAsync
 * all reuse it. SaveAsync and PatchUpdateAsync split their input into inserts and updates, stamp
 * audit fields with one UTC time and the actor, write in batches of 500, then drop cache entries.
 * The single-record overloads wrap the list versions and throw when no entity comes back.
 * FindAndSaveAsync copies invoice fields onto stored rows matched by Code and passes them through
 * SaveAsync, while SyncOrder runs one raw SQL update.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using EFCore.BulkExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using GALREVAN.Framework.Entities;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace GALREVAN.ZalroLio.Business.OrderReconciliation
{
    /// <summary>
    /// Repository for order reconciliation rows. Every public read and write filters or stamps rows
    /// by the applicationId it is given, so rows of one application are not returned or changed
    /// through another.
    /// </summary>
    public sealed class OrderReconciliationRepository : IOrderReconciliationRepository
    {
        /// <summary>
        /// Context shared by every query and bulk operation in this class; DeleteAsync and
        /// PatchUpdateAsync load tracked entities through it.
        /// </summary>
        private readonly ZalroLioDbContext _dbContext;
        /// <summary>
        /// Built from the configured time zone and used only to get the current time as UTC for
        /// audit stamps.
        /// </summary>
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Prefix for cache keys, so a row with a given id maps to the key "OrderReconciliation-"
        /// followed by the id.
        /// </summary>
        private const string CachePrefix = "OrderReconciliation-";

        public OrderReconciliationRepository(ZalroLioDbContext dbContext, ICacheService cacheService, IConfiguration configuration)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // FindSystemTimeZoneById throws when the configured id is missing or unknown, so
            // construction fails at once rather than at the first save.
            var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            _dateTimeConverter = new DateTimeConverter(timeZoneInfo);
        }

        #region Helpers

        /// <summary>
        /// Because this returns false, GetOrCreateCache always runs its factory and InvalidCache
        /// returns without touching the cache service.
        /// </summary>
        private bool EnableCache() => false;

        #endregion
        /// <summary>
        /// With both checks returning false, SaveAsync skips the in-payload duplicate checks and
        /// the database lookup, and its violation lists stay empty.
        /// </summary>
        private bool CheckUniqueCode() => false;
        private bool CheckUniqueName() => false;

        /// <summary>
        /// Builds a no-tracking query. Each filter that is set is added with Where, so all of them
        /// must hold (AND), and unset or empty filters add nothing.
        /// </summary>
        private IQueryable<OrderReconciliationEntity> BuildQuery(Guid applicationId, OrderReconciliationQueryModel queryModel)
        {
            IQueryable<OrderReconciliationEntity> query = _dbContext.OrderReconciliationEntity.AsNoTracking().Where(x => x.ApplicationId == applicationId);

            // Case-insensitive substring match on Code: "ab" finds "XABY".
            if (!string.IsNullOrWhiteSpace(queryModel.Code))
            {
                var codeToLower = queryModel.Code.ToLower();
                query = query.Where(w => w.Code.ToLower().Contains(codeToLower));
            }
            // One term checked against six text columns; a row matches when any column contains
            // it.
            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                var searchTerm = queryModel.FullTextSearch.ToLower();
                query = query.Where(x =>
                    x.CustomerName.ToLower().Contains(searchTerm)
                    || x.OrderNumber.ToLower().Contains(searchTerm)
                    || x.InvoiceNumber.ToLower().Contains(searchTerm)
                    || x.Name.ToLower().Contains(searchTerm)
                    || x.Description.ToLower().Contains(searchTerm)
                || x.Code.ToLower().Contains(searchTerm));
            }

            // Terms are ORed, so a row matching any one term is returned; like FullTextSearch
            // the terms are lower-cased before they are compared with the lower-cased
            // columns.
            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                // Each term below adds its own six-column check through Or, so the combined
                // predicate is true when any single term matches.
                var predicate = LinqKit.PredicateBuilder.New<OrderReconciliationEntity>();
                // Every foreach iteration has its own searchTerm variable, so each lambda keeps
                // its own term rather than all of them seeing the last one.
                foreach (var searchTerm in queryModel.ListTextSearch.Select(t => t.ToLower()))
                {
                    predicate = predicate.Or(x =>
                        x.CustomerName.ToLower().Contains(searchTerm)
                        || x.OrderNumber.ToLower().Contains(searchTerm)
                        || x.InvoiceNumber.ToLower().Contains(searchTerm)
                        || x.Name.ToLower().Contains(searchTerm)
                        || x.Description.ToLower().Contains(searchTerm)
                    || x.Code.ToLower().Contains(searchTerm));
                }
                query = query.Where(predicate);
            }

            // An empty ListId is skipped, which means no id restriction, not an empty result.
            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                query = query.Where(x => queryModel.ListId.Contains(x.Id));
            }

            if (queryModel.InvoiceDate is not null)
            {
                // Date drops the time of day and adding a zero span changes nothing, so an input
                // at 14:30 compares for equality with 00:00 of that day and only rows stored at
                // exactly midnight match.
                var compareDate = queryModel.InvoiceDate.Value.Date.Add(new TimeSpan(0, 0, 0));
                query = query.Where(x => x.InvoiceDate == compareDate);
            }
            if (queryModel.IsVerified is not null)
            {
                query = query.Where(x => x.IsVerified == queryModel.IsVerified.Value);
            }

            // The order date is normalised to the first of its month and compared for equality
            // with the stored OrderDate.
            if (queryModel.OrderDate is not null)
            {
                var firstOfTheMonth = queryModel.OrderDate.Value;
                // An input on day 17 becomes day 1 of the same month at midnight. An input already
                // on day 1 skips this branch and keeps its time of day.
                if (firstOfTheMonth.Day != 1)
                {
                    firstOfTheMonth = new DateTime(firstOfTheMonth.Year, firstOfTheMonth.Month, 1);
                }
                var compareDate = firstOfTheMonth.Add(new TimeSpan(0, 0, 0));
                query = query.Where(x => x.OrderDate == compareDate);
            }



            // An extra equality on top of the applicationId filter; if the two ids differ, no rows
            // can match.
            if (queryModel.ApplicationId is not null)
            {
                query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
            }

            return query;
        }

        /// <summary>
        /// Copies only Name and Description, and only when they are non-blank. A null or whitespace
        /// value leaves the stored text unchanged, so a patch cannot clear either field. The entity
        /// passed in is changed in place and also returned.
        /// </summary>
        private OrderReconciliationEntity PatchMapping(OrderReconciliationPatchModel item, OrderReconciliationEntity entity)
        {
            if (!string.IsNullOrWhiteSpace(item.Name))
                entity.Name = item.Name;
            if (!string.IsNullOrWhiteSpace(item.Description))
                entity.Description = item.Description;
            return entity;
        }

        /// <summary>
        /// Returns the factory's result straight away while caching is off. Otherwise the cache
        /// service keys the result by id alone.
        /// </summary>
        private async Task<OrderReconciliationEntity> GetOrCreateCache(Guid id, Func<Task<OrderReconciliationEntity>> func)
        {
            if (!EnableCache())
            {
                return await func.Invoke();
            }
            var cacheKey = BuildCacheKey(id);
            return await _cacheService.GetOrCreate(cacheKey, func);
        }
        /// <summary>
        /// Removes the cached entry for an id after a write; does nothing while caching is off.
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
            return CachePrefix + id.ToString();
        }

        /// <summary>
        /// Wraps the list overload. That overload returns one entity for each input item, so the
        /// NotFound branch only runs if it returns an empty list.
        /// </summary>
        public async Task<OrderReconciliationEntity> SaveAsync(Guid applicationId, OrderReconciliationEntity record, Guid actorId)
        {
            var result = (await SaveAsync(applicationId, new List<OrderReconciliationEntity> { record }, actorId)).FirstOrDefault();
            if (result is null)
                throw new ArgumentException("NotFound");
            return result;
        }

        /// <summary>
        /// Returns the entities in input order. New items get fresh ids, known ids become updates,
        /// and unknown ids are inserted under the id they carry. All inserts are written before any
        /// update.
        /// </summary>
        public async Task<IEnumerable<OrderReconciliationEntity>> SaveAsync(Guid applicationId, IEnumerable<OrderReconciliationEntity> records, Guid actorId)
        {
            #region Validate Unique within payload
            // Captured once, so every item in the call gets the same timestamp.
            var now = _dateTimeConverter.ConvertNowToUtc();
            // Materialised so the input is enumerated only once, and so the later loops can change
            // the same item objects.
            var list = records.ToList();
            if (CheckUniqueCode())
            {
                // Groups the payload by Code; groups whose key is empty are ignored, so several
                // items without a code never count as duplicates.
                var payloadCodes = list.GroupBy(x => x.Code).Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key)).Select(g => g.Key).ToList();
                if (payloadCodes.Any())
                    throw new ArgumentException($"Duplicate Code(s) found in input data: {string.Join(", ", payloadCodes)}");
            }
            if (CheckUniqueName())
            {
                var payloadNames = list.GroupBy(x => x.Name).Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key)).Select(g => g.Key).ToList();
                if (payloadNames.Any())
                    throw new ArgumentException($"Duplicate Name(s) found in input data: {string.Join(", ", payloadNames)}");
            }
            var inputCodes = list.Where(x => !string.IsNullOrEmpty(x.Code)).Select(x => x.Code).ToHashSet();
            var inputNames = list.Where(x => !string.IsNullOrEmpty(x.Name)).Select(x => x.Name).ToHashSet();
            #endregion

            #region unique validaiton

            // Check for uniqueness violations and get existing records by ID
            var codeViolations = new List<string>();
            var nameViolations = new List<string>();


            // && binds tighter than ||, so the lookup runs when either check is enabled and has
            // values to test.
            if (CheckUniqueCode() && inputCodes.Any() || CheckUniqueName() && inputNames.Any())
            {
                var existingQuery = _dbContext.Set<OrderReconciliationEntity>().Where(x => x.ApplicationId == applicationId);

                if (CheckUniqueCode() && inputCodes.Any())
                    existingQuery = existingQuery.Where(x => inputCodes.Contains(x.Code));

                if (CheckUniqueName() && inputNames.Any())
                {
                    if (CheckUniqueCode() && inputCodes.Any())
                        existingQuery = existingQuery.Where(x => inputCodes.Contains(x.Code) || inputNames.Contains(x.Name));
                    else
                        existingQuery = existingQuery.Where(x => inputNames.Contains(x.Name));
                }

                // Fetches only Id, Code and Name for the candidate rows, enough to tell whether a
                // clash belongs to the same record.
                var existingCodeNameMapping = await existingQuery
                .Select(x => new { x.Id, x.Code, x.Name })
                .ToListAsync();

                // Build dictionaries for faster lookup
                var existingCodes = existingCodeNameMapping
                    .Where(x => !string.IsNullOrEmpty(x.Code))
                    .ToDictionary(x => x.Code, x => x.Id);
                var existingNames = existingCodeNameMapping
                    .Where(x => !string.IsNullOrEmpty(x.Name))
                    .ToDictionary(x => x.Name, x => x.Id);

                // An item that matches a stored code or name is a violation unless it carries that
                // stored row's own id, so re-saving a record with its unchanged code passes.
                foreach (var item in list)
                {
                    if (CheckUniqueCode() && !string.IsNullOrEmpty(item.Code) && existingCodes.TryGetValue(item.Code, out var existingCodeId))
                    {
                        // For updates, check if it's a different record
                        if (item.Id == Guid.Empty || item.Id != existingCodeId)
                            codeViolations.Add(item.Code);
                    }

                    if (CheckUniqueName() && !string.IsNullOrEmpty(item.Name) && existingNames.TryGetValue(item.Name, out var existingNameId))
                    {
                        // For updates, check if it's a different record
                        if (item.Id == Guid.Empty || item.Id != existingNameId)
                            nameViolations.Add(item.Name);
                    }
                }

            }

            if (CheckUniqueCode() && codeViolations.Any())
                throw new ArgumentException($"Code(s) already exist in database: {string.Join(", ", codeViolations)}");

            if (CheckUniqueName() && nameViolations.Any())
                throw new ArgumentException($"Name(s) already exist in database: {string.Join(", ", nameViolations)}");

            // Now fetch full existing records for IDs to check existence
            var providedIds = list.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();
            // Filled only when ids were supplied. The lookup goes through ListAllAsync, so ids
            // that belong to another application are not found here and those items take the
            // insert branch.
            Dictionary<Guid, OrderReconciliationEntity> existingEntities = new Dictionary<Guid, OrderReconciliationEntity>();
            if (providedIds.Any())
            {
                var existingResults = await ListAllAsync(applicationId, new OrderReconciliationQueryModel { ListId = providedIds });
                existingEntities = existingResults.ToDictionary(x => x.Id, x => x);
            }
            #endregion
            var itemsToAdd = new List<OrderReconciliationEntity>();
            var itemsToUpdate = new List<OrderReconciliationEntity>();
            // Holds the entity actually written for each input item: the item itself for inserts,
            // the mapped copy for updates.
            var results = new List<OrderReconciliationEntity>(list.Count);

            foreach (var item in list)
            {
                // An empty id marks a new record: it gets a fresh Guid and its creation and
                // modification stamps.
                if (item.Id == Guid.Empty)
                {
                    item.Id = Guid.NewGuid();
                    item.CreatedOnDate = now;
                    item.ApplicationId = applicationId;
                    item.LastModifiedOnDate = now;
                    item.LastModifiedByUserId = actorId;
                    itemsToAdd.Add(item);
                    results.Add(item);
                }
                else if (existingEntities.TryGetValue(item.Id, out var existingEntity))
                {

                    // The update writes a mapped copy of the incoming item, so the row is replaced
                    // by the payload values rather than merged with the stored ones; CreatedOnDate
                    // and CreatedByUserId are kept from the stored row.
                    var entity = item.AutoMap<OrderReconciliationEntity, OrderReconciliationEntity>();
                    // Creation stamps come from the stored row so the copied payload cannot change
                    // them.
                    entity.CreatedOnDate = existingEntity.CreatedOnDate;
                    entity.CreatedByUserId = existingEntity.CreatedByUserId;

                    entity.LastModifiedOnDate = now;
                    entity.LastModifiedByUserId = actorId;
                    entity.ApplicationId = applicationId;
                    itemsToUpdate.Add(entity);
                    results.Add(entity);
                }
                else
                {
                    // An id was supplied but no stored row in this application has it, so the item
                    // is inserted under that id.
                    item.CreatedOnDate = now;
                    item.ApplicationId = applicationId;
                    item.LastModifiedOnDate = now;
                    item.LastModifiedByUserId = actorId;
                    itemsToAdd.Add(item);
                    results.Add(item);
                }
            }

            // Writes in slices of 500: 1200 inserts run as three batches of 500, 500 and 200.
            for (var i = 0; i < itemsToAdd.Count; i += 500)
            {
                var batch = itemsToAdd.Skip(i).Take(500).ToList();
                Log.Information($"Inserting batch {batch.Count}");
                await _dbContext.BulkInsertAsync(batch);
            }

            // Updates use the same 500-row slicing and run only after every insert batch has
            // finished.
            for (var i = 0; i < itemsToUpdate.Count; i += 500)
            {
                var batch = itemsToUpdate.Skip(i).Take(500).ToList();
                Log.Information($"Updating batch {batch.Count}");
                await _dbContext.BulkUpdateAsync(batch);
            }

            // invalid caches
            foreach (var result in results)
            {
                InvalidCache(result.Id);
            }

            return results;
        }

        /// <summary>
        /// Wraps the list overload. That overload returns one entity for each record, so NotFound
        /// only follows an empty result.
        /// </summary>
        public async Task<OrderReconciliationEntity> PatchUpdateAsync(Guid applicationId, OrderReconciliationPatchModel record, Guid actorId)
        {
            var result = (await PatchUpdateAsync(applicationId, new List<OrderReconciliationPatchModel> { record }, actorId)).FirstOrDefault();
            if (result is null)
                throw new ArgumentException("NotFound");
            return result;
        }

        /// <summary>
        /// Partial update. Only non-blank Name and Description are applied, audit fields are
        /// stamped, and records without a stored match are created.
        /// </summary>
        public async Task<IEnumerable<OrderReconciliationEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<OrderReconciliationPatchModel> records, Guid actorId)
        {
            var recordsList = records.ToList();
            DateTime now = _dateTimeConverter.ConvertNowToUtc();

            // Distinct ids keep the IN list short; null and empty ids are left out because they
            // always mean a new row.
            var existingIds = recordsList
               .Where(r => r.Id.HasValue && r.Id.Value != Guid.Empty)
               .Select(r => r.Id.Value)
               .Distinct()
               .ToList();

            Dictionary<Guid, OrderReconciliationEntity> existingEntities = new();
            if (existingIds.Any())
            {
                // Loaded with tracking and filtered by applicationId, so ids owned by another
                // application are treated as new.
                var existingList = await _dbContext.Set<OrderReconciliationEntity>()
                    .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
                    .ToListAsync();
                existingEntities = existingList.ToDictionary(e => e.Id);
            }

            var itemsToAdd = new List<OrderReconciliationEntity>();
            var itemsToUpdate = new List<OrderReconciliationEntity>();
            var result = new List<OrderReconciliationEntity>(recordsList.Count);

            foreach (var record in recordsList)
            {
                bool isNew = false;
                OrderReconciliationEntity entity;

                // Any of these three cases (no id, empty id, or no stored row) creates a new
                // entity instead of updating.
                if (!record.Id.HasValue || record.Id.Value == Guid.Empty || !existingEntities.TryGetValue(record.Id.Value, out entity))
                {
                    isNew = true;
                    // A supplied but unknown id is kept as the new row's id; otherwise a fresh
                    // Guid is used.
                    entity = new OrderReconciliationEntity
                    {
                        Id = record.Id.HasValue && record.Id.Value != Guid.Empty ? record.Id.Value : Guid.NewGuid(),
                        ApplicationId = applicationId,
                        CreatedOnDate = now,
                        CreatedByUserId = actorId,
                    };
                }

                // For existing rows this changes the loaded instance directly, so fields not
                // covered by PatchMapping keep their stored values.
                entity = PatchMapping(record, entity);

                entity.LastModifiedOnDate = now;
                entity.LastModifiedByUserId = actorId;
                if (isNew)
                    itemsToAdd.Add(entity);
                else
                    itemsToUpdate.Add(entity);

                result.Add(entity);
            }

            // Bulk insert new items
            for (var i = 0; i < itemsToAdd.Count; i += 500)
            {
                var batch = itemsToAdd.Skip(i).Take(500).ToList();
                await _dbContext.BulkInsertAsync(batch);
            }

            // Bulk update existing items
            for (var i = 0; i < itemsToUpdate.Count; i += 500)
            {
                var batch = itemsToUpdate.Skip(i).Take(500).ToList();
                await _dbContext.BulkUpdateAsync(batch);
            }

            foreach (var res in result)
            {
                InvalidCache(res.Id);
            }
            return result;
        }

        /// <summary>
        /// Returns every matching row with no paging or ordering applied.
        /// </summary>
        public async Task<IEnumerable<OrderReconciliationEntity>> ListAllAsync(Guid applicationId, OrderReconciliationQueryModel queryModel)
        {
            var query = BuildQuery(applicationId, queryModel);
            return await query.ToListAsync();
        }

        /// <summary>
        /// Missing paging values default to page size 20 and page 1. They are written back into the
        /// caller's query model.
        /// </summary>
        public async Task<Pagination<OrderReconciliationEntity>> GetPageAsync(Guid applicationId, OrderReconciliationQueryModel queryModel)
        {
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            var query = BuildQuery(applicationId, queryModel);

            var orderBy = string.Empty;
            // With no sort, or the explicit "-LastModifiedOnDate", rows are ordered
            // newest-modified first here. Any other Sort text is handed to GetPagedAsync as its
            // ordering argument.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.LastModifiedOnDate);
            }
            else
            {
                orderBy = queryModel.Sort;
            }
            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, orderBy);
        }

        public async Task<OrderReconciliationEntity> FindAsync(Guid applicationId, Guid id)
        {
            // The database query already filters by application, but the cache key holds only the
            // id.
            var result = await GetOrCreateCache(id,
                async () =>
                    await _dbContext.OrderReconciliationEntity.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId)
            );
            // Rechecks the application so that an entity served from cache for another application
            // comes back as null.
            return result != null && result.ApplicationId == applicationId ? result : null;
        }

        /// <summary>
        /// Throws NotFound when no row with this id exists in the application.
        /// </summary>
        public async Task<OrderReconciliationEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            var exists = (await DeleteAsync(applicationId, new List<Guid> { id })).FirstOrDefault();
            if (exists is null)
            {
                throw new ArgumentException("NotFound");
            }
            return exists;
        }

        public async Task<IEnumerable<OrderReconciliationEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Loads the matching rows with tracking; ids that are missing or belong to another
            // application are dropped without error.
            var exists = await _dbContext.OrderReconciliationEntity.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();
            if (exists == null)
            {
                throw new ArgumentException("NotFound");
            }
            // Deletes all loaded rows in one bulk operation; the same entities are returned to the
            // caller afterwards.
            await _dbContext.BulkDeleteAsync(exists);

             await _dbContext.SaveChangesAsync();

            foreach (var result in exists)
            {
                InvalidCache(result.Id);
            }
            return exists;
        }

        /// <summary>
        /// Matches incoming records to stored rows by Code and copies only the invoice fields onto
        /// them. Records whose code has no stored row are dropped.
        /// </summary>
        public async Task<IEnumerable<OrderReconciliationEntity>> FindAndSaveAsync(Guid applicationId, IEnumerable<OrderReconciliationEntity> records, Guid actorId)
        {
            var codes = records.Select(x => x.Code).Distinct().ToList();
            Console.WriteLine("codes: " + string.Join(", ", codes));
            // Loaded without tracking; SaveAsync writes them back through its bulk update path.
            var orders = await _dbContext.OrderReconciliationEntity.AsNoTracking().Where(x => x.ApplicationId == applicationId && codes.Contains(x.Code)).ToListAsync();

            var forUpdate = new List<OrderReconciliationEntity>();

            foreach (var order in orders)
            {
                // When several records share a code, the first one wins.
                var foundData = records.FirstOrDefault(x => x.Code == order.Code);
                if (foundData is not null)
                {
                    order.InvoiceDate = foundData.InvoiceDate;
                    order.InvoiceCode = foundData.InvoiceCode;
                    order.InvoiceSubCode = foundData.InvoiceSubCode;
                    order.InvoiceNumber = foundData.InvoiceNumber;
                    order.InvoiceId = foundData.InvoiceId;
                    order.InvoiceTotal = foundData.InvoiceTotal;
                    order.InvoiceAddress = foundData.InvoiceAddress;
                    order.InvoiceCustomerName = foundData.InvoiceCustomerName;
                    order.InvoiceDescription = foundData.InvoiceDescription;
                    forUpdate.Add(order);
                }
            }

            // These rows carry stored ids in this application, so SaveAsync treats each one as an
            // update, keeps its creation stamps and restamps its modification fields.
            return await SaveAsync(applicationId, forUpdate, actorId);
        }

        /// <summary>
        /// Refreshes every reconciliation row that joins a base order, then returns true; on
        /// failure it logs and rethrows.
        /// </summary>
        public async Task<bool> SyncOrder()
        {
            try
            {
                // Sets the timeout on the context's database facade, so later commands on the same
                // context also get 900 seconds.
                _dbContext.Database.SetCommandTimeout(900); // 15 minutes
                // Copies OrderNumber from the joined base order. IsVerified is set to 1 only when
                // both the customer names and the totals are equal, and to 0 otherwise, including
                // when either side is NULL. Rows without a matching base order are left untouched.
                await _dbContext.Database.ExecuteSqlRawAsync(
                    @"
                        UPDATE o
                        SET 
                            o.OrderNumber = bo.OrderNumber,
                            o.IsVerified = CASE 
                            WHEN o.CustomerName = o.InvoiceCustomerName  AND o.InvoiceTotal = o.OrderFormTotal 
                            THEN 1 
                            ELSE 0 
                            END
                            
                        FROM [OrderReconciliation] o
                        JOIN [BaseOrders] bo ON bo.Id = o.OrderId;
                       ");


                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                // A bare throw rethrows the same exception with its original stack trace after
                // only the message has been logged.
                throw;
            }
        }
    }
}
