/*
 * Tests the subscription fee service and the fee extensions service through scopes taken from the
 * shared fixture. Each test saves a few records under its own random application id and reads them
 * back by id and through GetPageAsync and ListAllAsync filters. It then updates one record by
 * saving the fetched model again and deletes the records singly and in bulk. One test checks a
 * side effect of saving a fee: a log row appears only later, written by a queued job, so it is
 * read by polling with SubscriptionTests.WaitFor.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.ZalroLio.Business.SubscriptionFee;
using GALREVAN.ZalroLio.Business.SubscriptionFeeExtensions;
using GALREVAN.ZalroLio.Models.Subscription;
using GALREVAN.ZalroLio.Models.SubscriptionFeeExtensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Subscriptions
{
    [Collection(nameof(Fixture))]
    public class SubscriptionFeeTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly RequestUser _actor = new() { UserId = Guid.NewGuid() };

        [Fact]
        public async Task Save_find_page_list_and_delete_subscription_fees()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ISubscriptionFeeService>();
            var subscription = Guid.NewGuid();
            // a carries one metadata value; b and c share none of its Status, Type or metadata.
            var a = await service.SaveAsync(_app, new SubscriptionFeeBaseModel { Code = "fee-a", Name = "monthly", SubscriptionId = subscription, Status = 1, Type = 2,
                MetadataObjs = new() { new MetadataValue(Guid.NewGuid(), "Plan", "gold") } }, _actor);
            var b = await service.SaveAsync(_app, new SubscriptionFeeBaseModel { Code = "fee-b", Name = "yearly", SubscriptionId = subscription, Status = 0 }, _actor);
            var c = await service.SaveAsync(_app, new SubscriptionFeeBaseModel { Code = "fee-c", Name = "setup", SubscriptionId = Guid.NewGuid() }, _actor);

            var found = await service.FindAsync(_app, a.Id);
            // The metadata saved with the fee comes back on FindAsync, its value exposed as
            // FieldValues.
            Assert.Equal(("monthly", "gold"), (found.Name, Assert.Single(found.MetadataObjs).FieldValues));
            // An existing id under another application finds nothing, because lookups are scoped
            // by application.
            Assert.Null(await service.FindAsync(Guid.NewGuid(), b.Id));

            // Two of the three fees share the subscription id; c has a subscription of its own.
            Assert.Equal(2, (await service.GetPageAsync(_app, new SubscriptionFeeQueryModel { SubscriptionId = subscription })).TotalRecords);
            Assert.Equal(a.Id, Assert.Single((await service.GetPageAsync(_app, new SubscriptionFeeQueryModel { Status = 1, Type = 2 })).Content).Id);
            // Each list entry matches on its own, "setup" giving fee-c and "yearly" giving fee-b,
            // so one hit is enough. Sort "-Code" orders descending, which puts fee-c before fee-b.
            Assert.Equal(new[] { "fee-c", "fee-b" }, (await service.GetPageAsync(_app, new SubscriptionFeeQueryModel { ListTextSearch = new() { "setup", "yearly" }, Sort = "-Code" })).Content.Select(x => x.Code));
            // FullTextSearch also looks at the code: "fee-c" picks out c alone.
            Assert.Equal(c.Id, Assert.Single(await service.ListAllAsync(_app, new SubscriptionFeeQueryModel { FullTextSearch = "fee-c" })).Id);

            found.Name = "monthly fee";
            await service.SaveAsync(_app, found, _actor);
            Assert.Equal("monthly fee", (await service.FindAsync(_app, a.Id)).Name);
            // A new fee that reuses a stored code is refused with the message "CodeExists", even
            // under the same subscription.
            var taken = await Assert.ThrowsAsync<ArgumentException>(() => service.SaveAsync(_app, new SubscriptionFeeBaseModel { Code = "fee-a", Name = "again", SubscriptionId = subscription }, _actor));
            Assert.Equal("CodeExists", taken.Message);

            await service.DeleteAsync(_app, a.Id);
            // A second delete of a removed id throws ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, a.Id));
            // The bulk delete returns both remaining fees and leaves the application with none.
            Assert.Equal(2, (await service.DeleteManyAsync(_app, new[] { b.Id, c.Id }, _actor)).Count());
            Assert.Empty(await service.ListAllAsync(_app, new SubscriptionFeeQueryModel()));
        }

        [Fact]
        public async Task Saving_a_subscription_fee_writes_a_snapshot_job()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ISubscriptionFeeService>();
            var subscription = Guid.NewGuid();
            var saved = await service.SaveAsync(_app, new SubscriptionFeeBaseModel { Code = "fee-log", Name = "monthly", SubscriptionId = subscription, NumOfTimes = 3 }, _actor);

            // The log is written by a queued job, not within SaveAsync, so it is polled for; a
            // null after the wait means it never appeared.
            var log = await SubscriptionTests.WaitFor(fixture, db => db.SubscriptionFeeLogsEntity.FirstOrDefaultAsync(x => x.SubscriptionFeeId == saved.Id));
            Assert.NotNull(log);
            // The log copies the application id, code, subscription id and NumOfTimes of the fee,
            // and starts at Version 1.
            Assert.Equal((_app, "fee-log", subscription, 3, 1), (log.ApplicationId, log.Code, log.SubscriptionId.Value, log.NumOfTimes.Value, log.Version));
        }

        [Fact]
        public async Task Save_find_page_list_and_delete_fee_extensions()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ISubscriptionFeeExtensionsService>();
            var fee = Guid.NewGuid();
            var a = await service.SaveAsync(_app, new SubscriptionFeeExtensionsBaseModel { SubscriptionFeeId = fee, ProductCode = "EXT-1M", ProductName = "One month", Quantity = 1, Amount = 100, PaymentChannel = "Bank", Status = 1 }, _actor);
            var b = await service.SaveAsync(_app, new SubscriptionFeeExtensionsBaseModel { SubscriptionFeeId = fee, ProductCode = "EXT-1Y", ProductName = "One year", OrderNumber = "ORD-9", Status = 0 }, _actor);

            // Amount 100 was set only on a; b leaves Amount, Quantity and PaymentChannel unset.
            Assert.Equal(100, (await service.FindAsync(_app, a.Id)).Amount);
            Assert.Null(await service.FindAsync(Guid.NewGuid(), a.Id));
            Assert.Equal(2, (await service.GetPageAsync(_app, new SubscriptionFeeExtensionsQueryModel { SubscriptionFeeId = fee })).TotalRecords);
            // "bank" matches the stored "Bank", so the PaymentChannel filter ignores case; Status
            // 1 keeps b out.
            Assert.Equal(a.Id, Assert.Single((await service.GetPageAsync(_app, new SubscriptionFeeExtensionsQueryModel { PaymentChannel = "bank", Status = 1 })).Content).Id);
            // FullTextSearch reaches OrderNumber, again without regard to case, and only b has
            // one.
            Assert.Equal(b.Id, Assert.Single(await service.ListAllAsync(_app, new SubscriptionFeeExtensionsQueryModel { FullTextSearch = "ord-9" })).Id);

            var found = await service.FindAsync(_app, a.Id);
            found.Quantity = 2;
            await service.SaveAsync(_app, found, _actor);
            // The second save updates the same row rather than adding one.
            Assert.Equal(2, (await service.FindAsync(_app, a.Id)).Quantity);

            await service.DeleteAsync(_app, a.Id);
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, a.Id));
            // DeleteManyAsync returns the extensions it removed, here b alone.
            Assert.Equal(b.Id, Assert.Single(await service.DeleteManyAsync(_app, new[] { b.Id }, _actor)).Id);
            // Unlike the other deletes of several, none found is an error here.
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteManyAsync(_app, new[] { b.Id }, _actor));
        }
    }
}
