/*
 * Service contract for transaction summaries: order creation and report generation, either for an
 * invoice date or for one order.
 */
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionSummaries
{
    public interface ITransactionSummariesServices
    {
        /// <summary>
        /// The patch model result is nullable.
        /// </summary>
        Task<BillingPeriodPatchModel?> CreateOrdersAsync(Guid applicationId, DateTime invoiceDate, Guid actorId);
        Task<string> GenerateReportAsync(Guid applicationId, DateTime invoiceDate, Guid actorId);
        Task<bool> GenerateReportByOrderAsync(Guid applicationId, Guid orderId, Guid actorId);
    }
}
