/*
 * Stores and queries subscription records through Entity Framework, checking the application id on
 * every lookup, save and delete. Single-record lookups by id go through a cache keyed only on the
 * id. Every save or delete then removes that key, so the next lookup reloads from the database.
 * List and page queries share one filter builder that ANDs together whichever query-model criteria
 * are set. The number-and-date lookup reads the database directly and bypasses the cache.
 * SaveAsync chooses between insert and update by first calling the cached lookup, so its result
 * depends on FindAsync's application check.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models.Subscription;

namespace GALREVAN.ZalroLio.Business.Subscription
{
    public class SubscriptionRepository : ISubscriptionRepository
    {
        #region Fields

        /// <summary>
        /// Joined with the id's default string form to make each record's cache key; see
        /// BuildCacheKey.
        /// </summary>
        private const string CachePrefix = "Subscription-";
        private readonly ZalroLioDbContext _dbContext;
        /// <summary>
        /// Supplies the creation and modification timestamps that SaveAsync writes.
        /// </summary>
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;

        #endregion

        #region Contructor

        public SubscriptionRepository(ZalroLioDbContext dbContext, ICacheService cacheService, IConfiguration configuration)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // TimeZoneInfo.FindSystemTimeZoneById throws if the configured TimeZoneId is missing
            // or unknown on the host, so a bad setting makes the repository fail at construction.
            var timezone = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            _dateTimeConverter = new DateTimeConverter(timezone);
        }

        #endregion

        #region Methods 

        /// <summary>
        /// Tìm kiếm theo Id 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual async Task<SubscriptionEntity?> FindAsync(Guid applicationId, Guid id)
        {
            // The cache key contains only the id, so the cached record is loaded by id alone and
            // returned only when it belongs to the requested application.
            string cacheKey = BuildCacheKey(id);
            // The factory runs only when the key is absent, and the query uses AsNoTracking. The
            // cached instance is therefore not attached to the context, which is why SaveAsync
            // must call Update on it explicitly.
            var cached = await _cacheService.GetOrCreate(cacheKey, async () =>
            {
                return await _dbContext.Subscriptions.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id
                );
            });
            return cached is not null && cached.ApplicationId == applicationId ? cached : null;
        }

        /// <summary>
        /// Tìm kiếm tất cả danh sách 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        public virtual async Task<IEnumerable<SubscriptionEntity>> ListAllAsync(Guid applicationId, SubscriptionQueryModel queryModel)
        {
            // Materializes the whole filtered set at once, with no paging and no ordering, so row
            // order is whatever the database returns.
            return BuildQuery(applicationId, queryModel).ToList();
        }

        /// <summary>
        /// Tìm kiếm theo trang
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        public virtual async Task<Pagination<SubscriptionEntity>> GetPageAsync(Guid applicationId, SubscriptionQueryModel queryModel)
        {
            // These defaults are written back into the caller's query model, so the caller sees
            // PageSize 20 and CurrentPage 1 afterwards.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;
            var query = BuildQuery(applicationId, queryModel);
            var sort = string.Empty;

            // Both no sort and "-LastModifiedOnDate" are handled here with an explicit
            // newest-first ordering, and an empty sort string is then passed on. Any other value,
            // for example "Name", is handed unchanged to GetPagedAsync for it to interpret.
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
        /// Tạo mới, cập nhật 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="entity"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        public virtual async Task<SubscriptionEntity> SaveAsync(Guid applicationId, SubscriptionEntity entity, Guid actorId)
        {
            // nếu Id rỗng thì tạo mới
            if (string.IsNullOrEmpty(entity.Id.ToString()) || entity.Id == Guid.Empty)
            {
                entity.Id = Guid.NewGuid();
            }

            // A record whose id exists under a different application comes back null from
            // FindAsync here, so it takes the insert path.
            var exist = await FindAsync(applicationId, entity.Id);
            if (exist is null)
            {
                // Only inserts stamp ApplicationId and the created fields. Updates keep those from
                // the stored record.
                entity.ApplicationId = applicationId;
                entity.CreatedOnDate = _dateTimeConverter.ConvertNowToUtc();
                entity.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
                entity.CreatedByUserId = actorId;
                entity.LastModifiedByUserId = actorId;
                await _dbContext.Subscriptions.AddAsync(entity);
            }
            else
            {
                // Copies every editable field from the incoming entity onto the stored one. A
                // field left null or default by the caller overwrites the stored value; nothing is
                // merged.
                exist.Code = entity.Code;
                exist.Name = entity.Name;
                exist.Number = entity.Number;
                exist.SubgroupId = entity.SubgroupId;
                exist.SubgroupCode = entity.SubgroupCode;
                exist.SubgroupName = entity.SubgroupName;
                exist.Classify = entity.Classify;

                exist.CustomerId = entity.CustomerId;
                exist.CustomerCode = entity.CustomerCode;
                exist.CustomerName = entity.CustomerName;

                exist.StartDate = entity.StartDate;
                exist.EndDate = entity.EndDate;

                exist.ChargeTypeId = entity.ChargeTypeId;
                exist.ChargeTypeCode = entity.ChargeTypeCode;
                exist.ChargeTypeName = entity.ChargeTypeName;

                exist.RecordId = entity.RecordId;
                exist.RecordCode = entity.RecordCode;
                exist.RecordName = entity.RecordName;
                exist.ExpiryDate = entity.ExpiryDate;
                exist.IsActive = entity.IsActive;

                exist.Device = entity.Device;
                exist.Serial = entity.Serial;
                exist.ImsiCode = entity.ImsiCode;

                exist.MarketId = entity.MarketId;
                exist.MarketName = entity.MarketName;

                exist.SubscriptionFees = entity.SubscriptionFees;
                exist.Description = entity.Description;
                exist.MaKT = entity.MaKT;
                exist.MaCu = entity.MaCu;

                exist.MetadataObj = entity.MetadataObj;
                exist.MetadataJson = entity.MetadataJson;

                exist.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
                exist.LastModifiedByUserId = actorId;

                // The loaded record is untracked, so Update attaches it and marks all its
                // properties as modified.
                _dbContext.Subscriptions.Update(exist);
            }

            await _dbContext.SaveChangesAsync();
            // Clearing the tracker detaches the instance just saved. Otherwise a later save or
            // delete on the same context could find a second tracked instance with the same key.
            _dbContext.ChangeTracker.Clear();

            // Dropping the cache key after the commit makes the next FindAsync read the updated
            // row. The caller gets back its own entity object, not the stored one, so on update
            // its ApplicationId and created fields are whatever it supplied.
            InvalidCache(entity.Id);
            return entity;
        }

        /// <summary>
        /// Xóa 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual async Task<SubscriptionEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            // This load is tracked (no AsNoTracking) so Remove can act on it. Both the application
            // and the id must match, otherwise the method throws.
            var exist = await _dbContext.Subscriptions.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);
            if (exist is null)
            {
                throw new ArgumentException(message: "SubscriptionNotFound");
            }

            _dbContext.Subscriptions.Remove(exist);
            await _dbContext.SaveChangesAsync();

            InvalidCache(id);
            return exist;
        }

        /// <summary>
        /// Xóa 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public virtual async Task<IEnumerable<SubscriptionEntity>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Ids that do not exist, or that belong to another application, are skipped silently.
            // An empty or unmatched id list removes nothing and returns an empty list.
            var exists = await _dbContext.Subscriptions.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();
            if (exists is null)
            {
                throw new ArgumentException(message: "SubscriptionNotFound");
            }

            _dbContext.Subscriptions.RemoveRange(exists);
            await _dbContext.SaveChangesAsync();

            // Cache keys are dropped only for the rows actually deleted.
            foreach (var item in exists)
            {
                InvalidCache(item.Id);
            }

            return exists;
        }

        #endregion

        private void InvalidCache(Guid id)
        {
            string cacheKey = BuildCacheKey(id);

            _cacheService.Remove(cacheKey);
        }

        /// <summary>
        /// For example, an id gives "Subscription-" followed by the Guid in its default hyphenated
        /// 36-character form.
        /// </summary>
        private string BuildCacheKey(Guid id)
        {
            return CachePrefix + id.ToString();
        }
        #region Private methods

        /// <summary>
        /// Returns an untracked, unexecuted query, so callers can add ordering or paging before it
        /// runs. Each criterion that is set adds one more Where, and all of them must hold.
        /// </summary>
        private IQueryable<SubscriptionEntity> BuildQuery(Guid applicationId, SubscriptionQueryModel queryModel)
        {
            var data = _dbContext.Subscriptions.AsNoTracking().Where(x => x.ApplicationId == applicationId);

            if (!string.IsNullOrEmpty(queryModel.CustomerCode))
            {
                // Both the column and the input are lower-cased, making this a case-insensitive
                // substring match. The same pattern applies to the six text filters that follow.
                data = data.Where(w => w.CustomerCode.ToLower().Contains(queryModel.CustomerCode.ToLower()));
            }

            if (!string.IsNullOrEmpty(queryModel.CustomerName))
            {
                data = data.Where(w => w.CustomerName.ToLower().Contains(queryModel.CustomerName.ToLower()));
            }

            if (!string.IsNullOrEmpty(queryModel.Code))
            {
                data = data.Where(w => w.Code.ToLower().Contains(queryModel.Code.ToLower()));
            }

            if (!string.IsNullOrEmpty(queryModel.Name))
            {
                data = data.Where(w => w.Name.ToLower().Contains(queryModel.Name.ToLower()));
            }

            if (!string.IsNullOrEmpty(queryModel.Number))
            {
                data = data.Where(w => w.Number.ToLower().Contains(queryModel.Number.ToLower()));
            }

            if (!string.IsNullOrEmpty(queryModel.Serial))
            {
                data = data.Where(w => w.Serial.ToLower().Contains(queryModel.Serial.ToLower()));
            }

            if (!string.IsNullOrEmpty(queryModel.Classify))
            {
                data = data.Where(w => w.Classify.ToLower().Contains(queryModel.Classify.ToLower()));
            }

            if (queryModel.Id.HasValue)
            {
                data = data.Where(w => w.Id == queryModel.Id.Value);
            }

            // A null or empty ListId adds no filter at all, rather than matching nothing.
            if (queryModel.ListId is not null && queryModel.ListId.Any())
            {
                data = data.Where(w => queryModel.ListId.Contains(w.Id));
            }

            if (queryModel.SubgroupId.HasValue)
            {
                data = data.Where(w => w.SubgroupId == queryModel.SubgroupId.Value);
            }

            if (queryModel.CustomerId.HasValue)
            {
                data = data.Where(w => w.CustomerId == queryModel.CustomerId.Value);
            }

            if (queryModel.ChargeTypeId.HasValue)
            {
                data = data.Where(w => w.ChargeTypeId == queryModel.ChargeTypeId.Value);
            }

            if (queryModel.MarketId.HasValue)
            {
                data = data.Where(w => w.MarketId == queryModel.MarketId.Value);
            }

            // Activity is judged only by EndDate, not by the IsActive column: true keeps rows with
            // no EndDate, false keeps rows that have one.
            if (queryModel.IsActive is not null)
            {
                // true là bth, false là đã xóa
                if (queryModel.IsActive is true)
                {
                    data = data.Where(w => w.EndDate == null);
                }
                else
                {
                    data = data.Where(w => w.EndDate != null);
                }
            }

            if (queryModel.ListTextSearch is not null && queryModel.ListTextSearch.Any())
            {
                // Starting from an always-false predicate and OR-ing one clause per term means a
                // row matches when any term appears in any of the five fields. Unlike the filters
                // above, only the term is lower-cased here, not the column.
                var predicate = PredicateBuilder.False<SubscriptionEntity>();
                foreach (var ts in queryModel.ListTextSearch)
                {
                    predicate = predicate.Or(x =>
                    x.Name.Contains(ts.ToLower())
                    || x.Description.Contains(ts.ToLower())
                    || x.Code.Contains(ts.ToLower())
                    || x.Number.Contains(ts.ToLower())
                    || x.Serial.Contains(ts.ToLower())
                    );
                }

                data = data.Where(predicate);
            }

            if (!string.IsNullOrEmpty(queryModel.FullTextSearch))
            {
                var ts = queryModel.FullTextSearch;
                // A single term checked against the same five fields. It is ANDed with every other
                // filter, including ListTextSearch when both are given.
                data = data.Where(x =>
                      x.Name.Contains(ts.ToLower())
                    || x.Description.Contains(ts.ToLower())
                    || x.Code.Contains(ts.ToLower())
                    || x.Number.Contains(ts.ToLower())
                    || x.Serial.Contains(ts.ToLower())
                );
            }
            return data;
        }

        /// <summary>
        /// Finds the subscription with exactly this number that is in force on invoiceDate, with
        /// both ends inclusive. A subscription whose EndDate equals invoiceDate still matches, and
        /// one with no EndDate is open-ended. With no ordering, if several periods overlap the
        /// date, whichever row the database returns first is used.
        /// </summary>
        public async Task<SubscriptionEntity?> FindByNumberAsync(Guid applicationId, string number, DateTime invoiceDate)
        {
            var exist = await _dbContext.Subscriptions.AsNoTracking()
                  .FirstOrDefaultAsync(x =>
                    (x.Number == number
                      && x.ApplicationId == applicationId
                      && x.StartDate <= invoiceDate
                      && (x.EndDate == null
                      || x.EndDate >= invoiceDate))
                  );
            return exist;
        }
        #endregion


    }
}
