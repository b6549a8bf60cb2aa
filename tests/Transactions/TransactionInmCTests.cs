/*
 * Runs the InmC row service end to end against the shared fixture. It saves one row tied to a live
 * transaction and one tied to a staging transaction, then checks update-on-resave, code search,
 * both detail joins, patching, lookup by application and deletion. Each step reads back what an
 * earlier step wrote, so the calls must stay in this order.
 */
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Business.TransactionInmC;
using GALREVAN.ZalroLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Transactions
{
    [Collection(nameof(Fixture))]
    public class TransactionInmCTests(Fixture fixture)
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every run gets a fresh application id and
        /// does not see rows another test stored in the shared database.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        [Fact]
        public async Task Save_page_details_find_patch_and_delete_InmC_rows()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ITransactionInmCServices>();
            var period = Guid.NewGuid();
            var transaction = await scope.ServiceProvider.GetRequiredService<ITransactionServices>().SaveAsync(_app,
                new TransactionModel { TransactionId = Guid.NewGuid(), BillingPeriodId = period, MSGREF = "live" }, _actor);
            var staged = await scope.ServiceProvider.GetRequiredService<ITransactionStagingServices>().SaveAsync(_app,
                new TransactionModel { TransactionId = Guid.NewGuid(), BillingPeriodId = period, MSGREF = "staged" }, _actor);
            // Both rows share one billing period, so the detail queries below can tell them apart
            // only by which side holds their TransactionId.
            var saved = (await service.SaveAsync(_app, new[]
            {
                new TransactionInmCModel { TransactionId = transaction.TransactionId, BillingPeriodId = period, Row = 2, Code = "492300001", Name = "Vessel A", Description = "KH-1", SChgUnits = 3 },
                new TransactionInmCModel { TransactionId = staged.TransactionId, BillingPeriodId = period, Row = 3, Code = "492300002", Name = "Vessel B" },
            }, _actor)).ToList();

            // An id already stored is updated, not added.
            saved[1].Name = "Vessel B2";
            await service.SaveAsync(_app, saved[1], _actor);
            // "300002" is only the tail of "492300002", so the code filter matches on a part of
            // the code and leaves out "492300001".
            var one = Assert.Single((await service.GetPageAsync(_app, new TransactionInmCQueryModel { Code = "300002" })).Content);
            Assert.Equal((saved[1].Id, "Vessel B2"), (one.Id, one.Name));
            // Each row joins only to the side (transactions or staging) that holds its TransactionId.
            var query = new TransactionInmCQueryModel { BillingPeriodId = period, Sort = "Row" };
            var details = Assert.Single((await service.GetPageDetailsAsync(_app, query)).Content);
            Assert.Equal((saved[0].Id, "live"), (details.Id, details.Transaction.MSGREF));
            details = Assert.Single((await service.GetPageDetailsStagingAsync(_app, query)).Content);
            Assert.Equal((saved[1].Id, "staged"), (details.Id, details.Transaction.MSGREF));

            // Description is blank here, yet the find below still shows "KH-1", so a blank patch
            // value leaves the stored text alone. SChgUnits is not sent and stays 3.
            await service.PatchUpdateAsync(_app, new TransactionInmCPatchModel { Id = saved[0].Id, Name = "Vessel A2", Description = " " }, _actor);
            var found = await service.FindAsync(_app, saved[0].Id);
            Assert.Equal(("Vessel A2", "KH-1", 3m), (found.Name, found.Description, found.SChgUnits));
            // The same row id under another application id gives null, so lookups are scoped by
            // application.
            Assert.Null(await service.FindAsync(Guid.NewGuid(), saved[0].Id));

            await service.DeleteAsync(_app, saved[0].Id);
            Assert.Null(await service.FindAsync(_app, saved[0].Id));
            // A second delete of an id that is already gone throws ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, saved[0].Id));
        }
    }
}
