/*
 * Reads billing promotion apply items for one application through Entity Framework Core, without
 * change tracking. BuildQuery turns a query model into a filtered IQueryable. ListAllAsync loads
 * every matching row, and GetPageAsync sorts the rows and passes them to the framework paging
 * helper. FindAsync looks up a single row by id. Every read is limited to the given applicationId.
 */
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingPromotionApplyItem
{
    public sealed class BillingPromotionApplyItemRepository : IBillingPromotionApplyItemRepository
    {
        private readonly ZalroLioDbContext _dbContext;

        public BillingPromotionApplyItemRepository(ZalroLioDbContext dbContext,
                                              ICacheService cacheService,
                                              IConfiguration configuration)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Filters combine with AND: a row must belong to applicationId and pass each search,
        /// id-list and application filter that is set, while null or empty criteria are skipped.
        /// </summary>
        private IQueryable<BillingPromotionApplyItemEntity> BuildQuery(Guid applicationId, BillingPromotionApplyItemQueryModel queryModel)
        {
            var query = _dbContext.BillingPromotionApplyItemEntity.AsNoTracking()
                                  .Where(x => x.ApplicationId == applicationId);

            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                // The term and each column are lowercased so the substring match ignores case,
                // e.g. "ab" matches a ProductCode of "XABY".
                var searchTerm = queryModel.FullTextSearch.ToLower();
                query = query.Where(x =>
                    x.ProductCode.ToLower().Contains(searchTerm) ||
                    x.CustomerCode.ToLower().Contains(searchTerm) ||
                    x.SubscriptionCode.ToLower().Contains(searchTerm)
                );
            }

            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                // Terms are ORed: a row passes if any term appears in any of the three codes, so
                // ["a","b"] keeps rows containing either.
                var predicate = PredicateBuilder.New<BillingPromotionApplyItemEntity>();
                foreach (var lts in queryModel.ListTextSearch)
                {
                    predicate.Or(t =>
                        t.ProductCode.ToLower().Contains(lts.ToLower()) ||
                        t.CustomerCode.ToLower().Contains(lts.ToLower()) ||
                        t.SubscriptionCode.ToLower().Contains(lts.ToLower())
                    );
                }
                query = query.Where(predicate);
            }

            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                query = query.Where(x => queryModel.ListId.Contains(x.Id));
            }
            // This applies on top of the applicationId filter, so a different value here returns
            // no rows.
            if (queryModel.ApplicationId != null)
            {
                query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
            }
            return query;
        }


        private BillingPromotionApplyItemEntity PatchMapping(BillingPromotionApplyItemPatchModel item, BillingPromotionApplyItemEntity entity)
        {
            return entity;
        }

        public async Task<IEnumerable<BillingPromotionApplyItemEntity>> ListAllAsync(Guid applicationId, BillingPromotionApplyItemQueryModel queryModel)
        {
            var query = BuildQuery(applicationId, queryModel);
            return await query.ToListAsync();
        }


        public async Task<Pagination<BillingPromotionApplyItemEntity>> GetPageAsync(Guid applicationId, BillingPromotionApplyItemQueryModel queryModel)
        {
            // Defaults are written back into the caller's model, so with both unset the first page
            // of 20 rows is read.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;
            var query = BuildQuery(applicationId, queryModel);
            var sort = string.Empty;
            // With no sort or "-LastModifiedOnDate", rows are ordered by SubscriptionCode
            // descending and an empty sort string is passed on; any other value goes to
            // GetPagedAsync unchanged.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.SubscriptionCode);
            }
            else
            {
                sort = queryModel.Sort;
            }
            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sort);
        }

        public async Task<BillingPromotionApplyItemEntity> FindAsync(Guid applicationId, Guid id)
        {
            // Returns null when no row has both this id and applicationId.
            return await _dbContext.BillingPromotionApplyItemEntity.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId);
        }
    }
}
