/*
 * Stores and reads MMSI records scoped to an application id, using EF Core queries for reads,
 * EFCore.BulkExtensions for writes and a cache service keyed by record id. Lookups by id go
 * through the cache, while paging and listing share one filter builder that turns a query model
 * into an AND-ed query. Delete, patch and save load the input ids that belong to the application,
 * sort the input into rows to insert or update, write them in bulk, and then remove each affected
 * id from the cache. The single-item overloads wrap the list overloads and return their first
 * result. Timestamps come from a converter built from the injected time zone.
 */
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities.ContractCategory;
using GALREVAN.ZalroLio.Entities.Model.ContractCategory;
using Serilog;
using Microsoft.Extensions.Configuration;
using LinqKit;
using EFCore.BulkExtensions;

namespace GALREVAN.ZalroLio.Business.MMSI
{
    public class MmsiRepository : IMmsiRepository
    {
        #region Constant

        /// <summary>
        /// Context used both for LINQ reads and as the target of the bulk insert, update and delete
        /// extension calls.
        /// </summary>
        private readonly ZalroLioDbContext _dbContext;
        private readonly ICacheService _cacheService;

        /// <summary>
        /// Every cache key is this prefix followed by the record's Guid in its default string form,
        /// so one record maps to exactly one key.
        /// </summary>
        private const string CachePrefix = "Mmsi-";

        /// <summary>
        /// Built once per repository from the injected time zone; each write method reads one UTC
        /// "now" from it and stamps every row in that call with the same value.
        /// </summary>
        private readonly DateTimeConverter _dateTimeConverter;

        #endregion Constant

        #region Constructor

        /// <summary>
        /// The converter is created here, so the time zone passed in decides how "now" is computed
        /// for all later writes.
        /// </summary>
        public MmsiRepository(ZalroLioDbContext dbContext, ICacheService cacheService, IConfiguration configuration, TimeZoneInfo timeZoneInfo)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            _dateTimeConverter = new DateTimeConverter(timeZoneInfo);
        }
        #endregion Constructor

        #region Private Methods

        /// <summary>
        /// Removes the cached copy of one record. The write methods call this after their database
        /// writes so the next FindAsync reloads the row instead of serving the old cached value.
        /// </summary>
        private void InvalidCache(Guid id)
        {
            var cacheId = BuildCacheKey(id);
            _cacheService.Remove(cacheId);
        }

        /// <summary>
        /// Shared by invalidation and lookup so both build the same key for the same id.
        /// </summary>
        private string BuildCacheKey(Guid id)
        {
            return CachePrefix + id.ToString();
        }

        /// <summary>
        /// Hands the per-id key and the loading delegate to the cache service and returns whatever
        /// entity the service gives back for that key.
        /// </summary>
        private async Task<MmsiEntity> GetOrCreateCache(Guid id, Func<Task<MmsiEntity>> func)
        {
            var cacheId = BuildCacheKey(id);
            return await _cacheService.GetOrCreate(cacheId, func);
        }

        /// <summary>
        /// Starts from untracked rows of the given application and adds one AND-ed Where clause for
        /// each filter the model fills in. Text filters are case-insensitive substring matches,
        /// because both the column and the term are lower-cased: Code "ab" matches a stored "XABY".
        /// </summary>
        private IQueryable<MmsiEntity> BuildQuery(Guid applicationId, MmsiQueryModel queryModel)
        {
            // The application filter always applies. If queryModel.ApplicationId is also set and
            // differs from this parameter, the two equality clauses together return no rows.
            var query = _dbContext.MmsiEntity.AsNoTracking().Where(x => x.ApplicationId == applicationId);

            // A null or empty ListId adds no filter. It does not mean "match nothing".
            if (queryModel.ListId?.Any() == true)
            {
                query = query.Where(x => queryModel.ListId.Contains(x.Id));
            }
            if (queryModel.CustomerId != null)
            {
                query = query.Where(x => x.CustomerId == queryModel.CustomerId);
            }

            if (!string.IsNullOrWhiteSpace(queryModel.Code))
            {
                var imnToLower = queryModel.Code.ToLower();
                query = query.Where(w => w.Code.ToLower().Contains(imnToLower));
            }
            if (!string.IsNullOrWhiteSpace(queryModel.Name))
            {
                var imnToLower = queryModel.Name.ToLower();
                query = query.Where(w => w.Name.ToLower().Contains(imnToLower));
            }
            if (!string.IsNullOrWhiteSpace(queryModel.ShipMMSI))
            {
                var imnToLower = queryModel.ShipMMSI.ToLower();
                query = query.Where(w => w.ShipMMSI.ToLower().Contains(imnToLower));
            }

            if (queryModel.ApplicationId != null)
            {
                query = query.Where(x => x.ApplicationId == queryModel.ApplicationId);
            }

            // One term tested against Code, Name and ShipMMSI. A row matches if any of the three
            // contains it.
            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                var searchTerm = queryModel.FullTextSearch.ToLower();
                query = query.Where(x => x.Code.ToLower().Contains(searchTerm) || x.Name.ToLower().Contains(searchTerm) || x.ShipMMSI.ToLower().Contains(searchTerm));
            }

