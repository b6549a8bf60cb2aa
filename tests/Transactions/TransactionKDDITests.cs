/*
 * Runs the KDDI record service end to end. It saves one record tied to a live transaction and one
 * tied to a staging transaction, then checks free-text search, the default listing, the live and
 * staging detail joins, a patch, lookup by application and deletion. Later steps read what earlier
 * ones wrote, so the order of the calls matters.
 */
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Business.TransactionKDDI;
using GALREVAN.ZalroLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Transactions
{
    [Collection(nameof(Fixture))]
    public class TransactionKDDITests(Fixture fixture)
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this application id is new each run and the
        /// shared database holds no other rows under it.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        [Fact]
        public async Task Save_page_join_find_patch_and_delete_KDDI_records()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ITransactionKDDIServices>();
            var period = Guid.NewGuid();
            // One record points at a transaction, the other at a staging row.
            var transaction = await scope.ServiceProvider.GetRequiredService<ITransactionServices>()
                .SaveAsync(_app, new TransactionModel { TransactionId = Guid.NewGuid(), BillingPeriodId = period, MATB = "873100" }, _actor);
            var staging = await scope.ServiceProvider.GetRequiredService<ITransactionStagingServices>()
                .SaveAsync(_app, new TransactionModel { TransactionId = Guid.NewGuid(), BillingPeriodId = period, MATB = "873200" }, _actor);
            // The MATB values on the two transactions let the detail checks below tell which side
            // each joined record came from.
            var saved = (await service.SaveAsync(_app, new[]
            {
                new TransactionKDDIModel { TransactionId = transaction.TransactionId, BillingPeriodId = period, Row = 1, NAMEKDDI = "Ocean Star", NUMBER = "873100", Name = "A", Description = "call" },
                new TransactionKDDIModel { TransactionId = staging.TransactionId, BillingPeriodId = period, Row = 2, NAMEKDDI = "Sea Bird", NUMBER = "873200", Name = "B" },
            }, _actor)).ToList();
            var a = saved[0];

            // SearchTerm "ocean" finds only the record whose NAMEKDDI is "Ocean Star", so the term
            // matches without regard to case.
            Assert.Equal(a.Id, Assert.Single((await service.GetPageAsync(_app, new TransactionKDDIQueryModel { SearchTerm = "ocean" })).Content).Id);
            // An empty query with no Sort returns both records, listed Row 1 and then Row 2.
            Assert.Equal(new[] { 1, 2 }, (await service.GetPageAsync(_app, new TransactionKDDIQueryModel())).Content.Select(x => x.Row));
            // The live join leaves out the record tied to the staging row, so exactly one record
            // comes back, carrying MATB "873100".
            var details = Assert.Single((await service.GetPageDetailsAsync(_app, new TransactionKDDIQueryModel { BillingPeriodId = period, Sort = "Row" })).Content);
            Assert.Equal("873100", details.Transaction.MATB);
            // The staging join keeps only the staging-linked record. A "-" before the field name
            // is accepted as a sort key, though with a single result the order is not checked.
            var stagingDetails = Assert.Single((await service.GetPageDetailsStagingAsync(_app, new TransactionKDDIQueryModel { BillingPeriodId = period, Sort = "-Row" })).Content);
            Assert.Equal(("Sea Bird", "873200"), (stagingDetails.NAMEKDDI, stagingDetails.Transaction.MATB));

            // Description is blank, and the find below still shows "call", so a blank patch value
            // does not overwrite the stored one.
            await service.PatchUpdateAsync(_app, new TransactionKDDIPatchModel { Id = a.Id, Name = "A2", Description = " " }, _actor);
            var found = await service.FindAsync(_app, a.Id);
            Assert.Equal(("A2", "call", "Ocean Star"), (found.Name, found.Description, found.NAMEKDDI));
            Assert.Null(await service.FindAsync(Guid.NewGuid(), a.Id));

            await service.DeleteAsync(_app, a.Id);
            Assert.Null(await service.FindAsync(_app, a.Id));
            // A second delete of the same id throws ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, a.Id));
        }
    }
}
