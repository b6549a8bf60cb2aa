/*
 * Stores and reads subscription fee extension records one application at a time through the Entity
 * Framework context, caching single-record lookups under a key built from the application id and
 * the record id. List and page reads go through BuildQuery, which always scopes to the application
 * and adds optional filters; only FindAsync uses the cache. SaveAsync and both delete methods
 * write to the database first and then drop the matching cache keys, so the next FindAsync reloads
 * from the database. Audit timestamps come from a converter built once from the configured time
 * zone.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities.SubscriptionFeeExtensions;
using GALREVAN.ZalroLio.Models.SubscriptionFeeExtensions;

namespace GALREVAN.ZalroLio.Business.SubscriptionFeeExtensions;

public class SubscriptionFeeExtensionsRepository:ISubscriptionFeeExtensionsRepository
{
    private const string CachePrefix = "SubscriptionFeeExtensions-";

    private readonly ZalroLioDbContext _dbContext;
    private readonly GALREVAN.Framework.Common.DateTimeConverter _dateTimeConverter;
    private readonly ICacheService _cacheService;

    public SubscriptionFeeExtensionsRepository(
        ZalroLioDbContext dbContext,
        ICacheService cacheService,
        IConfiguration configuration)
    {
        _dbContext = dbContext;
        _cacheService = cacheService;

        TimeZoneInfo timeZone;
        // A missing or blank TimeZoneId gives UTC, and an id the system does not know makes
        // FindSystemTimeZoneById throw, which the catch also turns into UTC.
        var timeZoneId = configuration["TimeZoneId"];

        try
        {
            if (string.IsNullOrWhiteSpace(timeZoneId))
            {
                timeZone = TimeZoneInfo.Utc;
            }
            else
            {
                timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
        }
        catch (Exception)
        {
            timeZone = TimeZoneInfo.Utc;
        }

        _dateTimeConverter = new GALREVAN.Framework.Common.DateTimeConverter(timeZone);
    }

    public virtual async Task<SubscriptionFeeExtensionsEntity> FindAsync(Guid applicationId, Guid id)
    {
        // Both ids are in the key, so the same record id under another application is a separate
        // cache entry.
        var cacheKey = BuildCacheKey(applicationId, id);

        var result = await _cacheService.GetOrCreate(cacheKey, async () =>
        {
            var query = _dbContext.SubscriptionFeeExtensions
                .AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && x.Id == id);

            return await query.FirstOrDefaultAsync();
        });

        return result;
    }

    public virtual async Task<IEnumerable<SubscriptionFeeExtensionsEntity>> ListAllAsync(
        Guid applicationId,
        SubscriptionFeeExtensionsQueryModel queryModel)
    {
        var query = BuildQuery(applicationId, queryModel);

        return await query.ToListAsync();
    }
    public virtual async Task<Pagination<SubscriptionFeeExtensionsEntity>> GetPageAsync(
        Guid applicationId,
        SubscriptionFeeExtensionsQueryModel queryModel)
    {
        // These defaults are written back into the caller's queryModel; with both left null, the
        // call reads page 1 of 20.
        queryModel.PageSize = queryModel.PageSize ?? 20;
        queryModel.CurrentPage = queryModel.CurrentPage ?? 1;

        var query = BuildQuery(applicationId, queryModel);
        var sort = string.Empty;

        // An empty sort or the default "-LastModifiedOnDate" is applied here as newest first, with
        // an empty sort string passed on; any other value goes to GetPagedAsync unchanged.
        if (string.IsNullOrWhiteSpace(queryModel.Sort) || 
            queryModel.Sort.Equals("-LastModifiedOnDate"))
        {
            query = query.OrderByDescending(x => x.LastModifiedOnDate);
        }
        else
        {
            sort = queryModel.Sort;
        }

        return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sort);
    }

    public virtual async Task<SubscriptionFeeExtensionsEntity> SaveAsync(
        Guid applicationId,
        SubscriptionFeeExtensionsEntity entity,
        Guid actorId)
    {
        // A caller may leave Id empty to ask for a new record; the existence check below then
        // looks up the generated id.
        if (entity.Id == Guid.Empty)
        {
            entity.Id = Guid.NewGuid();
        }

        // Existence is checked through FindAsync, so a cached copy can answer; that copy comes
        // from an untracked query, which is why the update path calls Update.
        var exist = await FindAsync(applicationId, entity.Id);

        if (exist == null)
        {
            // Add new entity
            entity.ApplicationId = applicationId;
            entity.CreatedOnDate = _dateTimeConverter.ConvertNowToUtc();
            entity.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
            entity.CreatedByUserId = actorId;
            entity.LastModifiedByUserId = actorId;

            await _dbContext.SubscriptionFeeExtensions.AddAsync(entity);
        }
        else
        {
            // Update existing entity
            exist.SubscriptionFeeId = entity.SubscriptionFeeId;
            exist.ProductId = entity.ProductId;
            exist.ProductName = entity.ProductName;
            exist.ProductCode = entity.ProductCode;
            exist.ExtensionDate = entity.ExtensionDate;
            exist.Quantity = entity.Quantity;
            exist.Amount = entity.Amount;
            exist.Description = entity.Description;
            exist.NewStartDate = entity.NewStartDate;
            exist.NewExpiredDate = entity.NewExpiredDate;
            exist.OldExpireddDate = entity.OldExpireddDate;
            exist.OldEndDate = entity.OldEndDate;
            exist.OldStartDate = entity.OldStartDate;
            exist.PaymentChannel = entity.PaymentChannel;
            exist.Status = entity.Status;
            exist.OrderNumber = entity.OrderNumber;

            // Update base audit info
            exist.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
            exist.LastModifiedByUserId = actorId;

            // Update attaches the record as modified. ApplicationId, Id and the created audit
            // fields keep the values read by FindAsync.
            _dbContext.SubscriptionFeeExtensions.Update(exist);
        }

        await _dbContext.SaveChangesAsync();
        // Clearing the tracker detaches the saved record, so a later Add or Update of another
        // instance with the same key on this context does not meet an identity conflict.
        _dbContext.ChangeTracker.Clear();

        // Invalidate cache after save
        InvalidCache(applicationId, entity.Id);

        return entity;
    }

    public virtual async Task<SubscriptionFeeExtensionsEntity> DeleteAsync(
        Guid applicationId,
        Guid id)
    {
        // This query tracks its result, so Remove marks this instance deleted; a record that is
        // missing or belongs to another application raises ArgumentException with
        // SubscriptionFeeExtensionsNotFound.
        var exist = await _dbContext.SubscriptionFeeExtensions
            .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);

        if (exist == null)
        {
            throw new ArgumentException("SubscriptionFeeExtensionsNotFound");
        }

        _dbContext.SubscriptionFeeExtensions.Remove(exist);
        await _dbContext.SaveChangesAsync();

        // Invalidate cache after delete
        InvalidCache(applicationId, id);

        return exist;
    }

    public virtual async Task<IEnumerable<SubscriptionFeeExtensionsEntity>> DeleteManyAsync(
        Guid applicationId,
        IEnumerable<Guid> ids)
    {
        // Ids that match nothing are skipped, so the exception comes only when none match; with
        // ids a and b where only a exists, only a is deleted, uncached and returned.
        var exists = await _dbContext.SubscriptionFeeExtensions
            .Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id))
            .ToListAsync();

        if (exists == null || !exists.Any())
        {
            throw new ArgumentException("SubscriptionFeeExtensionsNotFound");
        }

        _dbContext.SubscriptionFeeExtensions.RemoveRange(exists);
        await _dbContext.SaveChangesAsync();

        // Invalidate cache for deleted entities
        foreach (var exist in exists)
        {
            InvalidCache(applicationId, exist.Id);
        }

        return exists;
    }
    /// <summary>
    /// Clear entity from cache
    /// </summary>
    private void InvalidCache(Guid applicationId, Guid id)
    {
        var cacheKey = BuildCacheKey(applicationId, id);
        _cacheService.Remove(cacheKey);
    }

    private string BuildCacheKey(Guid applicationId, Guid id)
    {
        return $"{CachePrefix}{applicationId}-{id}";
    }

    private IQueryable<SubscriptionFeeExtensionsEntity> BuildQuery(
        Guid applicationId,
        SubscriptionFeeExtensionsQueryModel queryModel)
    {
        // The query is untracked and scoped to the application; each filter below is added only
        // when its field is set, and all of them combine with AND.
        var query = _dbContext.SubscriptionFeeExtensions
            .AsNoTracking()
            .Where(x => x.ApplicationId == applicationId);

        // Apply specific filters based on available fields
        if (!string.IsNullOrEmpty(queryModel.ProductCode))
        {
            // Text filters are case-insensitive substring matches made by lowering both sides; for
            // example, ProductCode "ab" matches "XAB-1".
            query = query.Where(w => w.ProductCode.ToLower().Contains(queryModel.ProductCode.ToLower()));
        }

        if (!string.IsNullOrEmpty(queryModel.ProductName))
        {
            query = query.Where(w => w.ProductName.ToLower().Contains(queryModel.ProductName.ToLower()));
        }

        if (!string.IsNullOrEmpty(queryModel.PaymentChannel))
        {
            query = query.Where(w => w.PaymentChannel.ToLower().Contains(queryModel.PaymentChannel.ToLower()));
        }

        if (queryModel.SubscriptionFeeId.HasValue)
        {
            query = query.Where(w => w.SubscriptionFeeId == queryModel.SubscriptionFeeId.Value);
        }

        if (queryModel.ProductId.HasValue)
        {
            query = query.Where(w => w.ProductId == queryModel.ProductId.Value);
        }

        if (queryModel.Status.HasValue)
        {
            query = query.Where(w => w.Status == queryModel.Status.Value);
        }

        // Apply common filters
        if (queryModel.ListId != null && queryModel.ListId.Any())
        {
            // An empty ListId is treated like no ListId, not as a filter that matches nothing.
            query = query.Where(w => queryModel.ListId.Contains(w.Id));
        }

        if (!string.IsNullOrEmpty(queryModel.FullTextSearch))
        {
            // A record matches if its product name, product code or order number contains the
            // lowered term; null fields are skipped, not compared.
            var ts = queryModel.FullTextSearch.ToLower();
            // Apply full text search on normal fields
            query = query.Where(x => 
                (x.ProductName != null && x.ProductName.ToLower().Contains(ts)) ||
                (x.ProductCode != null && x.ProductCode.ToLower().Contains(ts)) ||
                (x.OrderNumber != null && x.OrderNumber.ToLower().Contains(ts))
            );
        }

        return query;
    }
}
