/*
 * Tests the DNT transaction service through a scope taken from the shared fixture. A transaction
 * is saved first through the transaction service, then two DNT records for the same billing
 * period, only one of them pointing at that transaction's TransactionId. The test checks the plain
 * page filters, the details page that joins each record to its transaction, a patch and deletes.
 */
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Business.TransactionDNT;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Transactions
{
    [Collection(nameof(Fixture))]
    public class TransactionDNTTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        [Fact]
        public async Task Save_page_join_find_patch_and_delete_DNT_records()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ITransactionDNTServices>();
            var period = Guid.NewGuid();
            var transaction = await scope.ServiceProvider.GetRequiredService<ITransactionServices>()
                .SaveAsync(_app, new TransactionModel { TransactionId = Guid.NewGuid(), BillingPeriodId = period, MATB = "DNT-1" }, _actor);
            var a = await service.SaveAsync(_app, new TransactionDNTModel { TransactionId = transaction.TransactionId, BillingPeriodId = period, TransactionType = ProductConfigTypeEnum.Dnt, MATB = "DNT-1", MAKH = "KH01", Name = "A", Description = "fee" }, _actor);
            // Without a transaction of its own, the second record stays out of the joined page.
            await service.SaveAsync(_app, new TransactionDNTModel { TransactionId = Guid.NewGuid(), BillingPeriodId = period, TransactionType = ProductConfigTypeEnum.Inmqlt, MATB = "DNT-2", MAKH = "KH02", Name = "B" }, _actor);

            // SearchTerm "kh01" matches MAKH "KH01" of a without regard to case.
            Assert.Equal(a.Id, Assert.Single((await service.GetPageAsync(_app, new TransactionDNTQueryModel { SearchTerm = "kh01" })).Content).Id);
            // Filtering on TransactionType picks out the Inmqlt record even though it has no
            // stored transaction, so the plain page does no join.
            Assert.Equal("B", Assert.Single((await service.GetPageAsync(_app, new TransactionDNTQueryModel { TransactionType = ProductConfigTypeEnum.Inmqlt })).Content).Name);
            // Both records share the period, yet the details page returns only the one whose
            // TransactionId has a stored transaction, and it carries that transaction's MATB.
            var details = await service.GetPageDetailsAsync(_app, new TransactionDNTQueryModel { BillingPeriodId = period });
            Assert.Equal(1, details.TotalRecords);
            Assert.Equal((a.Id, "DNT-1"), (details.Content.Single().Id, details.Content.Single().Transaction.MATB));

            await service.PatchUpdateAsync(_app, new TransactionDNTPatchModel { Id = a.Id, Description = "fee 2" }, _actor);
            var found = await service.FindAsync(_app, a.Id);
            // Fields the patch leaves out keep their values; only Description changes.
            Assert.Equal(("A", "fee 2", "KH01"), (found.Name, found.Description, found.MAKH));
            // A lookup under another application gives null.
            Assert.Null(await service.FindAsync(Guid.NewGuid(), a.Id));

            await service.DeleteAsync(_app, a.Id);
            // A deleted record reads back as null, while deleting it again throws.
            Assert.Null(await service.FindAsync(_app, a.Id));
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, a.Id));
        }
    }
}
