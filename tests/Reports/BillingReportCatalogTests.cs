/*
 * Reads the report catalog that the fixture's report server holds, listing the reports under a
 * folder and reading one report's parameters. The expected paths, names and parameters are the
 * ones the fixture serves.
 */
using GALREVAN.ZalroLio.Business.BillingReportCatalog;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Reports
{
    [Collection(nameof(Fixture))]
    public class BillingReportCatalogTests(Fixture fixture)
    {
        [Fact]
        public async Task Lists_the_reports_of_a_folder_and_reads_a_reports_parameters()
        {
            using var scope = fixture.Scope();
            var catalog = scope.ServiceProvider.GetRequiredService<IBillingReportCatalogServices>();

            // Reports in subfolders count; the folders themselves do not.
            var billing = (await catalog.ListReportsAsync("/Billing")).OrderBy(x => x.Path).ToList();
            // Paths are sorted first so the assert does not depend on listing order; each Name is
            // the last segment of its path.
            Assert.Equal(new[] { "/Billing/Archive/Invoice2024", "/Billing/Invoice", "/Billing/Usage" }, billing.Select(x => x.Path));
            Assert.Equal(new[] { "Invoice2024", "Invoice", "Usage" }, billing.Select(x => x.Name));
            // A null folder lists all four reports, one more than the three under /Billing.
            Assert.Equal(4, (await catalog.ListReportsAsync(null)).Count());

            var parameters = await catalog.GetReportParametersAsync("/Billing/Invoice");
            Assert.Equal(new[] { ("CustomerCode", "String", "Customer code"), ("Month", "DateTime", "Billing month") },
                parameters.Select(x => (x.Name, x.Type, x.Prompt)));
            // A report with no parameters gives an empty list.
            Assert.Empty(await catalog.GetReportParametersAsync("/Billing/Archive/Invoice2024"));

            // A missing report and a missing folder both throw ApplicationException.
            await Assert.ThrowsAsync<ApplicationException>(() => catalog.GetReportParametersAsync("/Billing/Missing"));
            await Assert.ThrowsAsync<ApplicationException>(() => catalog.ListReportsAsync("/Missing"));
        }
    }
}
