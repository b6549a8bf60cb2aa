using GALREVAN.ZalroLio.Models;
using System.Linq;

namespace GALREVAN.ZalroLio.Business.TransactionGroupSubscription
{
    public partial class TransactionGroupRepostiory
    {
        /// <summary>
        /// One row per promotion and product of the filtered transactions.
        /// </summary>
        private IQueryable<TransactionGroupPromotionModel> BuildTransactionGroupPromotionQuery(TransactionGroupQueryModel queryModel)
        {
            return BuildTransactionGroupQuery(queryModel)
                .GroupBy(x => new { x.MACS_KM, x.MASP })
                .Select(g => new TransactionGroupPromotionModel
                {
                    MACS_KM = g.Key.MACS_KM,
                    MASP = g.Key.MASP
                });
        }

        /// <summary>
        /// One row per subscriber of the filtered transactions: the amount, what is left, and the
        /// total after reductions.
        /// </summary>
        private IQueryable<TransactionGroupSubscriptionModel> BuildTransactionGroupSubscriptionQuery(TransactionGroupQueryModel queryModel)
        {
            return BuildTransactionGroupQuery(queryModel)
                .GroupBy(x => x.MATB)
                .Select(g => new TransactionGroupSubscriptionModel
                {
                    Code = g.Key,
                    TotalAmount = g.Sum(x => x.THANHTIEN),
                    TotalLeft = g.Sum(x => x.CONLAI),
                    Total = g.Sum(x => x.TRUOCTHUE - x.GIAMTRU)
                });
        }
    }
}
