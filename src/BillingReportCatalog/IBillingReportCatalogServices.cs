/*
 * Declares catalog lookups: listing the report items under an optional folder path, and reading
 * the parameters of the report at a given path.
 */
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingReportCatalog
{
    public interface IBillingReportCatalogServices
    {
        /// <summary>
        /// folderPath is nullable, so callers may pass null.
        /// </summary>
        Task<IEnumerable<ReportItem>> ListReportsAsync(string? folderPath);
        Task<IEnumerable<ReportParameter>> GetReportParametersAsync(string reportPath);
    }
}
