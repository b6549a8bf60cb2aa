/*
 * Tests the subscription service and its repository through scopes taken from the shared fixture,
 * and holds the WaitFor helper that the fee tests use too. The tests cover saving, finding,
 * filtering, updating and deleting subscriptions. They also cover finding the subscription that
 * held a number on a given date, case-blind search over accented text, and two side effects of a
 * save. These are an audit event recorded by the fixture's logging and a log row written later by
 * a queued job. The fixture's logging events are shared, so each assertion filters them by this
 * instance's random application id.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.ZalroLio.Business.Subscription;
using GALREVAN.ZalroLio.Business.SubscriptionFee;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Models.Subscription;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Subscriptions
{
    [Collection(nameof(Fixture))]
    public class SubscriptionTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly RequestUser _actor = new() { UserId = Guid.NewGuid() };

        /// <summary>
        /// Polls the database from a fresh scope until the read gives a value (a queued job has run).
        /// </summary>
        internal static async Task<T> WaitFor<T>(Fixture fixture, Func<ZalroLioDbContext, Task<T>> read) where T : class
        {
            // The loop makes at most 100 tries, 100 ms apart, about ten seconds in all, before
            // giving up with null.
            for (var i = 0; i < 100; i++)
            {
                // Each try opens a new scope, so each read starts from a fresh DbContext.
                using (var scope = fixture.Scope())
                {
                    var value = await read(scope.ServiceProvider.GetRequiredService<ZalroLioDbContext>());
                    if (value != null)
                        return value;
                }
                await Task.Delay(100);
            }
            return null;
        }

        /// <summary>
        /// Builds a subscription named "vessel " plus the code, with SubgroupCode "7". The end date
        /// is optional, and a subscription with none counts as active in the filters below.
        /// </summary>
        private SubscriptionBaseModel New(string code, string number, Guid customer, DateTime start, DateTime? end = null) =>
            new() { Code = code, Name = "vessel " + code, Number = number, CustomerId = customer, SubgroupCode = "7", StartDate = start, EndDate = end };

        [Fact]
        public async Task Save_find_page_list_and_delete_subscriptions()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ISubscriptionService>();
            var customer = Guid.NewGuid();
            // a has no end date and b ended yesterday, both for one customer; c starts today for
            // another customer.
            var a = await service.SaveAsync(_app, New("sub-a", "870773001", customer, DateTime.Today.AddMonths(-2)), _actor);
            var b = await service.SaveAsync(_app, New("sub-b", "870773002", customer, DateTime.Today.AddMonths(-2), DateTime.Today.AddDays(-1)), _actor);
            var c = await service.SaveAsync(_app, New("sub-c", "870773003", Guid.NewGuid(), DateTime.Today), _actor);
            await scope.ServiceProvider.GetRequiredService<ISubscriptionFeeService>()
                .SaveAsync(_app, new SubscriptionFeeBaseModel { Code = "fee-a", Name = "monthly", SubscriptionId = a.Id }, _actor);

            var found = await service.FindAsync(_app, a.Id);
            Assert.Equal(("vessel sub-a", "7"), (found.Name, found.SubgroupCode));
            // The fee saved through the fee service appears in the subscription's
            // SubscriptionFees.
            Assert.Equal("fee-a", Assert.Single(found.SubscriptionFees).Code);
            // The id is cached, but another application doesn't get the subscription.
            Assert.Null(await service.FindAsync(Guid.NewGuid(), a.Id));

            // For this customer only a is active, because b ended yesterday.
            Assert.Equal(a.Id, Assert.Single((await service.GetPageAsync(_app, new SubscriptionQueryModel { CustomerId = customer, IsActive = true })).Content).Id);
            // IsActive false finds only b, since c starts today with no end and so counts as
            // active.
            Assert.Equal(b.Id, Assert.Single((await service.GetPageAsync(_app, new SubscriptionQueryModel { IsActive = false })).Content).Id);
            // The fragment "87077300" occurs in all three numbers; sorted by code with PageSize 2,
            // the first page holds sub-a and sub-b.
            Assert.Equal(new[] { "sub-a", "sub-b" }, (await service.GetPageAsync(_app, new SubscriptionQueryModel { Number = "87077300", Sort = "Code", PageSize = 2 })).Content.Select(x => x.Code));
            // An entry that matches nothing ("zzz") does not stop another from matching: "003"
            // occurs only in c's number 870773003.
            Assert.Equal(c.Id, Assert.Single(await service.ListAllAsync(_app, new SubscriptionQueryModel { ListTextSearch = new() { "zzz", "003" } })).Id);
            Assert.Equal(3, (await service.ListAllAsync(_app, new SubscriptionQueryModel { FullTextSearch = "vessel" })).Count());

            // An update keeps its own code; another subscription may not take it.
            found.Name = "vessel A";
            await service.SaveAsync(_app, found, _actor);
            Assert.Equal("vessel A", (await service.FindAsync(_app, a.Id)).Name);
            // The code check ignores case, so "SUB-A" clashes with the stored "sub-a".
            var error = await Assert.ThrowsAsync<ArgumentException>(() => service.SaveAsync(_app, New("SUB-A", "1", customer, DateTime.Today), _actor));
            Assert.Equal("CodeExists", error.Message);

            await service.DeleteAsync(_app, b.Id, _actor);
            Assert.Null(await service.FindAsync(_app, b.Id));
            // A second delete of the same id throws ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, b.Id, _actor));

            // The unknown third id is skipped without an error, so two deleted subscriptions come
            // back.
            var deleted = await service.DeleteManyAsync(_app, new[] { a.Id, c.Id, Guid.NewGuid() }, _actor);
            Assert.Equal(2, deleted.Count());
            Assert.Empty(await service.ListAllAsync(_app, new SubscriptionQueryModel()));
            // Every delete, single or bulk, leaves a Delete event carrying the subscription code,
            // which gives the three codes sub-a, sub-b and sub-c.
            var deleteEvents = fixture.Logging.Events.Where(e => e.ApplicationId == _app && e.ActionEvent == ActionEvent.Delete).ToList();
            Assert.Equal(new[] { "sub-a", "sub-b", "sub-c" }, deleteEvents.Select(e => e.ObjectCode).OrderBy(x => x));
        }

        [Fact]
        public async Task The_repository_finds_the_subscription_holding_a_number_on_a_date()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ISubscriptionService>();
            var repository = scope.ServiceProvider.GetRequiredService<ISubscriptionRepository>();
            var old = await service.SaveAsync(_app, New("old", "84901", Guid.NewGuid(), new DateTime(2024, 1, 1), new DateTime(2024, 6, 30)), _actor);
            var current = await service.SaveAsync(_app, New("new", "84901", Guid.NewGuid(), new DateTime(2024, 7, 1)), _actor);

            // old runs from 2024-01-01 to 2024-06-30 and new from 2024-07-01 with no end, both
            // holding number 84901. 2024-03-01 gives old. The end day 2024-06-30 still gives old,
            // so the end date counts as included.
            Assert.Equal(old.Id, (await repository.FindByNumberAsync(_app, "84901", new DateTime(2024, 3, 1))).Id);
            Assert.Equal(old.Id, (await repository.FindByNumberAsync(_app, "84901", new DateTime(2024, 6, 30))).Id);
            Assert.Equal(current.Id, (await repository.FindByNumberAsync(_app, "84901", new DateTime(2025, 1, 1))).Id);
            // 2023-12-31 is before both start dates and gives null, as does the right date under
            // another application.
            Assert.Null(await repository.FindByNumberAsync(_app, "84901", new DateTime(2023, 12, 31)));
            Assert.Null(await repository.FindByNumberAsync(Guid.NewGuid(), "84901", new DateTime(2025, 1, 1)));
        }

        [Fact]
        public async Task Text_search_is_case_blind_as_on_SQL_Server()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ISubscriptionService>();
            // Only a code and a Vietnamese name with accented letters are set; there is no number,
            // customer or date.
            var saved = await service.SaveAsync(_app, new SubscriptionBaseModel { Code = "TB-0002", Name = "Tàu Hải Âu" }, _actor);

            Assert.Equal(saved.Id, Assert.Single((await service.GetPageAsync(_app, new SubscriptionQueryModel { ListTextSearch = new() { "TB-0002" } })).Content).Id);
            // "hải âu" in lower case finds "Tàu Hải Âu", so the Name filter matches a fragment
            // without regard to case, accented letters included.
            Assert.Equal(saved.Id, Assert.Single(await service.ListAllAsync(_app, new SubscriptionQueryModel { Name = "hải âu" })).Id);
        }

        [Fact]
        public async Task Saving_a_subscription_writes_its_audit_entry_and_a_snapshot_job()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ISubscriptionService>();
            var saved = await service.SaveAsync(_app, New("snap", "84902", Guid.NewGuid(), DateTime.Today), _actor);

            // After the first save there is exactly one Subscription event for this application.
            var audit = Assert.Single(fixture.Logging.Events, e => e.ApplicationId == _app && e.ObjectType == "Subscription");
            // The insert event carries the code, the acting user's id, a description with the name
            // in brackets, and an empty OldValue, while NewValue holds the saved data.
            Assert.Equal(("snap", _actor.UserId, ActionEvent.Insert, "Thêm mới [vessel snap]", ""), (audit.ObjectCode, audit.UserId, audit.ActionEvent, audit.Description, audit.OldValue));
            Assert.Contains("84902", audit.NewValue);

            var log = await WaitFor(fixture, db => db.SubscriptionLogsEntity.FirstOrDefaultAsync(x => x.SubscriptionId == saved.Id));
            Assert.NotNull(log);
            // The string SubgroupCode "7" comes back as the number 7 on the log row, and the log
            // starts at Version 1.
            Assert.Equal((_app, "snap", "84902", 7, 1), (log.ApplicationId, log.Code, log.Number, log.SubgroupCode, log.Version));

            // Saving the returned model again counts as an update: the latest event is Update, and
            // its OldValue holds the stored record with its id.
            await service.SaveAsync(_app, saved, _actor);
            var update = fixture.Logging.Events.Last(e => e.ApplicationId == _app && e.ObjectType == "Subscription");
            Assert.Equal((ActionEvent.Update, "Cập nhật [vessel snap]"), (update.ActionEvent, update.Description));
            Assert.Contains(saved.Id.ToString(), update.OldValue);
        }
    }
}
