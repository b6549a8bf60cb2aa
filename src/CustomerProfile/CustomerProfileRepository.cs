/*
 * Stores and reads customer profiles one application at a time through an Entity Framework
 * context, and caches single-profile lookups by profile id. FindAsync fills the cache from an
 * untracked query. SaveAsync, DeleteAsync and DeleteManyAsync remove the matching cache keys after
 * saving, so the next lookup reloads from the database. ListAllAsync and GetPageAsync both start
 * from BuildQuery, which limits every query to the application and adds a filter for each
 * query-model field that is set. Create and update timestamps come from a converter built from the
 * configured time zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities.CustomerProfile;
using GALREVAN.ZalroLio.Entities.Model.CustomerProfile;

namespace GALREVAN.ZalroLio.Business.CustomerProfile;

public class CustomerProfileRepository : ICustomerProfileRepository
{
    private readonly ZalroLioDbContext _dbContext;
    private readonly DateTimeConverter _dateTimeConverter;
    private readonly ICacheService _cacheService;
    private const string CachePrefix = "CustomerProfile-";

    public CustomerProfileRepository(ZalroLioDbContext dbContext, ICacheService cacheService,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _dbContext = dbContext;
        _cacheService = cacheService;
        // FindSystemTimeZoneById throws when TimeZoneId is missing or is not a known zone, so a
        // bad setting stops the repository from being constructed.
        var zoneInfo = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
        _dateTimeConverter = new DateTimeConverter(zoneInfo);
    }

    public virtual async Task<CustomerProfileEntity> FindAsync(Guid applicationId, Guid id)
    {
        var key = BuildCacheKey(id);
        // Results are cached by id alone, and the key does not include the application. The
        // cached entry is checked against applicationId before it is returned.
        var cached = await _cacheService.GetOrCreate(key, async () =>
        {
            return await _dbContext.CustomerProfiles.AsNoTracking()
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);
        });
        // A profile stored under another application comes back as null, the same as one that does
        // not exist.
        return cached != null && cached.ApplicationId == applicationId ? cached : null;
    }

    public virtual async Task<IEnumerable<CustomerProfileEntity>> ListAllAsync(Guid applicationId,
        CustomerProfileQueryModel queryModel)
    {
        return BuildQuery(applicationId, queryModel).ToList();
    }

    public virtual async Task<Pagination<CustomerProfileEntity>> GetPageAsync(Guid applicationId,
        CustomerProfileQueryModel queryModel)
    {
        // Missing paging values are written back into the caller's query model, so a model with
        // neither value set asks for page 1 of 20 rows.
        queryModel.PageSize ??= 20;
        queryModel.CurrentPage ??= 1;
        var query = BuildQuery(applicationId, queryModel);
        var sort = string.Empty;
        // A blank sort or "-LastModifiedOnDate" is applied here as newest-first, and an empty sort
        // string is passed on. Any other sort text goes to GetPagedAsync unchanged, with no order
        // applied here.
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

    public virtual async Task<CustomerProfileEntity> SaveAsync(Guid applicationId, CustomerProfileEntity entity,
        Guid actorId)
    {
        // A Guid.Empty id is replaced by a new one, so a caller that leaves Id unset takes the
        // insert path below.
        if (string.IsNullOrEmpty(entity.Id.ToString()) || (entity.Id == Guid.Empty))
        {
            entity.Id = Guid.NewGuid();
        }

        // The lookup goes through the cache, so an existing row is found even when the context is
        // not tracking it. A row belonging to another application counts as missing and leads to
        // an insert.
        var exist = await FindAsync(applicationId, entity.Id);
        if (exist == null)
        {
            entity.ApplicationId = applicationId;
            entity.CreatedOnDate = _dateTimeConverter.ConvertNowToUtc();
            entity.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
            entity.CreatedByUserId = actorId;
            entity.LastModifiedByUserId = actorId;
            await _dbContext.CustomerProfiles.AddAsync(entity);
        }
        else
        {
            // Only these fields are copied, so the stored row keeps its ApplicationId and creation
            // fields.
            exist.Code = entity.Code;
            exist.Name = entity.Name;
            exist.CustomerId = entity.CustomerId;
            exist.CustomerCode = entity.CustomerCode;
            exist.CustomerName = entity.CustomerName;
            exist.IsDefault = entity.IsDefault;
            exist.IsDivided = entity.IsDivided;
            exist.MaKt = entity.MaKt;
            exist.MaCu = entity.MaCu;
            exist.Description = entity.Description;
            exist.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
            exist.LastModifiedByUserId = actorId;
            _dbContext.CustomerProfiles.Update(exist);
        }

        await _dbContext.SaveChangesAsync();
        // Clearing the tracker detaches the saved instance, so a later Update of an instance with
        // the same key in this context does not collide with a tracked one.
        _dbContext.ChangeTracker.Clear();
        InvalidCache(entity.Id);
        // The caller's entity is returned, not the stored instance that the update path changed.
        return entity;
    }

    public virtual async Task<CustomerProfileEntity> DeleteAsync(Guid applicationId, Guid id)
    {
        // The row is matched on both application and id, so an id from another application is
        // reported as not found.
        var exist = await _dbContext.CustomerProfiles.FirstOrDefaultAsync(x =>
            x.ApplicationId == applicationId && x.Id == id);
        if (exist == null)
        {
            throw new ArgumentException("CustomerProfileNotFound");
        }

        _dbContext.CustomerProfiles.Remove(exist);
        await _dbContext.SaveChangesAsync();
        // The cache key is removed only after SaveChangesAsync succeeds, so a failed delete leaves
        // the cached entry in place.
        InvalidCache(id);
        return exist;
    }

    public virtual async Task<IEnumerable<CustomerProfileEntity>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids)
    {
        // Ids that are unknown or belong to another application are skipped without error. Only
        // the rows found are removed, uncached and returned.
        var exists = await _dbContext.CustomerProfiles.Where(x => x.ApplicationId == applicationId && (ids.Contains(x.Id))).ToListAsync();
        if (exists == null)
        {
            throw new ArgumentException("CustomerProfileNotFound");
        }
        _dbContext.CustomerProfiles.RemoveRange(exists);
        await _dbContext.SaveChangesAsync();
        foreach (var item in exists)
        {
            InvalidCache(item.Id);
        }
        return exists;
    }

    private void InvalidCache(Guid id)
    {
        var key = BuildCacheKey(id);
        _cacheService.Remove(key);
    }

    private string BuildCacheKey(Guid id)
    {
        // The key is the prefix followed by the id in Guid's default hyphenated text form.
        return $"{CachePrefix}{id.ToString()}";
    }

    private IQueryable<CustomerProfileEntity> BuildQuery(Guid applicationId, CustomerProfileQueryModel queryModel)
    {
        var query = _dbContext.CustomerProfiles.AsNoTracking()
            .Where(x => x.ApplicationId == applicationId);
        if (!string.IsNullOrEmpty(queryModel.Code))
        {
            // Both sides are lowercased, so this is a case-insensitive substring match on Code.
            query = query.Where(w => w.Code.ToLower().Contains(queryModel.Code.ToLower()));
        }

        if (queryModel.Id.HasValue)
        {
            query = query.Where(w => w.Id == queryModel.Id.Value);
        }

        if ((queryModel.ListId != null) && queryModel.ListId.Any())
        {
            // This combines with the Id filter above, so when both are set a row must match both.
            query = query.Where(w => queryModel.ListId.Contains(w.Id));
        }

        if (queryModel.IsDefault.HasValue)
        {
            query = query.Where(w => w.IsDefault == queryModel.IsDefault.Value);
        }

        if (queryModel.IsDivided.HasValue)
        {
            query = query.Where(w => w.IsDivided == queryModel.IsDivided.Value);
        }

        if (queryModel.CustomerId.HasValue)
        {
            query = query.Where(w => w.CustomerId == queryModel.CustomerId.Value);
        }

        if (!string.IsNullOrEmpty(queryModel.CustomerCode))
        {
            query = query.Where(w => w.CustomerCode == queryModel.CustomerCode.ToString());
        }

        if (!string.IsNullOrWhiteSpace(queryModel.Customer))
        {
            query = query.Where(w => w.Customer == queryModel.Customer);
        }

        if ((queryModel.ListTextSearch != null) && queryModel.ListTextSearch.Any())
        {
            // Starting from false lets each term add an OR branch. With the terms "ab" and "cd", a
            // row passes when Name, Description or Code contains "ab" or "cd". Each lambda
            // captures its own ts, because foreach creates a new variable on every pass.
            Expression<Func<CustomerProfileEntity, bool>> predicate = PredicateBuilder.False<CustomerProfileEntity>();
            foreach (var ts in queryModel.ListTextSearch)
            {
                predicate = predicate.Or(x => x.Name.Contains(ts.ToLower())
                                              || x.Description.Contains(ts.ToLower())
                                              || x.Code.Contains(ts.ToLower()));
            }

            query = query.Where(predicate);
        }

        if (!string.IsNullOrEmpty(queryModel.FullTextSearch))
        {
            var ts = queryModel.FullTextSearch;
            // This filter is ANDed with the list search above, so when both are given a row must
            // match the full-text term and at least one list term.
            query = query.Where(x => x.Name.Contains(ts.ToLower())
                                     || x.Description.Contains(ts.ToLower())
                                     || x.Code.Contains(ts.ToLower()));
        }

        return query;
    }
}
