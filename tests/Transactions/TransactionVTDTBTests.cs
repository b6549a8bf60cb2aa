/*
 * Runs the VTDTB record service through its whole cycle. It stores two records in one billing
 * period against transactions of different kinds, then checks the unique-code rule, a case-blind
 * code search, a detail join limited to the VTDTB kind, a partial patch, lookup by application and
 * deletion. Each step depends on the records written before it.
 */
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Business.TransactionVTDTB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Transactions
{
    [Collection(nameof(Fixture))]
    public class TransactionVTDTBTests(Fixture fixture)
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each run stores its records under a fresh
        /// application id.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        [Fact]
        public async Task Save_page_join_find_patch_and_delete_VTDTB_records()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ITransactionVTDTBServices>();
            var transactions = scope.ServiceProvider.GetRequiredService<ITransactionServices>();
            var period = Guid.NewGuid();
            // The two transactions differ only in kind and MATB, so the detail query can show
            // which kind gets joined.
            var vtdtb = await transactions.SaveAsync(_app, new TransactionModel { TransactionId = Guid.NewGuid(), BillingPeriodId = period, TransactionType = ProductConfigTypeEnum.ETL_TT_VTDTB, MATB = "VT-1" }, _actor);
            var other = await transactions.SaveAsync(_app, new TransactionModel { TransactionId = Guid.NewGuid(), BillingPeriodId = period, TransactionType = ProductConfigTypeEnum.VT02, MATB = "VT-2" }, _actor);
            var saved = (await service.SaveAsync(_app, new[]
            {
                new TransactionVTDTBModel { TransactionId = vtdtb.TransactionId, BillingPeriodId = period, Code = "V1", Name = "A", Description = "line" },
                new TransactionVTDTBModel { TransactionId = other.TransactionId, BillingPeriodId = period, Code = "V2", Name = "B" },
            }, _actor)).ToList();
            var a = saved[0];
            // Codes and names are unique within the application.
            await Assert.ThrowsAsync<ArgumentException>(() => service.SaveAsync(_app, new TransactionVTDTBModel { Code = "V1" }, _actor));

            // Searching "v1" finds the record coded "V1", so the code filter ignores case.
            Assert.Equal(a.Id, Assert.Single((await service.GetPageAsync(_app, new TransactionVTDTBQueryModel { Code = "v1" })).Content).Id);
            // Only transactions of the VTDTB kind are joined, whatever kinds the caller asks for.
            var details = Assert.Single((await service.GetPageDetailsAsync(_app, new TransactionVTDTBQueryModel { BillingPeriodId = period, TransactionTypes = new() { ProductConfigTypeEnum.VT02 } })).Content);
            // The record pointing at the VT02 transaction is left out, though VT02 is the only
            // kind requested.
            Assert.Equal((a.Id, "VT-1"), (details.Id, details.Transaction.MATB));

            // Only Name is sent. The find shows Description and Code kept.
            await service.PatchUpdateAsync(_app, new TransactionVTDTBPatchModel { Id = a.Id, Name = "A2" }, _actor);
            var found = await service.FindAsync(_app, a.Id);
            Assert.Equal(("A2", "line", "V1"), (found.Name, found.Description, found.Code));
            // The same id under another application id gives null.
            Assert.Null(await service.FindAsync(Guid.NewGuid(), a.Id));

            await service.DeleteAsync(_app, a.Id);
            Assert.Null(await service.FindAsync(_app, a.Id));
            // A second delete of the same id throws ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, a.Id));
        }
    }
}
