using System;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.ETLBusiness.ETLStatistics
{
    /// <summary>
    /// Builds the statistics that the reports read.
    /// </summary>
    public interface IETLStatisticsService
    {
        /// <summary>
        /// Runs the report ETL for the month of the given date.
        /// </summary>
        Task SaveETLTongHopCuoc_012015(DateTime month);
    }
}
