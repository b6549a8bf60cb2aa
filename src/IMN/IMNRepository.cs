/*
 * Stores, queries and deletes IMN records, with every query and write scoped to an application id.
 * Reads build on BuildQuery, which starts from the untracked table filtered by application and
 * ANDs on each filter the query model fills in. PatchUpdateAsync and SaveAsync split incoming
 * records into inserts and updates, write them in bulk batches of 500, and then drop each written
 * id from the cache. DeleteAsync also drops each deleted id, so FindAsync, which reads through the
 * cache, reloads those ids from the database. The single-record overloads wrap their list
 * counterparts and return the first element.
 */
using System.Linq.Expressions;
using Microsoft.Extensions.Configuration;

namespace GALREVAN.ZalroLio.Business.IMN
{
    using DB;
    using EFCore.BulkExtensions;
    using Framework.Cache;
    using Framework.Common;
    using Framework.DB.Extensions;
    using Entities.ContractCategory;
    using Serilog;
    using Entities.Model.ContractCategory;
    using Microsoft.EntityFrameworkCore;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Repository for IMNEntity rows. Cache entries are keyed only by entity id, while queries and
    /// writes also take an application id.
    /// </summary>
    public class IMNRepository : IIMNRepository
    {
        private readonly ZalroLioDbContext _dbContext;
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Built from the injected time zone; ConvertNowToUtc on it supplies the audit timestamps
        /// for each save or patch.
        /// </summary>
        private readonly DateTimeConverter _dateTimeConverter;
        /// <summary>
        /// Prepended to the id so these keys stay distinct from other keys in the shared cache
        /// service.
        /// </summary>
        private const string CachePrefix = "IMN-";

        public IMNRepository(ZalroLioDbContext dbContext, ICacheService cacheService,
            IConfiguration configuration, TimeZoneInfo timeZoneInfo)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            _dateTimeConverter = new DateTimeConverter(timeZoneInfo);
        }

        #region Cache

        /// <summary>
        /// Called after every bulk write or delete, so a later FindAsync for that id goes back to
        /// the database.
        /// </summary>
        private void InvalidCache(Guid id)
        {
            var cacheKey = BuildCacheKey(id);
            _cacheService.Remove(cacheKey);
        }

        /// <summary>
        /// Uses the default Guid format, so a key is "IMN-" followed by the 36-character hyphenated
        /// id.
        /// </summary>
        private string BuildCacheKey(Guid id)
        {
            return CachePrefix + id.ToString();
        }

        /// <summary>
        /// The factory is handed to the cache service unchanged; FindAsync passes one that loads
        /// the row by primary key.
        /// </summary>
        private async Task<IMNEntity> GetOrCreateCache(Guid id, Func<Task<IMNEntity>> func)
        {
            var cacheKey = BuildCacheKey(id);
            return await _cacheService.GetOrCreate(cacheKey, func);
        }

        #endregion Cache

        #region Query Builder

        /// <summary>
        /// Every filter below narrows the same query with AND, except the two text searches, which
        /// OR across columns inside their own condition.
        /// </summary>
        private IQueryable<IMNEntity> BuildQuery(Guid applicationId, IMNQueryModel queryModel)
        {
            IQueryable<IMNEntity> result = _dbContext.IMNEntity
                .AsNoTracking()
                .Where(x => x.ApplicationId == applicationId);

            // An empty or null id list adds no filter at all; it does not mean "match nothing".
            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                result = result.Where(x => queryModel.ListId.Contains(x.Id));
            }

            if (queryModel.CustomerId != null)
            {
                result = result.Where(x => x.CustomerId == queryModel.CustomerId);
            }

            // Lower-casing both sides gives a case-insensitive substring match, so "ab" matches
            // the code "XABC".
            if (!string.IsNullOrWhiteSpace(queryModel.Code))
            {
                var imnToLower = queryModel.Code.ToLower();
                result = result.Where(w => w.Code.ToLower().Contains(imnToLower));
            }

