/*
 * Covers the main transaction service and the services built on transaction rows: saving,
 * filtering, patching, totals, deletion, cascade to VT02 rows, tariff figures per subscriber,
 * calculation progress, the staging copy and the promotion and subscription groupings. Most tests
 * build their rows with the Row helper, so the expected totals come straight from its fixed
 * amounts, quantity and deductions.
 */
using GALREVAN.PIM.DB;
using GALREVAN.PIM.Entities;
using GALREVAN.ZalroLio.Business.Subscription;
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Business.TransactionGroupSubscription;
using GALREVAN.ZalroLio.Business.TransactionVT02;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Transactions
{
    [Collection(nameof(Fixture))]
    public class TransactionTests(Fixture fixture)
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test stores its rows under its own
        /// application id in the shared database.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();
        /// <summary>
        /// Every row made by Row falls in March 2025, the month the tariff and progress tests
        /// query.
        /// </summary>
        private static readonly DateTime Month = new(2025, 3, 1);

        /// <summary>
        /// Code, Name and MASP are all built from matb. Quantity is 2, the deduction GIAMTRU is 1,
        /// THANHTIEN and TRUOCTHUE both equal amount, and CONLAI is half of it. For example,
        /// Row("TB1", 10) gives CONLAI 5.
        /// </summary>
        private static TransactionModel Row(string matb, decimal amount, ProductConfigTypeEnum type = ProductConfigTypeEnum.INTER) => new()
        {
            Code = "C-" + matb, Name = "Call " + matb, MATB = matb, MASP = "SP-" + matb, MACS_KM = "KM1", TransactionType = type,
            THANG = Month, NAM = "2025", SOLUONG = 2, THANHTIEN = amount, TRUOCTHUE = amount, GIAMTRU = 1, CONLAI = amount / 2
        };

        [Fact]
        public async Task Save_page_find_patch_and_delete_transactions()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ITransactionServices>();
            var saved = (await service.SaveAsync(_app, new[] { Row("TB1", 10), Row("TB2", 20), Row("TB3", 30) }, _actor)).ToList();

            var page = await service.GetPageAsync(_app, new TransactionQueryModel { MATB = "TB2" });
            Assert.Equal(saved[1].Id, Assert.Single(page.Content).Id);
            // ListMATB takes a list of subscriber codes and returns the rows matching any of them,
            // two here.
            Assert.Equal(2, (await service.ListAllAsync(_app, new TransactionQueryModel { ListMATB = new() { "TB1", "TB3" } })).Count());

            saved[0].Description = "fixed";
            await service.SaveAsync(_app, saved[0], _actor);
            // The patch sends Name and IsSkipped only, and the find below still shows "fixed", so
            // the Description saved just before survives the patch.
            await service.PatchUpdateAsync(_app, new TransactionPatchModel { Id = saved[0].Id, Name = "Renamed", IsSkipped = true }, _actor);
            var found = await service.FindAsync(_app, saved[0].Id);
            Assert.Equal(("Renamed", "fixed", true), (found.Name, found.Description, found.IsSkipped));

            var total = await service.SummaryTotalAsync(_app, new TransactionQueryModel());
            // All three rows count, the skipped one included. The figures fit 60 in amounts less
            // three deductions of 1, which gives 57, and 3 rows of quantity 2, which gives 6.
            Assert.Equal((3, 57m, 6m), (total.Amount, total.Total, total.ToTalVolumn));

            // One delete call takes several ids at once.
            await service.DeleteAsync(_app, new[] { saved[1].Id, saved[2].Id });
            Assert.Equal(saved[0].Id, Assert.Single(await service.ListAllAsync(_app, new TransactionQueryModel())).Id);
        }

        [Fact]
        public async Task Deleting_a_VT02_transaction_removes_its_VT02_row()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ITransactionServices>();
            var vt02 = scope.ServiceProvider.GetRequiredService<ITransactionVT02Services>();
            // The Vt02 kind marks this transaction as the one a VT02 row hangs from.
            var transaction = await service.SaveAsync(_app, Row("TB9", 5, ProductConfigTypeEnum.Vt02), _actor);
            // The VT02 row reuses the transaction's Id, so the find after the delete looks it up
            // by that same id.
            await vt02.SaveAsync(_app, new TransactionVT02Model { Id = transaction.Id, TransactionId = transaction.TransactionId, Mobile = "0901" }, _actor);

            await service.DeleteAsync(_app, transaction.Id);

            Assert.Null(await vt02.FindAsync(_app, transaction.Id));
            Assert.Empty(await service.ListAllAsync(_app, new TransactionQueryModel()));
        }

        [Fact]
        public async Task Tariff_details_of_a_subscriber_and_their_page()
        {
            using var scope = fixture.Scope();
            var subscriptions = scope.ServiceProvider.GetRequiredService<ISubscriptionRepository>();
            var service = scope.ServiceProvider.GetRequiredService<ITransactionServices>();
            // Subscriptions are stored through the repository. Their Codes "TB1" and "TB2" equal
            // the MATB of the transactions saved below, and those transactions are the ones
            // counted for each subscriber.
            var sub = await subscriptions.SaveAsync(_app, new SubscriptionEntity { Code = "TB1", Name = "Ship A", Number = "0901", CustomerName = "Cty A" }, _actor);
            await subscriptions.SaveAsync(_app, new SubscriptionEntity { Code = "TB2", Name = "Ship B", Number = "0902" }, _actor);
            await service.SaveAsync(_app, new[] { Row("TB1", 10), Row("TB1", 20), Row("TB2", 7) }, _actor);

            var details = await service.FindTariffDetails(_app, sub.Id);
            // For TB1 this is 2 transactions, 10 + 20 = 30 in amount, 1 + 1 = 2 in deductions, and
            // the customer name taken from the subscription.
            Assert.Equal((2, 30m, 2m, "Cty A"), (details.GiaoDich, details.ThanhTien, details.GiamTru, details.CustomerName));

            var page = await service.GetViewTariffDetails(_app, new SubscriptionQueryModel { Month = Month, Sort = "Code" });
            // The monthly page gives one line per subscriber, sorted by Code: TB1 with 2
            // transactions and TB2 with 1.
            Assert.Equal(new[] { ("TB1", 2), ("TB2", 1) }, page.Content.Select(x => (x.Code, x.GiaoDich)));
        }

        [Fact]
        public async Task Calculation_progress_counts_the_rows_of_a_process()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ITransactionServices>();
            var processId = Guid.NewGuid();
            var rows = new[] { Row("TB1", 1), Row("TB2", 2), Row("TB3", 3) };
            // Only the first of the three rows is tagged with the process id.
            rows[0].ProcessId = processId;
            await service.SaveAsync(_app, rows, _actor);

            // The expected "1/3" matches the one tagged row against the three rows saved. The date
            // passed lies in March 2025, the month Row sets on every row.
            Assert.Equal("1/3", await service.GetCalculateTransaction(_app, processId, Month.AddDays(14)));
        }

        [Fact]
        public async Task Staging_transactions_save_page_find_patch_and_delete()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ITransactionStagingServices>();
            var saved = (await service.SaveAsync(_app, new[] { Row("TB1", 10), Row("TB2", 20) }, _actor)).ToList();

            Assert.Equal(saved[1].Id, Assert.Single((await service.GetPageAsync(_app, new TransactionQueryModel { MATB = "TB2" })).Content).Id);
            // Only Description is patched, and the find below still shows Name "Call TB1".
            await service.PatchUpdateAsync(_app, new TransactionPatchModel { Id = saved[0].Id, Description = "checked" }, _actor);
            Assert.Equal(("Call TB1", "checked"), ((await service.FindAsync(_app, saved[0].Id)).Name, (await service.FindAsync(_app, saved[0].Id)).Description));

            await service.DeleteAsync(_app, saved[0].Id);
            // One of the two staged rows is left after the delete.
            Assert.Equal(1, (await service.GetPageAsync(_app, new TransactionQueryModel())).TotalRecords);
        }

        [Fact]
        public async Task Transactions_grouped_by_promotion_and_by_subscription()
        {
            using var scope = fixture.Scope();
            // The group queries below take no application id, so the test keeps its rows apart by
            // a year far ahead and a month taken from _app. A hash remainder of -5 gives Abs 5, so
            // the month is June; the remainder runs from -11 to 11, so the month is always 1 to
            // 12.
            var month = new DateTime(2031, Math.Abs(_app.GetHashCode() % 12) + 1, 1);
            var rows = new[] { Row("TB1", 10), Row("TB1", 20), Row("TB2", 7) };
            foreach (var row in rows) row.THANG = month;
            // A product code built from _app gives this test its own promotion key, which the
            // product template below is matched on.
            foreach (var row in rows) row.MASP = "SP" + _app;
            await scope.ServiceProvider.GetRequiredService<ITransactionServices>().SaveAsync(_app, rows, _actor);
            var products = scope.ServiceProvider.GetRequiredService<PIMServiceDbContext>();
            // The template lives in the separate PIM context and must be saved there before the
            // promotion query can find its Name.
            products.ProductTemplates.Add(new ProductTemplate { Id = Guid.NewGuid(), DefaultCode = "SP" + _app, Name = "Goi cuoc" });
            await products.SaveChangesAsync();
            var service = scope.ServiceProvider.GetRequiredService<ITransactionGroupService>();
            var query = new TransactionGroupQueryModel { Month = month };

            var promotions = await service.GetTransactionGroupPromotion(query);
            // All three rows share one MASP, so there is a single promotion group, named after the
            // template.
            Assert.Equal("Goi cuoc", Assert.Single(promotions.Content).NAME);
            Assert.Single(await service.ListTransactionGroupPromotion(query));

            var bySubscription = await service.GetTransactionGroupSubscription(new TransactionGroupQueryModel { Month = month, Sort = "Code" });
            // TB1 sums 10 + 20 = 30 and, after two deductions of 1, 28. TB2 gives 7 and 6.
            Assert.Equal(new[] { ("TB1", 30m, 28m), ("TB2", 7m, 6m) }, bySubscription.Content.Select(x => (x.Code, x.TotalAmount.Value, x.Total.Value)));
            Assert.Single(await service.ListTransactionGroupSubscription(new TransactionGroupQueryModel { Month = month, MATB = "TB2" }));
            var summary = await service.SummaryTransactionGroupSubscription(query);
            // The whole month gives 30 + 7 = 37, CONLAI 5 + 10 + 3.5 = 18.5, and 37 less three
            // deductions = 34.
            Assert.Equal((37m, 18.5m, 34m), (summary.TotalAmount, summary.TotalLeft, summary.ToTal));
        }
    }
}
