/*
 * Tests the two log services, one for subscriptions and one for subscription fees, through scopes
 * taken from the shared fixture. Each test saves one log, then a batch holding that log again plus
 * two new ones. It checks the batch result, paged and listed filters, and FindAsync. Here
 * FindAsync takes only the id, with no application id, and throws for an id it doesn't know.
 */
using GALREVAN.ZalroLio.Business.SubscriptionFeeLog;
using GALREVAN.ZalroLio.Business.SubscriptionLog;
using GALREVAN.ZalroLio.Entities.Model.Logs;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Subscriptions
{
    [Collection(nameof(Fixture))]
    public class SubscriptionLogTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        [Fact]
        public async Task Save_page_list_and_find_subscription_logs()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ISubscriptionLogsService>();
            var subscription = Guid.NewGuid();
            var first = await service.SaveAsync(_app, new SubscriptionLogsModel { SubscriptionId = subscription, Code = "sub-a", Number = "870773001", Version = 1 }, _actor);
            // A new log gets a non-empty id from SaveAsync.
            Assert.NotEqual(Guid.Empty, first.Id);

            // Several at once: an id already stored is updated, an empty one is added.
            first.Version = 5;
            var saved = (await service.SaveAsync(_app, new[] { first, new SubscriptionLogsModel { SubscriptionId = subscription, Code = "sub-a", Number = "870773001", Version = 2 },
                new SubscriptionLogsModel { SubscriptionId = Guid.NewGuid(), Code = "sub-b", MaKT = "KT-9" } }, _actor)).ToList();
            Assert.Equal(3, saved.Count);
            // The first entry of the batch result is the updated log, with its id unchanged.
            Assert.Equal(first.Id, saved[0].Id);

            var page = await service.GetPageAsync(_app, new SubscriptionLogsQueryModel { SubscriptionId = subscription, Sort = "Version" });
            // For this subscription there are now two rows: the updated one at Version 5 and the
            // new one at Version 2. Sorted by Version they read 2 and then 5, so the update added
            // no third row.
            Assert.Equal(new int?[] { 2, 5 }, page.Content.Select(x => x.Version));
            Assert.Equal("sub-b", Assert.Single(await service.ListAllAsync(_app, new SubscriptionLogsQueryModel { ListTextSearch = new() { "kt-9" } })).Code);
            // The Number filter matches a fragment of the stored number: both logs of the
            // subscription hold it, and sub-b has no number.
            Assert.Equal(2, (await service.ListAllAsync(_app, new SubscriptionLogsQueryModel { Number = "0773001" })).Count());
            Assert.Equal(5, (await service.FindAsync(first.Id)).Version);
            await Assert.ThrowsAsync<ArgumentException>(() => service.FindAsync(Guid.NewGuid()));
        }

        [Fact]
        public async Task Save_page_list_and_find_subscription_fee_logs()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ISubscriptionFeeLogsService>();
            var fee = Guid.NewGuid();
            var first = await service.SaveAsync(_app, new SubscriptionFeeLogsModel { SubscriptionFeeId = fee, Code = "fee-a", Name = "monthly", Version = 1 }, _actor);

            first.Name = "monthly fee";
            // The batch holds the updated first log, a second log for the same fee, and a log for
            // another fee.
            var saved = (await service.SaveAsync(_app, new[] { first, new SubscriptionFeeLogsModel { SubscriptionFeeId = fee, Code = "fee-a", Version = 2 },
                new SubscriptionFeeLogsModel { SubscriptionFeeId = Guid.NewGuid(), Code = "fee-b", SubscriptionName = "Vessel B" } }, _actor)).ToList();
            Assert.Equal(3, saved.Count);

            Assert.Equal(2, (await service.GetPageAsync(_app, new SubscriptionFeeLogsQueryModel { SubscriptionFeeId = fee })).TotalRecords);
            // FullTextSearch matches "vessel" inside SubscriptionName, and only fee-b has one.
            Assert.Equal("fee-b", Assert.Single(await service.ListAllAsync(_app, new SubscriptionFeeLogsQueryModel { FullTextSearch = "vessel" })).Code);
            // An ApplicationId set on the query model that differs from the stored one gives an
            // empty list.
            Assert.Empty(await service.ListAllAsync(_app, new SubscriptionFeeLogsQueryModel { ApplicationId = Guid.NewGuid() }));
            // The new name from the batch is stored on the existing row.
            Assert.Equal("monthly fee", (await service.FindAsync(first.Id)).Name);
            await Assert.ThrowsAsync<ArgumentException>(() => service.FindAsync(Guid.NewGuid()));
        }
    }
}
