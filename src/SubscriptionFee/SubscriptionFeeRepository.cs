/*
 * Stores, reads and deletes subscription fee records for one application at a time, through an EF
 * Core context and a cache keyed by record id. Single reads go through the cache and fill it from
 * the database on a miss. Each save or delete writes to the database first and then removes the
 * cached entry for each affected id, so the next read reloads it. List and page reads share one
 * filter builder that always limits rows to the given application, and they bypass the cache. Save
 * timestamps come from a converter built from the TimeZoneId configuration value.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities.SubscriptionFee;
using GALREVAN.ZalroLio.Models.Subscription;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.SubscriptionFee
{
    public class SubscriptionFeeRepository : ISubscriptionFeeRepository
    {
        /// <summary>
        /// Keys are this prefix plus the id, so records with the same id in different applications
        /// share one cache entry.
        /// </summary>
        private const string CachePrefix = "SubscriptionFee-";
        private readonly ZalroLioDbContext _dbContext;
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;

        public SubscriptionFeeRepository(ZalroLioDbContext dbContext, ICacheService cacheService, IConfiguration configuration)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // FindSystemTimeZoneById throws if the id is missing or unknown to the host, so the
            // repository cannot be constructed without a valid TimeZoneId.
            var timeZoneInfo = System.TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            _dateTimeConverter = new DateTimeConverter(timeZoneInfo);
        }

        public virtual async Task<SubscriptionFeeEntity> FindAsync(Guid applicationId, Guid id)
        {
            var cacheKey = BuildCacheKey(id);
            // The cache key holds only the id, not the application, so a cached hit is rechecked
            // against applicationId before it is returned.
            var cached = await _cacheService.GetOrCreate(cacheKey,
                async () =>
                {
                    // Loaded without tracking, so the cached object is detached from the context
                    // and later has to be attached explicitly to be updated.
                    return await _dbContext.SubscriptionFees.AsNoTracking().FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);
                });
            // A hit that belongs to another application yields null but stays in the cache.
            return cached != null && cached.ApplicationId == applicationId ? cached : null;
        }

        public virtual async Task<IEnumerable<SubscriptionFeeEntity>> ListAllAsync(Guid applicationId, SubscriptionFeeQueryModel queryModel)
        {
            // The query runs when ToList enumerates it, and no ordering is applied, so rows come
            // back in database order.
            return BuildQuery(applicationId, queryModel).ToList();
        }

        public virtual async Task<GALREVAN.Framework.Common.Pagination<SubscriptionFeeEntity>> GetPageAsync(Guid applicationId, SubscriptionFeeQueryModel queryModel)
        {
            // Missing paging values are written back into the caller's model: a model with neither
            // set asks for page 1 with 20 rows.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            var query = BuildQuery(applicationId, queryModel);
            var sortField = string.Empty;
            // An empty sort or "-LastModifiedOnDate" orders newest-modified first here and passes
            // an empty sort field; any other value goes to GetPagedAsync unchanged, with no
            // ordering added here.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.LastModifiedOnDate);
            }
            else
            {
                sortField = queryModel.Sort;
            }

            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sortField);
        }

        public virtual async Task<SubscriptionFeeEntity> SaveAsync(Guid applicationId, SubscriptionFeeEntity entity, Guid actorId)
        {

            // An empty id gets a fresh Guid, so the lookup below finds nothing and the entity is
            // inserted.
            if (string.IsNullOrEmpty(entity.Id.ToString()) || entity.Id == Guid.Empty)
            {
                entity.Id = Guid.NewGuid();
            }

            // Existence is checked through the cache and scoped to applicationId, so a record with
            // this id under another application is treated as absent.
            var exist = await FindAsync(applicationId, entity.Id);

            if (exist == null)
            {
                entity.ApplicationId = applicationId;
                entity.CreatedOnDate = _dateTimeConverter.ConvertNowToUtc();
                entity.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
                entity.CreatedByUserId = actorId;
                entity.LastModifiedByUserId = actorId;
                await _dbContext.SubscriptionFees.AddAsync(entity);
            }
            else
            {
                // ApplicationId, CreatedOnDate and CreatedByUserId are not copied, so an update
                // keeps their stored values.
                exist.Code = entity.Code;
                exist.Name = entity.Name;
                exist.Type = entity.Type;
                exist.Classify = entity.Classify;
                exist.StartDate = entity.StartDate;
                exist.EndDate = entity.EndDate;
                exist.SubscriptionId = entity.SubscriptionId;
                exist.SubscriptionName = entity.SubscriptionName;
                exist.LastCalDate = entity.LastCalDate;
                exist.NumOfTimes = entity.NumOfTimes;
                exist.CycleTypeId = entity.CycleTypeId;
                exist.CycleTypeName = entity.CycleTypeName;
                exist.StartDate = entity.StartDate;
                exist.EndDate = entity.EndDate;
                exist.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
                exist.LastModifiedByUserId = actorId;
                exist.Status = entity.Status;
                exist.ActivationStatus = entity.ActivationStatus;
                exist.ExpiryDate = entity.ExpiryDate;
                exist.MetadataObjs = entity.MetadataObjs;
                exist.MetadataJson = entity.MetadataJson;

                // The existing object is untracked, because it came from a no-tracking query or
                // the cache, so Update attaches it and marks every property modified.
                _dbContext.SubscriptionFees.Update(exist);
            }

            await _dbContext.SaveChangesAsync();
            // Detaching everything after the save keeps the added or updated instance from staying
            // tracked, which would make a later Update of another instance with the same key fail
            // in this context.
            _dbContext.ChangeTracker.Clear();
            InvalidCache(entity.Id);

            // The caller's entity is returned. On the update path it is not the object that was
            // saved, so its audit fields are not the stored ones.
            return entity;
        }

        public virtual async Task<SubscriptionFeeEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            // This query is tracked, unlike the reads, so Remove can act on the loaded entity
            // directly.
            var exist = await _dbContext.SubscriptionFees.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);

            if (exist == null)
            {
                throw new ArgumentException("SubscriptionFeeNotFound");
            }

            _dbContext.SubscriptionFees.Remove(exist);

            await _dbContext.SaveChangesAsync();
            InvalidCache(id);
            return exist;
        }

        public virtual async Task<IEnumerable<SubscriptionFeeEntity>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Ids that do not exist or belong to another application are ignored. If none match,
            // nothing is removed and an empty list is returned.
            var exists = await _dbContext.SubscriptionFees.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();

            if (exists == null)
            {
                throw new ArgumentException("SubscriptionFeeNotFound");
            }

            _dbContext.SubscriptionFees.RemoveRange(exists);

            await _dbContext.SaveChangesAsync();

            // Only ids that were actually deleted are evicted from the cache.
            foreach (var entity in exists)
            {
                InvalidCache(entity.Id);
            }

            return exists;
        }
        private void InvalidCache(Guid id)
        {
            var cacheKey = BuildCacheKey(id);
            _cacheService.Remove(cacheKey);
        }

        private string BuildCacheKey(Guid id)
        {
            return CachePrefix + id.ToString();
        }

        private IQueryable<SubscriptionFeeEntity> BuildQuery(Guid applicationId, SubscriptionFeeQueryModel queryModel)
        {
            // Every filter below is ANDed onto this application-scoped, no-tracking base.
            IQueryable<SubscriptionFeeEntity> query = _dbContext.SubscriptionFees.AsNoTracking().Where(x => x.ApplicationId == applicationId);

            if (!string.IsNullOrEmpty(queryModel.Code))
            {
                // Lowering both sides makes this a case-insensitive substring match on Code.
                query = query.Where(w => w.Code.ToLower().Contains(queryModel.Code.ToLower()));
            }
            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                query = query.Where(w => queryModel.ListId.Contains(w.Id));
            }
            if (queryModel.SubscriptionId.HasValue)
            {
                query = query.Where(w => w.SubscriptionId == queryModel.SubscriptionId.Value);
            }
             if (queryModel.CycleTypeId.HasValue)
            {
                query = query.Where(w => w.CycleTypeId == queryModel.CycleTypeId.Value);
            }
            if (queryModel.Status.HasValue)
            {
                // Compared as nullable ints, so rows with a null Status never match a given value.
                query = query.Where(w => w.Status == (int?)queryModel.Status.Value);
            }
            if (queryModel.ActivationStatus.HasValue)
            {
                query = query.Where(w => w.ActivationStatus == (int?)queryModel.ActivationStatus.Value);
            }
            if (queryModel.Type.HasValue)
            {
                query = query.Where(w => w.Type == (int?)queryModel.Type.Value);
            }
            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {

                // Starting from False and ORing each term means a row matches if Name or Code
                // contains any term. For terms "Ab" and "cd", rows with "ab" or "cd" in either
                // field pass. Only the term is lowered, so case handling of the column side
                // depends on the database.
                var predicate = PredicateBuilder.False<SubscriptionFeeEntity>();
                foreach (var textsearch in queryModel.ListTextSearch)
                {
                    predicate = predicate.Or(x => x.Name.Contains(textsearch.ToLower())
                                            || x.Code.Contains(textsearch.ToLower())
                                            );
                }
                query = query.Where(predicate);
            }
            if (!string.IsNullOrEmpty(queryModel.FullTextSearch))
            {
                var textsearch = queryModel.FullTextSearch;

                // Applied with AND, so when both search inputs are set, a row must satisfy the
                // term list and this text.
                query = query.Where(x => x.Name.Contains(textsearch.ToLower())
                                            || x.Code.Contains(textsearch.ToLower())
                                            );
            }
            return query;
        }

    }
}