            if (!string.IsNullOrWhiteSpace(queryModel.Name))
            {
                var imnToLower = queryModel.Name.ToLower();
                result = result.Where(w => w.Name.ToLower().Contains(imnToLower));
            }

            if (!string.IsNullOrWhiteSpace(queryModel.CustomerCode))
            {
                var imnToLower = queryModel.CustomerCode.ToLower();
                result = result.Where(w => w.CustomerCode.ToLower().Contains(imnToLower));
            }

            // This is ANDed with the applicationId parameter, so a model value that differs from
            // that parameter returns no rows.
            if (queryModel.ApplicationId != null)
            {
                result = result.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
            }

            // Matches the term against four columns; DisplayName is searched only by
            // ListTextSearch below.
            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                var searchTerm = queryModel.FullTextSearch.ToLower();
                result = result.Where(x =>
                    x.Code.ToLower().Contains(searchTerm) ||
                    x.Name.ToLower().Contains(searchTerm) ||
                    x.CustomerName.ToLower().Contains(searchTerm) ||
                    x.CustomerCode.ToLower().Contains(searchTerm));
            }

            // Each term builds an OR over five columns, and the terms are ORed together, so a row
            // matches when any one term appears in any of those columns.
            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                var predicate = LinqKit.PredicateBuilder.New<IMNEntity>();
                foreach (var lts in queryModel.ListTextSearch)
                {
                    // The foreach variable is a fresh variable on each pass, so each lambda
                    // captures its own term rather than the last one.
                    predicate = predicate.Or(t => t.Code.ToLower().Contains(lts.ToLower()) ||
                                                  t.Name.ToLower().Contains(lts.ToLower()) ||
                                                  t.CustomerCode.ToLower().Contains(lts.ToLower()) ||
                                                  t.CustomerName.ToLower().Contains(lts.ToLower()) ||
                                                  t.DisplayName.ToLower().Contains(lts.ToLower())
                    );
                }

                result = result.Where(predicate);
            }

            return result;
        }

        #endregion

        #region CRUD

        /// <summary>
        /// The list overload throws when nothing matches, so this returns the deleted entity for an
        /// id found in this application.
        /// </summary>
        public async Task<IMNEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            var deleted = await DeleteAsync(applicationId, new List<Guid>() { id });
            var result = deleted.FirstOrDefault();
            return result;
        }

        public async Task<IEnumerable<IMNEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Loaded with tracking, and only rows of this application; ids belonging to another
            // application are treated as not found.
            var exists = await _dbContext.IMNEntity
                .Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id))
                .ToListAsync();

            // Throws only when none of the ids exist; when some exist, those are deleted and the
            // missing ids are silently skipped.
            if (exists.FirstOrDefault() == null)
            {
                throw new ArgumentException("NotFound");
            }

            // The bulk delete runs against the database directly; the cache is cleared only after
            // it and SaveChangesAsync finish.
            await _dbContext.BulkDeleteAsync(exists);
            await _dbContext.SaveChangesAsync();

            foreach (var item in exists)
            {
                InvalidCache(item.Id);
            }

            return exists;
        }

        /// <summary>
        /// Looks up by primary key only, with no application filter, and returns whatever the cache
        /// or the database yields for that id.
        /// </summary>
        public async Task<IMNEntity> FindAsync(Guid id)
        {
            var result = await GetOrCreateCache(id, async () =>
            {
                return await _dbContext.IMNEntity.FindAsync(id);
            });
            return result;
        }

        /// <summary>
        /// Fills in missing paging values on the caller's model itself, defaulting to page 1 with
        /// 20 rows per page.
        /// </summary>
        public async Task<Pagination<IMNEntity>> GetPageAsync(Guid applicationId, IMNQueryModel queryModel)
        {
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            var query = BuildQuery(applicationId, queryModel);
            var sort = string.Empty;
            // With no sort or "-LastModifiedOnDate", the newest changes come first and an empty
            // sort string goes to the pager; any other value is passed to GetPagedAsync as the
            // sort.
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
        /// Returns every matching row with no paging and without change tracking.
        /// </summary>
        public async Task<IEnumerable<IMNEntity>> ListAllAsync(Guid applicationId, IMNQueryModel queryModel)
        {
            var query = BuildQuery(applicationId, queryModel);
            return await query.ToListAsync();
        }

        /// <summary>
        /// Applies one patch through the list overload and returns the entity it created or
        /// updated.
        /// </summary>
        public async Task<IMNEntity> PatchUpdateAsync(Guid applicationId, IMNPatchModel record, Guid actorId)
        {
            var result = await PatchUpdateAsync(applicationId, new List<IMNPatchModel>() { record }, actorId);
            var updated = result.FirstOrDefault();
            if (updated == null)
            {
                throw new ArgumentException("NotFound");
            }

            return updated;
        }

        /// <summary>
        /// A record whose id is missing, empty or not stored under this application becomes a new
        /// entity; a record whose id is stored has its non-null fields copied onto the loaded row.
        /// </summary>
        public async Task<IEnumerable<IMNEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<IMNPatchModel> records,
            Guid actorId)
        {
            var recordsList = records.ToList();
            var now = _dateTimeConverter.ConvertNowToUtc();

            // Only real ids are looked up, and Distinct keeps the database query from sending the
            // same id twice.
            var existingIds = recordsList
                .Where(r => r.Id.HasValue && r.Id.Value != Guid.Empty)
                .Select(r => r.Id.Value)
                .Distinct()
                .ToList();

            var existingDict = new Dictionary<Guid, IMNEntity>();
            if (existingIds.Any())
            {
                var existingItems = await _dbContext.Set<IMNEntity>()
                    .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
                    .ToListAsync();
                // Ids are unique in the table, so ToDictionary cannot hit a duplicate key here.
                existingDict = existingItems.ToDictionary(e => e.Id);
            }

            var itemsToAdd = new List<IMNEntity>();
            var itemsToUpdate = new List<IMNEntity>();
            var result = new List<IMNEntity>(recordsList.Count);

            foreach (var item in recordsList)
            {
                IMNEntity entity;
                var isNew = false;

                // When two records carry the same stored id, both patch the same loaded object in
                // order, so the later non-null values win.
                if (item.Id == null || item.Id == Guid.Empty || !existingDict.TryGetValue(item.Id.Value, out var existing))
                {
                    isNew = true;
                    // A caller-supplied non-empty id is kept, so a patch can create a row with a
                    // chosen id; otherwise a new Guid is generated.
                    entity = new IMNEntity
                    {
                        Id = item.Id.HasValue && item.Id.Value != Guid.Empty ? item.Id.Value : Guid.NewGuid(),
                        ApplicationId = applicationId,
                        Order = 0,
                        Code = item.Code,
                        DisplayName = item.DisplayName,
                        Name = item.Name,
                        Description = item.Description,
                        GMDSS = item.GMDSS,
                        AAISP = item.AAISP,
                        AAISPText = item.AAISPText,
                        DeviceType = item.DeviceType,
                        DeviceTypeText = item.DeviceTypeText,
                        DeviceCategory = item.DeviceCategory,
                        DeviceCategoryText = item.DeviceCategoryText,
                        Serial = item.Serial,
                        StartDate = item.StartDate,
                        ExpiryDate = item.ExpiryDate,
                        EndDate = item.EndDate,
                        MarketName = item.MarketName,
                        CodeIssuance = item.CodeIssuance,
                        ChargeTypeName = item.ChargeTypeName,
                        Classify = item.Classify,
                        ClassifyText = item.ClassifyText,
                        ImnServiceJson = item.ImnServiceJson,
                        CustomerId = item.CustomerId,
                        CustomerCode = item.CustomerCode,
                        CustomerName = item.CustomerName,
                        CustomerAddress = item.CustomerAddress,
                        CustomerTransactionName = item.CustomerTransactionName,
                        CustomerProvince = item.CustomerProvince,
                        StatusObj = item.StatusObj.GetValueOrDefault(Framework.Entities.Enums.StatusEnum.DisplayInList),
                    };
                }
                else
                {
                    // An existing record takes every field the patch supplies; fields left null in
                    // the request keep their stored values.
                    entity = existing;
                    if (item.Code != null) entity.Code = item.Code;
                    if (item.DisplayName != null) entity.DisplayName = item.DisplayName;
                    if (item.Name != null) entity.Name = item.Name;
                    if (item.Description != null) entity.Description = item.Description;
                    if (item.GMDSS != null) entity.GMDSS = item.GMDSS;
                    if (item.AAISP != null) entity.AAISP = item.AAISP;
                    if (item.AAISPText != null) entity.AAISPText = item.AAISPText;
                    if (item.DeviceType != null) entity.DeviceType = item.DeviceType;
                    if (item.DeviceTypeText != null) entity.DeviceTypeText = item.DeviceTypeText;
                    if (item.DeviceCategory != null) entity.DeviceCategory = item.DeviceCategory;
                    if (item.DeviceCategoryText != null) entity.DeviceCategoryText = item.DeviceCategoryText;
                    if (item.Serial != null) entity.Serial = item.Serial;
                    if (item.StartDate != null) entity.StartDate = item.StartDate;
                    if (item.ExpiryDate != null) entity.ExpiryDate = item.ExpiryDate;
                    if (item.EndDate != null) entity.EndDate = item.EndDate;
                    if (item.MarketName != null) entity.MarketName = item.MarketName;
                    if (item.CodeIssuance != null) entity.CodeIssuance = item.CodeIssuance;
                    if (item.ChargeTypeName != null) entity.ChargeTypeName = item.ChargeTypeName;
                    if (item.Classify != null) entity.Classify = item.Classify;
                    if (item.ClassifyText != null) entity.ClassifyText = item.ClassifyText;
                    if (item.ImnServiceJson != null) entity.ImnServiceJson = item.ImnServiceJson;
                    if (item.CustomerId != null) entity.CustomerId = item.CustomerId;
                    if (item.CustomerCode != null) entity.CustomerCode = item.CustomerCode;
                    if (item.CustomerName != null) entity.CustomerName = item.CustomerName;
                    if (item.CustomerAddress != null) entity.CustomerAddress = item.CustomerAddress;
                    if (item.CustomerTransactionName != null) entity.CustomerTransactionName = item.CustomerTransactionName;
                    if (item.CustomerProvince != null) entity.CustomerProvince = item.CustomerProvince;
                    // StatusObj follows the same rule: with no value in the patch, the stored
                    // status stays; a new row defaults to DisplayInList.
                    if (item.StatusObj.HasValue) entity.StatusObj = item.StatusObj.Value;
                }

                // Inserts and updates both get the same timestamp and actor, taken once before the
                // loop.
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

            // Batch insert new items in groups of 500
            for (var i = 0; i < itemsToAdd.Count; i += 500)
            {
                // Skip and Take slice the list; for example, 1200 items are written as batches of
                // 500, 500 and 200.
                var batch = itemsToAdd.Skip(i).Take(500).ToList();
                await _dbContext.BulkInsertAsync(batch);
            }

            // Batch update existing items in groups of 500
            for (var i = 0; i < itemsToUpdate.Count; i += 500)
            {
                var batch = itemsToUpdate.Skip(i).Take(500).ToList();
                // The bulk calls write straight to the database, so no SaveChangesAsync follows
                // them.
                await _dbContext.BulkUpdateAsync(batch);
            }

            // Cache entries are removed only after every batch has been written, so a read in
            // between cannot cache the pre-write row afterwards.
            foreach (var item in result)
            {
                InvalidCache(item.Id);
            }

            // The result keeps the order of the incoming records, holding one entity for each
            // record.
            return result;
        }

        /// <summary>
        /// Saves one entity through the list overload and returns the entity that was inserted or
        /// updated.
        /// </summary>
        public async Task<IMNEntity> SaveAsync(Guid applicationId, IMNEntity record, Guid actorId)
        {
            var saveResult = await SaveAsync(applicationId, new List<IMNEntity>() { record }, actorId);
            var result = saveResult.FirstOrDefault();
            if (result == null)
            {
                throw new ArgumentException("NotFound");
            }

            return result;
        }

        /// <summary>
        /// An empty id means insert with a new Guid; an id stored under this application means
        /// update; any other id is inserted as given.
        /// </summary>
        public async Task<IEnumerable<IMNEntity>> SaveAsync(Guid applicationId, IEnumerable<IMNEntity> records,
            Guid actorId)
        {
            var now = _dateTimeConverter.ConvertNowToUtc();
            var recordsList = records.ToList();

            var existingDict = new Dictionary<Guid, IMNEntity>();
            // The set removes repeated ids before the lookup, and empty ids are left out because
            // they can only be inserts.
            var idSet = recordsList.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();
            if (idSet.Any())
            {
                // ListAllAsync applies the application filter, so an id stored under another
                // application is not found and falls through to the insert branch.
                existingDict = (await ListAllAsync(applicationId, new IMNQueryModel() { ListId = idSet }))
                    .ToDictionary(x => x.Id, x => x);
            }

            var itemsToAdd = new List<IMNEntity>();
            var itemsToUpdate = new List<IMNEntity>();
            var result = new List<IMNEntity>(recordsList.Count);

            foreach (var item in recordsList)
            {
                if (item.Id == Guid.Empty)
                {
                    // The caller's own object is changed in place and returned, so the caller sees
                    // the generated id and timestamps afterwards.
                    item.Id = Guid.NewGuid();
                    item.CreatedOnDate = now;
                    item.ApplicationId = applicationId;
                    item.LastModifiedOnDate = now;
                    item.LastModifiedByUserId = actorId;
                    itemsToAdd.Add(item);
                    result.Add(item);
                }
                else if (existingDict.TryGetValue(item.Id, out var exist))
                {
                    // The update writes a mapped copy of the incoming item, not the stored row in
                    // exist. Fields the caller left unset are therefore written as they are on the
                    // incoming item; CreatedOnDate and CreatedByUserId are kept from exist.
                    var mergedItem = GALREVAN.Framework.Common.AutoMapperUtils.AutoMap<IMNEntity, IMNEntity>(item);
                    mergedItem.CreatedOnDate = exist.CreatedOnDate;
                    mergedItem.CreatedByUserId = exist.CreatedByUserId;
                    mergedItem.LastModifiedOnDate = now;
                    mergedItem.LastModifiedByUserId = actorId;
                    // The application id is forced from the parameter, so an incoming record
                    // cannot move a row to another application.
                    mergedItem.ApplicationId = applicationId;
                    itemsToUpdate.Add(mergedItem);
                    result.Add(mergedItem);
                }
                else
                {
                    // Inserts the record under the id the caller chose, stamping it as created and
                    // modified now.
                    item.CreatedOnDate = now;
                    item.ApplicationId = applicationId;
                    item.LastModifiedOnDate = now;
                    item.LastModifiedByUserId = actorId;
                    itemsToAdd.Add(item);
                    result.Add(item);
                }
            }

            for (var i = 0; i < itemsToAdd.Count; i += 500)
            {
                var batch = itemsToAdd.Skip(i).Take(500).ToList();
                // Logs the size of each batch, for example 500 then 200 for 700 new items.
                Log.Information($"Inserting batch {batch.Count}");
                await _dbContext.BulkInsertAsync(batch);
            }

            for (var i = 0; i < itemsToUpdate.Count; i += 500)
            {
                var batch = itemsToUpdate.Skip(i).Take(500).ToList();
                Log.Information($"Updating batch {batch.Count}");
                await _dbContext.BulkUpdateAsync(batch);
            }

            // Clears the cache for inserted and updated ids alike, after all batches are done.
            foreach (var item in result)
            {
                InvalidCache(item.Id);
            }

            return result;
        }

        #endregion
    }
}
