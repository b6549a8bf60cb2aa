/*
 * Runs the Singtel row service end to end. It saves one row tied to a real transaction and one
 * whose TransactionId matches nothing, then checks update-on-resave, code search, the detail join,
 * a patch, lookup by application and deletion. Each step relies on what the earlier ones stored.
 */
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Business.TransactionSingtel;
using GALREVAN.ZalroLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Transactions
{
    [Collection(nameof(Fixture))]
    public class TransactionSingtelTests(Fixture fixture)
    {
        /// <summary>
        /// A new instance is built for each test, so the application id is fresh and isolates this
        /// run's rows.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        [Fact]
        public async Task Save_page_details_find_patch_and_delete_Singtel_rows()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ITransactionSingtelServices>();
            var period = Guid.NewGuid();
            var transaction = await scope.ServiceProvider.GetRequiredService<ITransactionServices>().SaveAsync(_app,
                new TransactionModel { TransactionId = Guid.NewGuid(), BillingPeriodId = period, Code = "870773001", LES = "SINGTEL" }, _actor);
            // The second row gets a random TransactionId with no transaction behind it, which is
            // what the detail check below depends on.
            var saved = (await service.SaveAsync(_app, new[]
            {
                new TransactionSingtelModel { TransactionId = transaction.TransactionId, BillingPeriodId = period, Row = 2, Code = "870773001", Name = "Vessel A", Description = "KH-1", Amount = 12.5m },
                new TransactionSingtelModel { TransactionId = Guid.NewGuid(), BillingPeriodId = period, Row = 3, Code = "870773002", Name = "Vessel B" },
            }, _actor)).ToList();

            // An id already stored is updated, not added.
            saved[1].Name = "Vessel B2";
            await service.SaveAsync(_app, saved[1], _actor);
            // "773002" is only part of "870773002", so the code filter matches a part of the code
            // and skips "870773001".
            var one = Assert.Single((await service.GetPageAsync(_app, new TransactionSingtelQueryModel { Code = "773002" })).Content);
            Assert.Equal((saved[1].Id, "Vessel B2"), (one.Id, one.Name));
            // Joined to its transaction: a row whose transaction is missing drops out.
            var details = Assert.Single((await service.GetPageDetailsAsync(_app, new TransactionSingtelQueryModel { BillingPeriodId = period, Sort = "Row" })).Content);
            Assert.Equal((saved[0].Id, "SINGTEL"), (details.Id, details.Transaction.LES));

            // The blank Description and the missing Amount are both left as stored: the find below
            // shows "KH-1" and 12.5.
            await service.PatchUpdateAsync(_app, new TransactionSingtelPatchModel { Id = saved[0].Id, Name = "Vessel A2", Description = " " }, _actor);
            var found = await service.FindAsync(_app, saved[0].Id);
            Assert.Equal(("Vessel A2", "KH-1", 12.5m), (found.Name, found.Description, found.Amount));
            // Another application id cannot see this row.
            Assert.Null(await service.FindAsync(Guid.NewGuid(), saved[0].Id));

            await service.DeleteAsync(_app, saved[0].Id);
            Assert.Null(await service.FindAsync(_app, saved[0].Id));
            // Deleting an id that is already gone throws ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, saved[0].Id));
        }
    }
}
