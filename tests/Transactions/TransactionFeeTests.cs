/*
 * Tests the transaction fee service through a scope taken from the shared fixture. One transaction
 * is stored first. Then three fees are saved, and only a has both that transaction's id and its
 * billing period. The test checks search and paging, the joined details page, a full save followed
 * by a patch, and deletes.
 */
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Business.TransactionFee;
using GALREVAN.ZalroLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Transactions
{
    [Collection(nameof(Fixture))]
    public class TransactionFeeTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        [Fact]
        public async Task Save_page_join_find_patch_and_delete_transaction_fees()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ITransactionFeeServices>();
            var period = Guid.NewGuid();
            var transaction = await scope.ServiceProvider.GetRequiredService<ITransactionServices>()
                .SaveAsync(_app, new TransactionModel { TransactionId = Guid.NewGuid(), BillingPeriodId = period, MATB = "FEE-1", DONGIA = 120 }, _actor);
            var a = await service.SaveAsync(_app, new TransactionFeeModel { TransactionId = transaction.TransactionId, BillingPeriodId = period, SOTB = "873100", Name = "A", Description = "monthly" }, _actor);
            await service.SaveAsync(_app, new TransactionFeeModel { TransactionId = Guid.NewGuid(), BillingPeriodId = period, SOTB = "873200", Name = "B" }, _actor);
            // c points at the stored transaction but lies in another billing period.
            await service.SaveAsync(_app, new TransactionFeeModel { TransactionId = transaction.TransactionId, BillingPeriodId = Guid.NewGuid(), SOTB = "873300", Name = "C" }, _actor);

            // "3100" is a fragment of a's SOTB 873100 only, since b holds 873200 and c 873300.
            Assert.Equal(a.Id, Assert.Single((await service.GetPageAsync(_app, new TransactionFeeQueryModel { SearchTerm = "3100" })).Content).Id);
            // With no filter, the plain page counts all three fees, the one without a stored
            // transaction included.
            Assert.Equal(3, (await service.GetPageAsync(_app, new TransactionFeeQueryModel())).TotalRecords);
            // The details page for the period drops b, whose transaction was never stored, and c,
            // which lies in another period. a carries its transaction's DONGIA of 120.
            var details = Assert.Single((await service.GetPageDetailsAsync(_app, new TransactionFeeQueryModel { BillingPeriodId = period })).Content);
            Assert.Equal((a.Id, 120m), (details.Id, details.Transaction.DONGIA));

            // Saving a known id updates the row.
            a.SOTB = "873101";
            await service.SaveAsync(_app, a, _actor);
            // The patch's empty Description is ignored, so "monthly" stays, while Name becomes A2.
            await service.PatchUpdateAsync(_app, new TransactionFeePatchModel { Id = a.Id, Name = "A2", Description = "" }, _actor);
            var found = await service.FindAsync(_app, a.Id);
            // The SOTB from the full save before the patch survives the patch.
            Assert.Equal(("A2", "monthly", "873101"), (found.Name, found.Description, found.SOTB));
            Assert.Null(await service.FindAsync(Guid.NewGuid(), a.Id));

            await service.DeleteAsync(_app, a.Id);
            Assert.Null(await service.FindAsync(_app, a.Id));
            // Deleting an id that is already gone throws ArgumentException, while FindAsync just
            // returns null.
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, a.Id));
        }
    }
}
