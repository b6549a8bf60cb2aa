/*
 * Runs the database's report ETL procedure for one month through the injected, scoped DbContext.
 * The given date is reduced to its month's first and last day, formatted as yyyy-MM-dd strings and
 * passed as the two parameters of one raw EXEC command.
 */
using System;
using System.Threading.Tasks;
using GALREVAN.ZalroLio.DB;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.ZalroLio.ETLBusiness.ETLStatistics
{
    public class ETLStatisticsService : IETLStatisticsService
    {
        private readonly ZalroLioDbContext _dbContext;

        public ETLStatisticsService(ZalroLioDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// The procedure takes the month's first and last day, e.g. 2024-02-17 gives 2024-02-01 and
        /// 2024-02-29, as TransactionRepository.CalculateTransaction passes them.
        /// </summary>
        public async Task SaveETLTongHopCuoc_012015(DateTime month)
        {
            // Day and time of day are dropped, so any date of a month yields the same run.
            var thang = new DateTime(month.Year, month.Month, 1).ToString("yyyy-MM-dd");
            // Month start plus one month minus one day is the last day, e.g. 2023-12-05 gives
            // 2023-12-01, then 2024-01-01, then 2023-12-31.
            var thangKt = new DateTime(month.Year, month.Month, 1).AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd");
            // Sets the command timeout to 900 seconds because the whole procedure runs as one
            // command; the setting stays on this context instance.
            _dbContext.Database.SetCommandTimeout(15 * 60);
            // ExecuteSqlRawAsync turns {0} and {1} into DbParameters, so the date strings are sent
            // as parameters rather than as spliced text.
            await _dbContext.Database.ExecuteSqlRawAsync("EXEC Exec_all_ETL_procedure @Thang = {0}, @ThangKt = {1}", thang, thangKt);
        }
    }
}
