/*
 * Runs the InmQLT record service through its whole cycle. It stores two records in one billing
 * period against transactions of different kinds, then checks the unique-name rule, a case-blind
 * code search, a detail join limited to the InmQLT kind, a partial patch, lookup by application
 * and deletion. Each step relies on the records written before it.
 */
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Business.TransactionInmQLT;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Transactions
{
    [Collection(nameof(Fixture))]
    public class TransactionInmQLTTests(Fixture fixture)
    {
        /// <summary>
        /// A new instance is built for each test, so this application id is fresh every run and
        /// keeps the test's records apart in the shared database.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        [Fact]
        public async Task Save_page_join_find_patch_and_delete_InmQLT_records()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ITransactionInmQLTServices>();
            var transactions = scope.ServiceProvider.GetRequiredService<ITransactionServices>();
            var period = Guid.NewGuid();
            // The two transactions differ only in kind and MATB, which lets the detail query below
            // show which kind is joined.
            var qlt = await transactions.SaveAsync(_app, new TransactionModel { TransactionId = Guid.NewGuid(), BillingPeriodId = period, TransactionType = ProductConfigTypeEnum.TransactionInmQLT, MATB = "QLT-1" }, _actor);
            var other = await transactions.SaveAsync(_app, new TransactionModel { TransactionId = Guid.NewGuid(), BillingPeriodId = period, TransactionType = ProductConfigTypeEnum.VT02, MATB = "QLT-2" }, _actor);
            var saved = (await service.SaveAsync(_app, new[]
            {
                new TransactionInmQLTModel { TransactionId = qlt.TransactionId, BillingPeriodId = period, Code = "Q1", Name = "A", Description = "line" },
                new TransactionInmQLTModel { TransactionId = other.TransactionId, BillingPeriodId = period, Code = "Q2", Name = "B" },
            }, _actor)).ToList();
            var a = saved[0];
            // A name already stored is refused, even with a new code.
            await Assert.ThrowsAsync<ArgumentException>(() => service.SaveAsync(_app, new TransactionInmQLTModel { Code = "Q3", Name = "B" }, _actor));

            // Searching "q1" finds the record coded "Q1", so the code filter ignores case.
            Assert.Equal(a.Id, Assert.Single((await service.GetPageAsync(_app, new TransactionInmQLTQueryModel { Code = "q1" })).Content).Id);
            // Only transactions of the InmQLT kind are joined, whatever kinds the caller asks for.
            var details = Assert.Single((await service.GetPageDetailsAsync(_app, new TransactionInmQLTQueryModel { BillingPeriodId = period, TransactionTypes = new() { ProductConfigTypeEnum.VT02 } })).Content);
            // The record that points at the VT02 transaction is absent, even though VT02 was the
            // only kind the query asked for.
            Assert.Equal((a.Id, "QLT-1"), (details.Id, details.Transaction.MATB));

            // Only Name is sent. The find below shows Description and Code kept as saved.
            await service.PatchUpdateAsync(_app, new TransactionInmQLTPatchModel { Id = a.Id, Name = "A2" }, _actor);
            var found = await service.FindAsync(_app, a.Id);
            Assert.Equal(("A2", "line", "Q1"), (found.Name, found.Description, found.Code));
            // The same id under another application id gives null.
            Assert.Null(await service.FindAsync(Guid.NewGuid(), a.Id));

            await service.DeleteAsync(_app, a.Id);
            Assert.Null(await service.FindAsync(_app, a.Id));
            // Deleting an id that is already gone throws ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, a.Id));
        }
    }
}
