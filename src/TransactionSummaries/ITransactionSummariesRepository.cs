/*
 * Data access for transaction summaries: paged reads and a calculation run.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionSummaries
{
    public interface ITransactionSummariesRepository
    {

        Task<Pagination<TransactionSummariesEntity>> GetPageAsync(Guid applicationId, TransactionSummariesQueryModel queryModel);
        /// <summary>
        /// Takes the invoice date before the application id, unlike GetPageAsync.
        /// </summary>
        Task CalculateAsync(DateTime invoiceDate, Guid applicationId, Guid actorId);
      
    }
}
