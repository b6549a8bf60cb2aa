/*
 * Reads transaction records through Entity Framework, filters and orders them, and returns them as
 * pages or full lists of promotion or subscription models. Promotion reads run the query builder,
 * then BuildSortQuery, then the paging or list call, then MapProductNamesAsync, which fills
 * product names into the returned items in place. Subscription reads apply their own default order
 * and look up no product names. The summary sums totals over every filtered row in memory. Both
 * database contexts are injected together and kept for the repository's lifetime.
 */
using LinqKit;
using Microsoft.EntityFrameworkCore;
using GALREVAN.FileManagementService.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.PIM.DB;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Models;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.TransactionGroupSubscription
{
    public partial class TransactionGroupRepostiory : ITransactionGroupRepostiory
    {
        private readonly ZalroLioDbContext _dbContext;
        /// <summary>
        /// Separate product database context, used here only to look up product names by code.
        /// </summary>
        private readonly PIMServiceDbContext _productDbContext;

        public TransactionGroupRepostiory(ZalroLioDbContext dbContext, PIMServiceDbContext productDbContext)
        {
            _dbContext = dbContext;
            _productDbContext = productDbContext;
        }

        /// <summary>
        /// An empty sort or the "-LastModifiedOnDate" default orders rows by MACS_KM descending.
        /// Any other sort string leaves the query unordered here, and callers still pass that
        /// string on to the paging call.
        /// </summary>
        private IQueryable<TransactionGroupPromotionModel> BuildSortQuery(IQueryable<TransactionGroupPromotionModel> query, string? sort)
        {
            if (string.IsNullOrWhiteSpace(sort) || sort.Equals("-LastModifiedOnDate"))
            {
                return query.OrderByDescending(x => x.MACS_KM);
            }
            return query;
        }

        private IQueryable<GALREVAN.ZalroLio.Entities.TransactionEntity> BuildTransactionGroupQuery(TransactionGroupQueryModel queryModel)
        {
            // Keeps only rows whose IsSkipped is not true. Each later filter is added only when
            // its field is set, so an empty query model returns every such row.
            var query = _dbContext.TransactionEntity.AsQueryable().Where(x => x.IsSkipped != true);

            if (queryModel.Month.HasValue)
                query = query.Where(x => x.THANG == queryModel.Month.Value);

            if (!string.IsNullOrEmpty(queryModel.MaKT))
                query = query.Where(x => x.MAKT.Contains(queryModel.MaKT) || x.MAKT_CU.Contains(queryModel.MaKT));

            if (!string.IsNullOrEmpty(queryModel.MAKH))
                query = query.Where(x => x.MAKH.Contains(queryModel.MAKH));

            if (!string.IsNullOrEmpty(queryModel.MATB))
                query = query.Where(x => x.MATB == queryModel.MATB);

            return query;
        }

        private async Task MapProductNamesAsync(IEnumerable<TransactionGroupPromotionModel> transactions)
        {
            if (transactions == null)
                return;

            // Distinct non-null codes keep the lookup to one query. For example, codes A, A, null,
            // B become [A, B].
            var maspList = transactions
                .Where(x => x.MASP != null)
                .Select(x => x.MASP!)
                .Distinct()
                .ToList();

            if (!maspList.Any())
                return;

            // Contains becomes an IN filter. If a DefaultCode appears twice in ProductTemplates,
            // ToDictionaryAsync throws on the duplicate key.
            var products = await _productDbContext.ProductTemplates
                .Where(x => maspList.Contains(x.DefaultCode))
                .ToDictionaryAsync(x => x.DefaultCode, x => x.Name);

            foreach (var item in transactions)
            {
                // Items with no code, or with no matching product, keep their existing NAME.
                if (item.MASP != null && products.TryGetValue(item.MASP, out var productName))
                {
                    item.NAME = productName;
                }
            }
        }

        public async Task<Pagination<TransactionGroupPromotionModel>> GetTransactionGroupPromotion(TransactionGroupQueryModel queryModel)
        {
            var query = BuildTransactionGroupPromotionQuery(queryModel);
            query = BuildSortQuery(query, queryModel.Sort);

            // CurrentPage and PageSize must be set, because reading .Value on an empty nullable
            // throws InvalidOperationException.
            var skip = queryModel.CurrentPage.Value;
            var take = queryModel.PageSize.Value;
            var result = await query.GetPagedAsync(skip, take, queryModel.Sort);
            
            var transactions = result.Content;
            // Names are looked up only for the rows on this page and written into result.Content
            // in place, so the returned page carries them.
            await MapProductNamesAsync(transactions);

            return result;
        }

        public async Task<IEnumerable<TransactionGroupPromotionModel>> ListTransactionGroupPromotion(TransactionGroupQueryModel queryModel)
        {
            var query = BuildTransactionGroupPromotionQuery(queryModel);
            query = BuildSortQuery(query, queryModel.Sort);

            // The count runs as its own query and is passed as the size, so ListAllAsync is asked
            // for as many rows as the filter matches.
            var total = await query.CountAsync();
            var result = await query.ListAllAsync(queryModel.CurrentPage.Value, total, queryModel.Sort);
            
            var transactions = result;
            await MapProductNamesAsync(transactions);

            return result;
        }

        public async Task<Pagination<TransactionGroupSubscriptionModel>> GetTransactionGroupSubscription(TransactionGroupQueryModel queryModel)
        {
            var query = BuildTransactionGroupSubscriptionQuery(queryModel);

            var sort = string.Empty;
            // Uses the same default test as BuildSortQuery but orders by Code descending. Other
            // sort strings are left to the paging call through queryModel.Sort.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.Code);
            }
            else
            {
                sort = queryModel.Sort;
            }

            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, queryModel.Sort);
        }

        public async Task<IEnumerable<TransactionGroupSubscriptionModel>> ListTransactionGroupSubscription(TransactionGroupQueryModel queryModel)
        {
            var query = BuildTransactionGroupSubscriptionQuery(queryModel);

            var sort = string.Empty;
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.Code);
            }
            else
            {
                sort = queryModel.Sort;
            }

            var total = await query.CountAsync();
            return await query.ListAllAsync(queryModel.CurrentPage.Value, total, queryModel.Sort);
        }

        public async Task<SummaryTransactionGroupModel> SummaryTransactionGroupSubscription(TransactionGroupQueryModel queryModel)
        {
            // Loads every filtered row rather than one page. An empty result sums to zero, and a
            // row with a null TotalAmount, TotalLeft or Total throws on .Value. For example,
            // TotalAmount values 100 and 50 give 150.
            var listTrans = await BuildTransactionGroupSubscriptionQuery(queryModel).ToListAsync();
            return new SummaryTransactionGroupModel()
            {
                TotalAmount = listTrans.Sum(x => x.TotalAmount.Value),
                TotalLeft = listTrans.Sum(x => x.TotalLeft.Value),
                ToTal = listTrans.Sum(x => x.Total.Value),
            };
        }
    }
}
