/*
 * Reads a month's transaction summary rows page by page and runs the stored procedure that
 * rebuilds them. GetPageAsync matches rows whose THANG equals the first day of the invoice month,
 * sorts them by MaHS descending then NHOM, and pages the result. CalculateAsync runs the ETL
 * procedure for a given invoice date, so callers run it first when they need fresh rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.Business.BillingReport;
using GALREVAN.ZalroLio.Business.OrderReconciliation;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionSummaries;

public sealed class TransactionSummariesRepository : ITransactionSummariesRepository
{
    private readonly ZalroLioDbContext _dbContext;

    public TransactionSummariesRepository(ICacheService cacheService,
        ZalroLioDbContext dbContext,
        IConfiguration configuration)
    {
        _dbContext = dbContext;
        string timeZoneId = configuration["TimeZoneId"];
        TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
    }

    public async Task<Pagination<TransactionSummariesEntity>> GetPageAsync(Guid applicationId, TransactionSummariesQueryModel queryModel)
    {
        // Missing paging values default to 20 rows per page and page 1.
        queryModel.PageSize ??= 20;
        queryModel.CurrentPage ??= 1;

        // Time and day are dropped so THANG is matched on the month's first day: the 17th of a
        // month becomes the 1st. InvoiceDate.Value throws if no date is given.
        var compareDate = new DateTime(queryModel.InvoiceDate.Value.Year, queryModel.InvoiceDate.Value.Month, 1);
        var query = _dbContext.TransactionSummariesEntity
            .AsNoTracking()
            .Where(x => x.THANG == compareDate)
            .OrderByDescending(x => x.MaHS)
            .ThenBy(x => x.NHOM);

        return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value);
    }

    public async Task CalculateAsync(DateTime invoiceDate, Guid applicationId, Guid actorId)
    {
        // 900 seconds is 15 minutes. The timeout stays on this context instance for any later
        // commands too.
        _dbContext.Database.SetCommandTimeout(900);
        // The {0} placeholder makes EF Core send invoiceDate as a SQL parameter.
        await _dbContext.Database.ExecuteSqlRawAsync(@"EXEC [dbo].[sp_ETLTransactionSummaries] {0}", invoiceDate);
    }
}
