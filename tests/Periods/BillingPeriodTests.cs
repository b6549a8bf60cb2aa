/*
 * Exercises IBillingPeriodServices. Calculate builds a VT02 period from a file stored through
 * IFileService and queues its import job, and it refuses an unsupported type or an unknown period.
 * Saving, paging, finding and patching are checked with amounts converted by the unlock ledger of
 * the invoice month. Background results are read by polling through Jobs and the Find helper.
 */
using System.Text;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.ZalroLio.Business.BillingPeriod;
using GALREVAN.ZalroLio.Business.UnlockLedger;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Entities.UnlockLedger;
using GALREVAN.ZalroLio.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Periods
{
    [Collection(nameof(Fixture))]
    public class BillingPeriodTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        /// <summary>
        /// Resolves the service in a new scope on each call, so every poll by Jobs.Until reads the
        /// period again.
        /// </summary>
        private async Task<BillingPeriodModel> Find(Guid id)
        {
            using var scope = fixture.Scope();
            return await scope.ServiceProvider.GetRequiredService<IBillingPeriodServices>().FindAsync(_app, id);
        }

        [Fact]
        public async Task Calculate_stores_a_VT02_period_and_queues_its_import()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IBillingPeriodServices>();
            var content = Encoding.UTF8.GetBytes("VT02 usage of April");
            // The file must be stored first, so that Calculate can find it by FileId and hand its
            // path to the job.
            var file = await scope.ServiceProvider.GetRequiredService<IFileService>().CreateAsync(_app, new FileEntity { Code = "VT02-04", Name = "vt02.txt" },
                new FormFile(new MemoryStream(content), 0, content.Length, "file", "vt02.txt") { Headers = new HeaderDictionary(), ContentType = "text/plain" },
                new RequestUser { UserId = _actor });

            var period = await service.Calculate(_app, new BillingPeriodModel
            {
                ProductConfigType = ProductConfigTypeEnum.Vt02, Description = "VT02 April", FileId = file.Id, InvoiceDate = new DateTime(2025, 4, 15, 10, 30, 0)
            }, _actor);
            // The code is built from the invoice date, 2504 for April 2025 and 15/04/2025 in full,
            // and the name from Description.
            Assert.Equal(("VT020000 2504-15/04/2025", "VT02 April", BillingPeriodStatusEnum.Pending), (period.Code, period.Name, period.Status));
            // The period spans the whole invoice month, 1 to 30 April.
            Assert.Equal((new DateTime(2025, 4, 1), new DateTime(2025, 4, 30)), (period.StartDate.Value, period.EndDate.Value));

            // The job gets the stored file's path; its first step (deleting the period's old rows
            // with SqlParameters) is T-SQL, so on SQLite the period records the failure.
            var job = await Jobs.WaitFor(nameof(BillingPeriodServices.ProcessJobVT02), _app);
            // Args[1] is the full path: the storage root joined with the file's stored relative
            // path.
            Assert.Equal(Path.Combine(fixture.Provider.GetRequiredService<FileSettings>().StoragePath, file.FileMetadataObject.FilePath), job.Args[1]);
            var failed = await Jobs.Until(() => Find(period.Id), x => x.Status == BillingPeriodStatusEnum.ProcessingFail);
            Assert.Equal(BillingPeriodStatusEnum.ProcessingFail, failed.Status);
            Assert.Contains("SqlParameter", failed.Exception);

            // Without a file there is nothing to import: the period is completed at once.
            var empty = await service.Calculate(_app, new BillingPeriodModel { ProductConfigType = ProductConfigTypeEnum.Vt02, Name = "no file", InvoiceDate = new DateTime(2025, 5, 1) }, _actor);
            Assert.Equal(BillingPeriodStatusEnum.Completed, (await Find(empty.Id)).Status);
        }

        [Fact]
        public async Task Calculate_refuses_an_unsupported_type_and_a_missing_period()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IBillingPeriodServices>();
            // Only some product types can be calculated; ISM gets this message.
            var error = await Assert.ThrowsAsync<ArgumentException>(() => service.Calculate(_app, new BillingPeriodModel { ProductConfigType = ProductConfigTypeEnum.ISM }, _actor));
            Assert.Equal("PRODUCT_CONFIG_TYPE_NOT_SUPPORTED", error.Message);
            // The overload taking a period Id throws when no such period exists, while FindAsync
            // just returns null.
            await Assert.ThrowsAsync<FileNotFoundException>(() => service.Calculate(_app, Guid.NewGuid(), _actor));
            Assert.Null(await service.FindAsync(_app, Guid.NewGuid()));
        }

        [Fact]
        public async Task Save_page_find_patch_and_store_a_job_id()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IBillingPeriodServices>();
            var april = new DateTime(2025, 4, 1);
            await scope.ServiceProvider.GetRequiredService<IUnlockLedgerRepository>()
                .SaveAsync(_app, new UnlockLedgerEntitty { Month = april, Year = 2025, ExchangeRate = 2.5m, Lock = true }, new RequestUser { UserId = _actor });
            var saved = (await service.SaveAsync(_app, new[]
            {
                new BillingPeriodModel { Code = "INMC-04", Name = "InmC April", ProductConfigType = ProductConfigTypeEnum.InmC, InvoiceDate = april, AMOUNT = 100, AMOUNT_CALCULATE = 40 },
                new BillingPeriodModel { Code = "KDDI-03", Name = "KDDI March", ProductConfigType = ProductConfigTypeEnum.InmcDomain, InvoiceDate = april.AddMonths(-1) },
            }, _actor)).ToList();
            // A second period with an existing code is refused.
            await Assert.ThrowsAsync<ArgumentException>(() => service.SaveAsync(_app, new BillingPeriodModel { Code = "INMC-04", Name = "again" }, _actor));

            // The ledger of the invoice month gives the amounts in its exchange rate.
            var page = await service.GetPageAsync(_app, new BillingPeriodQueryModel { InvoiceDate = april, Year = 2025 });
            var one = Assert.Single(page.Content);
            Assert.Equal((saved[0].Id, 250d, 100d), (one.Id, one.Amount_Exchange, one.Amount_Exchange_Calculate));
            // Sorting by InvoiceDate puts March's KDDI-03 before April's INMC-04.
            Assert.Equal(new[] { "KDDI-03", "INMC-04" }, (await service.GetPageAsync(_app, new BillingPeriodQueryModel { Sort = "InvoiceDate" })).Content.Select(x => x.Code));
            // The lower-case search text still finds only the KDDI period.
            Assert.Equal(saved[1].Id, Assert.Single((await service.GetPageAsync(_app, new BillingPeriodQueryModel { ListTextSearch = new() { "kddi" } })).Content).Id);
            Assert.Equal(250d, (await service.FindAsync(_app, saved[0].Id)).Amount_Exchange);

            // A patch changes only what it sets.
            var patched = await service.PatchUpdateAsync(_app, new BillingPeriodPatchModel { Id = saved[0].Id, Status = BillingPeriodStatusEnum.Completed, Name = " ", InvoiceNumber = "INV-7" }, _actor);
            Assert.Equal((BillingPeriodStatusEnum.Completed, "InmC April", "INV-7"), (patched.Status.Value, patched.Name, patched.InvoiceNumber));
            // Takes the period Id first and the application third, unlike the other calls.
            await service.PatchJobId(saved[1].Id, "job-42", _app, _actor);
            var found = await service.FindAsync(_app, saved[1].Id);
            Assert.Equal(("job-42", "KDDI March"), (found.JobId, found.Name));
            // Reading again in a fresh call confirms the patch was saved.
            Assert.Equal("INV-7", (await service.FindAsync(_app, saved[0].Id)).InvoiceNumber);
        }
    }
}