            // Several terms OR-ed together, each tested against five columns, including customer
            // code and name. For terms ["ab","12"], a row passes if any of those columns contains
            // "ab" or "12". The combined predicate is then AND-ed with the other filters.
            if (queryModel.ListTextSearch?.Any() == true)
            {
                var predicate = PredicateBuilder.New<MmsiEntity>();
                foreach (var lts in queryModel.ListTextSearch)
                {
                    // The lambda captures the loop variable lts, and each foreach pass has its own
                    // lts, so every term keeps its own value in the predicate.
                    predicate = predicate.Or(t => t.Code.ToLower().Contains(lts.ToLower()) || t.Name.ToLower().Contains(lts.ToLower()) || t.CustomerCode.ToLower().Contains(lts.ToLower()) || t.CustomerName.ToLower().Contains(lts.ToLower()) || t.ShipMMSI.ToLower().Contains(lts.ToLower()));
                }
                query = query.Where(predicate);
            }

            return query;
        }

        #endregion Private Methods

        #region Public Methods

        /// <summary>
        /// Deletes one record through the list overload. That overload throws when the id is not
        /// found in the application, so a null result does not occur here.
        /// </summary>
        public async Task<MmsiEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            var exists = await DeleteAsync(applicationId, new List<Guid> { id });
            return exists.FirstOrDefault();
        }

        /// <summary>
        /// Only rows of this application whose ids are in the input are deleted, and ids found
        /// elsewhere or not at all are skipped. If none of the ids match, it throws
        /// ArgumentException("NotFound") before writing anything. If only some match, those are
        /// deleted and returned.
        /// </summary>
        public async Task<IEnumerable<MmsiEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var exists = await _dbContext.MmsiEntity.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();

            // check no data found
            if (exists.FirstOrDefault() == null)
            {
                throw new ArgumentException("NotFound");
            }

            // BulkDeleteAsync
            await _dbContext.BulkDeleteAsync(exists);

            // SaveChangesAsync
            await _dbContext.SaveChangesAsync();

            // Invalid Cache
            foreach (var n in exists)
            {
                // Runs after the database delete, so a cache entry is dropped only for rows the
                // delete was issued for.
                InvalidCache(n.Id);
            }

            return exists;
        }

        /// <summary>
        /// Looks up by id alone, with no application check, and goes through the cache. The loader
        /// uses DbSet.FindAsync, which returns an entity already tracked by this context before
        /// querying the database, and null when the row does not exist.
        /// </summary>
        public async Task<MmsiEntity> FindAsync(Guid id)
        {
            return await GetOrCreateCache(id, async () =>
            {
                var data = await _dbContext.MmsiEntity.FindAsync(id);
                return data;
            });
        }

        /// <summary>
        /// Writes the defaults back into the caller's query model, so after this call the model
        /// holds page 1 and size 20 if they were null.
        /// </summary>
        public async Task<Pagination<MmsiEntity>> GetPageAsync(Guid applicationId, MmsiQueryModel queryModel)
        {
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            var query = BuildQuery(applicationId, queryModel);

            string sortBy = string.Empty;
            // An empty sort or the exact string "-LastModifiedOnDate" orders newest-modified first
            // and passes an empty sort string to the pager. Any other value is handed to
            // GetPagedAsync unchanged.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.LastModifiedOnDate);
            }
            else
            {
                sortBy = queryModel.Sort;
            }
            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sortBy);

        }

        /// <summary>
        /// Same filters as paging, with no ordering or page limit, so the whole filtered set is
        /// loaded into memory.
        /// </summary>
        public async Task<IEnumerable<MmsiEntity>> ListAllAsync(Guid applicationId, MmsiQueryModel queryModel)
        {
            var queryable = BuildQuery(applicationId, queryModel);

            return await queryable.ToListAsync();
        }

        /// <summary>
        /// Patches one record through the list overload and throws ArgumentException("NotFound") if
        /// that call returns no item.
        /// </summary>
        public async Task<MmsiEntity> PatchUpdateAsync(Guid applicationId, MmsiPatchModel record, Guid actorId)
        {
            var exists = await PatchUpdateAsync(applicationId, new List<MmsiPatchModel> { record }, actorId);
            var itemResult = exists.FirstOrDefault();
            if (itemResult == null)
            {
                throw new ArgumentException("NotFound");
            }

            return itemResult;
        }

        /// <summary>
        /// patch specific properties to update
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="records"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public async Task<IEnumerable<MmsiEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<MmsiPatchModel> records, Guid actorId)
        {
            // Materialized once so the input is enumerated a single time, even though it is read
            // by several passes below.
            var recordsList = records.ToList();
            var now = _dateTimeConverter.ConvertNowToUtc();

            // Load all existing entities that are being updated in one query
            var existingIds = recordsList.Where(r => r.Id.HasValue && r.Id.Value != Guid.Empty).Select(r => r.Id!.Value).Distinct().ToList();
            var existingEntities = new Dictionary<Guid, MmsiEntity>();

            // When every record is new, the database is not queried.
            if (existingIds.Any())
            {
                // The ApplicationId condition means an id belonging to another application is not
                // found here and falls into the create branch.
                var entities = await _dbContext.Set<MmsiEntity>().Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id)).ToListAsync();
                existingEntities = entities.ToDictionary(e => e.Id);
            }

            var itemsToAdd = new List<MmsiEntity>();
            var itemsToUpdate = new List<MmsiEntity>();
            var result = new List<MmsiEntity>(recordsList.Count);

            foreach (var item in recordsList)
            {
                MmsiEntity model;
                var isNew = false;
                // A record is new when its id is null or empty, or when no row of this application
                // has that id. In the last case the supplied id is kept: a patch for an unknown id
                // X inserts a new row with Id X.
                if (item.Id == null || item.Id == Guid.Empty || !existingEntities.TryGetValue(item.Id.Value, out model!))
                {
                    isNew = true;
                    // create a new model matching shape
                    model = new MmsiEntity
                    {
                        Id = (item.Id == null || item.Id == Guid.Empty) ? Guid.NewGuid() : item.Id.Value,
                        Code = item.Code,
                        IsActive = item.IsActive,
                        StatusObj = item.StatusObj,
                        Order = 0,
                        Name = item.Name,
                        DisplayName = item.Name,
                        IsInternal = true,
                        ShipDateIssue = item.ShipDateIssue,
                        ShipSign = item.ShipSign,
                        ShipTypeId = item.ShipTypeId,
                        ShipTypeName = item.ShipTypeName,
                        ShipTotalWeight = item.ShipTotalWeight,
                        ShipNumberOfPeople = item.ShipNumberOfPeople,
                        ShipRegistrationAgencyId = item.ShipRegistrationAgencyId,
                        ShipRegistrationAgencyName = item.ShipRegistrationAgencyName,
                        ShipIMONumber = item.ShipIMONumber,
                        ShipMMSI = item.ShipMMSI,
                        LesseeRegistrationFeeId = item.LesseeRegistrationFeeId,
                        LesseeRegistrationFeeText = item.LesseeRegistrationFeeText,
                        LesseeName = item.LesseeName,
                        LesseeAddress = item.LesseeAddress,
                        LesseeProvinceCode = item.LesseeProvinceCode,
                        LesseeProvinceName = item.LesseeProvinceName,
                        LesseeCountry = item.LesseeCountry,
                        EmergencyAddress = item.EmergencyAddress,
                        EmergencyProvinceCode = item.EmergencyProvinceCode,
                        EmergencyProvinceName = item.EmergencyProvinceName,
                        EmergencyCountry = item.EmergencyCountry,
                        EmergencyPhoneNumber = item.EmergencyPhoneNumber,
                        EmergencyFax = item.EmergencyFax,
                        EmergencyEmail = item.EmergencyEmail,
                        ShipDescription = item.ShipDescription,
                        ShipNotiProvideCode = item.ShipNotiProvideCode,
                        ShipPurposeId = item.ShipPurposeId,
                        ShipPurposeName = item.ShipPurposeName,
                        ShipLength = item.ShipLength,
                        ShipBodyColorId = item.ShipBodyColorId,
                        ShipBodyColorName = item.ShipBodyColorName,
                        ShipCabinColorId = item.ShipCabinColorId,
                        ShipCabinColorName = item.ShipCabinColorName,
                        ShipCheckAgencyId = item.ShipCheckAgencyId,
                        ShipCheckAgencyName = item.ShipCheckAgencyName,
                        ShipCertificationDate = item.ShipCertificationDate,
                        ShipLifeRescue = item.ShipLifeRescue,
                        CustomerId = item.CustomerId,
                        Customer = item.Customer,
                        CustomerCode = item.CustomerCode,
                        CustomerName = item.CustomerName,
                        CustomerAddress = item.CustomerAddress,
                        CustomerTransactionName = item.CustomerTransactionName,
                        CustomerProvince = item.CustomerProvince,
                        ApplicationId = applicationId
                    };
                }

                // Existing rows take each patch field that is supplied, then the modification stamp
                // and actor.
                if (!isNew)
                {
                    // For an existing row, null means "leave unchanged", so a patch can set a
                    // field but cannot clear it to null.
                    if (item.Code != null) model.Code = item.Code;
                    if (item.IsActive != null) model.IsActive = item.IsActive;
                    if (item.StatusObj != null) model.StatusObj = item.StatusObj;
                    // A new Name also replaces DisplayName, matching the create branch where
                    // DisplayName starts as Name.
                    if (item.Name != null) { model.Name = item.Name; model.DisplayName = item.Name; }
                    if (item.ShipDateIssue != null) model.ShipDateIssue = item.ShipDateIssue;
                    if (item.ShipSign != null) model.ShipSign = item.ShipSign;
                    if (item.ShipTypeId != null) model.ShipTypeId = item.ShipTypeId;
                    if (item.ShipTypeName != null) model.ShipTypeName = item.ShipTypeName;
                    if (item.ShipTotalWeight != null) model.ShipTotalWeight = item.ShipTotalWeight;
                    if (item.ShipNumberOfPeople != null) model.ShipNumberOfPeople = item.ShipNumberOfPeople;
                    if (item.ShipRegistrationAgencyId != null) model.ShipRegistrationAgencyId = item.ShipRegistrationAgencyId;
                    if (item.ShipRegistrationAgencyName != null) model.ShipRegistrationAgencyName = item.ShipRegistrationAgencyName;
                    if (item.ShipIMONumber != null) model.ShipIMONumber = item.ShipIMONumber;
                    if (item.ShipMMSI != null) model.ShipMMSI = item.ShipMMSI;
                    if (item.LesseeRegistrationFeeId != null) model.LesseeRegistrationFeeId = item.LesseeRegistrationFeeId;
                    if (item.LesseeRegistrationFeeText != null) model.LesseeRegistrationFeeText = item.LesseeRegistrationFeeText;
                    if (item.LesseeName != null) model.LesseeName = item.LesseeName;
                    if (item.LesseeAddress != null) model.LesseeAddress = item.LesseeAddress;
                    if (item.LesseeProvinceCode != null) model.LesseeProvinceCode = item.LesseeProvinceCode;
                    if (item.LesseeProvinceName != null) model.LesseeProvinceName = item.LesseeProvinceName;
                    if (item.LesseeCountry != null) model.LesseeCountry = item.LesseeCountry;
                    if (item.EmergencyAddress != null) model.EmergencyAddress = item.EmergencyAddress;
                    if (item.EmergencyProvinceCode != null) model.EmergencyProvinceCode = item.EmergencyProvinceCode;
                    if (item.EmergencyProvinceName != null) model.EmergencyProvinceName = item.EmergencyProvinceName;
                    if (item.EmergencyCountry != null) model.EmergencyCountry = item.EmergencyCountry;
                    if (item.EmergencyPhoneNumber != null) model.EmergencyPhoneNumber = item.EmergencyPhoneNumber;
                    if (item.EmergencyFax != null) model.EmergencyFax = item.EmergencyFax;
                    if (item.EmergencyEmail != null) model.EmergencyEmail = item.EmergencyEmail;
                    if (item.ShipDescription != null) model.ShipDescription = item.ShipDescription;
                    if (item.ShipNotiProvideCode != null) model.ShipNotiProvideCode = item.ShipNotiProvideCode;
                    if (item.ShipPurposeId != null) model.ShipPurposeId = item.ShipPurposeId;
                    if (item.ShipPurposeName != null) model.ShipPurposeName = item.ShipPurposeName;
                    if (item.ShipLength != null) model.ShipLength = item.ShipLength;
                    if (item.ShipBodyColorId != null) model.ShipBodyColorId = item.ShipBodyColorId;
                    if (item.ShipBodyColorName != null) model.ShipBodyColorName = item.ShipBodyColorName;
                    if (item.ShipCabinColorId != null) model.ShipCabinColorId = item.ShipCabinColorId;
                    if (item.ShipCabinColorName != null) model.ShipCabinColorName = item.ShipCabinColorName;
                    if (item.ShipCheckAgencyId != null) model.ShipCheckAgencyId = item.ShipCheckAgencyId;
                    if (item.ShipCheckAgencyName != null) model.ShipCheckAgencyName = item.ShipCheckAgencyName;
                    if (item.ShipCertificationDate != null) model.ShipCertificationDate = item.ShipCertificationDate;
                    if (item.ShipLifeRescue != null) model.ShipLifeRescue = item.ShipLifeRescue;
                    if (item.CustomerId != null) model.CustomerId = item.CustomerId;
                    if (item.Customer != null) model.Customer = item.Customer;
                    if (item.CustomerCode != null) model.CustomerCode = item.CustomerCode;
                    if (item.CustomerName != null) model.CustomerName = item.CustomerName;
                    if (item.CustomerAddress != null) model.CustomerAddress = item.CustomerAddress;
                    if (item.CustomerTransactionName != null) model.CustomerTransactionName = item.CustomerTransactionName;
                    if (item.CustomerProvince != null) model.CustomerProvince = item.CustomerProvince;
                }
                // Both new and existing rows get the same call-wide timestamp and the acting user.
                model.LastModifiedOnDate = now;
                model.LastModifiedByUserId = actorId;

                if (isNew)
                {
                    itemsToAdd.Add(model);
                }
                else
                {
                    itemsToUpdate.Add(model);
                }

                // The result keeps the input order, one entry per input record, whether the record
                // was inserted or updated.
                result.Add(model);
            }

            // Bulk operations in batches to avoid too large queries
            int batchSize = 500;
            // Inserts go in slices of at most 500. For example, 1,234 new rows run as batches of
            // 500, 500 and 234.
            for (int i = 0; i < itemsToAdd.Count; i += batchSize)
            {
                var batch = itemsToAdd.Skip(i).Take(batchSize).ToList();
                await _dbContext.BulkInsertAsync(batch);
            }

            // Updates use the same slicing and run only after all inserts have been issued.
            for (int i = 0; i < itemsToUpdate.Count; i += batchSize)
            {
                var batch = itemsToUpdate.Skip(i).Take(batchSize).ToList();
                await _dbContext.BulkUpdateAsync(batch);
            }

            // Invalidate cache
            foreach (var item in result)
            {
                // Every returned id is dropped from the cache, both new and updated ones.
                InvalidCache(item.Id);
            }
            return result;
        }


        /// <summary>
        /// Saves one record through the list overload and throws ArgumentException("NotFound") if
        /// that call returns no item.
        /// </summary>
        public async Task<MmsiEntity> SaveAsync(Guid applicationId, MmsiEntity record, Guid actorId)
        {
            var exists = await SaveAsync(applicationId, new List<MmsiEntity> { record }, actorId);
            var itemResult = exists.FirstOrDefault();
            if (itemResult == null)
            {
                throw new ArgumentException("NotFound");
            }

            return itemResult;
        }

        /// <summary>
        /// Writes whole entities, unlike the patch path: a record with an empty id is inserted
        /// under a new id, a record matching a stored row of this application replaces that row,
        /// and a non-empty id with no match is inserted under that id.
        /// </summary>
        public async Task<IEnumerable<MmsiEntity>> SaveAsync(Guid applicationId, IEnumerable<MmsiEntity> records, Guid actorId)
        {
            var now = _dateTimeConverter.ConvertNowToUtc();
            var recordsList = records.ToList();
            var existingEntities = new Dictionary<Guid, MmsiEntity>();
            
            // The HashSet removes duplicate ids before they become the ListId filter.
            var existingIds = recordsList.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();
            // Existing rows are loaded through ListAllAsync, so they come untracked and limited to
            // this application. A record whose id belongs to another application is therefore
            // treated as an insert.
            if (existingIds.Any())
            {
                // Load all existing entities that are being updated in one query
                // load existing entities for records that already have Id
                existingEntities = (await ListAllAsync(applicationId, new MmsiQueryModel { ListId = existingIds })).ToDictionary(x => x.Id, x => x);
            }
            

            var itemsToAdd = new List<MmsiEntity>();
            var itemsToUpdate = new List<MmsiEntity>();
            var result = new List<MmsiEntity>(recordsList.Count);

            foreach (var item in recordsList)
            {
                // Mutates the caller's object: the generated id and stamps are visible on the
                // passed-in record afterward, and that same object is placed in the result.
                if (item.Id == Guid.Empty)
                {
                    item.Id = Guid.NewGuid();
                    item.CreatedOnDate = now;
                    item.ApplicationId = applicationId;
                    item.LastModifiedOnDate = now;
                    item.LastModifiedByUserId = actorId;
                    
                    itemsToAdd.Add(item);
                    result.Add(item);
                }
                else
                {
                    // For a stored row, the record is mapped into model through AutoMapperUtils.
                    // The creation date and creator are then taken from the stored row, so values
                    // sent by the caller for those two fields are ignored.
                    if (existingEntities.TryGetValue(item.Id, out var existingEntity))
                    {
                        // Update existing
                        var model = AutoMapperUtils.AutoMap<MmsiEntity, MmsiEntity>(item);
                        model.CreatedOnDate = existingEntity.CreatedOnDate;
                        model.CreatedByUserId = existingEntity.CreatedByUserId;
                        model.LastModifiedOnDate = now;
                        model.LastModifiedByUserId = actorId;
                        model.ApplicationId = applicationId;
                        itemsToUpdate.Add(model);
                        result.Add(model);
                    }
                    else
                    {
                        // The caller supplied a non-empty id that is not stored for this
                        // application, so the record is inserted keeping that id, with creation
                        // and modification stamped now.
                        item.CreatedOnDate = now;
                        item.ApplicationId = applicationId;
                        item.LastModifiedOnDate = now;
                        item.LastModifiedByUserId = actorId;

                        itemsToAdd.Add(item);
                        result.Add(item);
                    }

                }
            }
            // Bulk operations in batches to avoid too large queries
            int batchSize = 500;
            // Same 500-row slicing as the patch path. Each batch size is written to the Serilog
            // static logger before its bulk call.
            for (int i = 0; i < itemsToAdd.Count; i += batchSize)
            {
                var batch = itemsToAdd.Skip(i).Take(batchSize).ToList();
                Log.Information($"Inserting batch {batch.Count}");
                await _dbContext.BulkInsertAsync(batch);
            }

            // Updates run after all inserts, also in slices of at most 500.
            for (int i = 0; i < itemsToUpdate.Count; i += batchSize)
            {
                var batch = itemsToUpdate.Skip(i).Take(batchSize).ToList();
                Log.Information($"Updating batch {batch.Count}");
                await _dbContext.BulkUpdateAsync(batch);
            }

            // Invalidate cache
            foreach (var item in result)
            {
                // Clears the cache for each returned id. For updated rows, result holds the mapped
                // object rather than the caller's instance, but both have the same Id.
                InvalidCache(item.Id);
            }

            return result;
        }
        #endregion Public Methods
    }
}
