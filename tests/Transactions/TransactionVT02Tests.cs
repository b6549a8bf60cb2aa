/*
 * Runs the VT02 row service end to end. It saves one row tied to a real transaction and one whose
 * TransactionId matches nothing, then checks update-on-resave, code search, the detail join, a
 * patch, lookup by application and deletion. Each step reads back what the earlier ones stored.
 */
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Business.TransactionVT02;
using GALREVAN.ZalroLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Transactions
{
    [Collection(nameof(Fixture))]
    public class TransactionVT02Tests(Fixture fixture)
    {
        /// <summary>
        /// A new instance is built for each test, so this application id is fresh and keeps the
        /// test's rows apart in the shared database.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        [Fact]
        public async Task Save_page_details_find_patch_and_delete_VT02_rows()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ITransactionVT02Services>();
            var period = Guid.NewGuid();
            var transaction = await scope.ServiceProvider.GetRequiredService<ITransactionServices>().SaveAsync(_app,
                new TransactionModel { TransactionId = Guid.NewGuid(), BillingPeriodId = period, Code = "870773001", LES = "VT02" }, _actor);
            // The second row's random TransactionId has no transaction behind it, which the detail
            // check below relies on.
            var saved = (await service.SaveAsync(_app, new[]
            {
                new TransactionVT02Model { TransactionId = transaction.TransactionId, BillingPeriodId = period, Row = 2, Code = "870773001", Name = "Vessel A", Description = "KH-1", Charges = 12.5m },
                new TransactionVT02Model { TransactionId = Guid.NewGuid(), BillingPeriodId = period, Row = 3, Code = "870773002", Name = "Vessel B" },
            }, _actor)).ToList();

            // An id already stored is updated, not added.
            saved[1].Name = "Vessel B2";
            await service.SaveAsync(_app, saved[1], _actor);
            // "773002" is only part of "870773002", so the code filter matches a part of the code
            // and leaves out the other row.
            var one = Assert.Single((await service.GetPageAsync(_app, new TransactionVT02QueryModel { Code = "773002" })).Content);
            Assert.Equal((saved[1].Id, "Vessel B2"), (one.Id, one.Name));
            // Joined to its transaction: a row whose transaction is missing drops out.
            var details = Assert.Single((await service.GetPageDetailsAsync(_app, new TransactionVT02QueryModel { BillingPeriodId = period, Sort = "Row" })).Content);
            Assert.Equal((saved[0].Id, "VT02"), (details.Id, details.Transaction.LES));

            // The blank Description and the unsent Charges stay as stored: the find shows "KH-1"
            // and 12.5.
            await service.PatchUpdateAsync(_app, new TransactionVT02PatchModel { Id = saved[0].Id, Name = "Vessel A2", Description = " " }, _actor);
            var found = await service.FindAsync(_app, saved[0].Id);
            Assert.Equal(("Vessel A2", "KH-1", 12.5m), (found.Name, found.Description, found.Charges));
            // Another application id cannot see this row.
            Assert.Null(await service.FindAsync(Guid.NewGuid(), saved[0].Id));

            await service.DeleteAsync(_app, saved[0].Id);
            Assert.Null(await service.FindAsync(_app, saved[0].Id));
            // Deleting an id that is already gone throws ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, saved[0].Id));
        }
    }
}
