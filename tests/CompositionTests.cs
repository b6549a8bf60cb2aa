/*
 * Resolves every service type that the library's registration adds, each through a fresh scope of
 * the shared fixture's provider, and runs a few services end to end. Billing promotion saves and
 * deletes are checked against the events the fixture's logging service gathers. A subscription
 * save is checked to go through with its logging before-save hook registered. Locking a ledger
 * month, by updating an open month or by saving a new month already locked, is checked to leave a
 * statistics ETL job in Hangfire storage for that month.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.ZalroLio.Business.Interceptors.Subscription;
using GALREVAN.ZalroLio.Business.Promotion;
using GALREVAN.ZalroLio.Business.Subscription;
using GALREVAN.ZalroLio.Business.UnlockLedger;
using GALREVAN.ZalroLio.Entities.UnlockLedger;
using GALREVAN.ZalroLio.Models;
using GALREVAN.ZalroLio.Models.Subscription;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests
{
    /// <summary>
    /// The composition root: what RegisterZalroLioServiceComponents registers resolves, and the jobs
    /// that only its registrations wire up run.
    /// </summary>
    [Collection(nameof(Fixture))]
    public class CompositionTests(Fixture fixture)
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own application id;
        /// filtering the shared log and the shared database by it keeps tests that run against the
        /// one fixture apart.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly RequestUser _actor = new() { UserId = Guid.NewGuid() };

        /// <summary>
        /// GetServices gives an empty list for a type with nothing registered, so NotEmpty fails
        /// there, while a registration whose constructor can't be satisfied throws as it resolves.
        /// </summary>
        [Fact]
        public void Every_registered_service_resolves_in_a_scope()
        {
            using var scope = fixture.Scope();
            // The host puts the context's options on SQLite in place of the library's SQL Server ones.
            foreach (var type in fixture.LibraryServiceTypes.Where(x => x.Namespace != "Microsoft.EntityFrameworkCore.Infrastructure"))
                Assert.NotEmpty(scope.ServiceProvider.GetServices(type));
        }

        [Fact]
        public async Task Saving_and_deleting_billing_promotions_writes_their_audit_entries()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IBillingPromotionServices>();
            // Two inserts, then a rename of the first; because saved carries the Id it was given,
            // the third SaveAsync is expected to update rather than insert.
            var saved = await service.SaveAsync(_app, new BillingPromotionModel { Code = "KM01", Name = "Tet" }, _actor);
            await service.SaveAsync(_app, new BillingPromotionModel { Code = "KM02", Name = "He" }, _actor);
            saved.Name = "Tet 2027";
            await service.SaveAsync(_app, saved, _actor);
            // A default query model is expected to page in both promotions of this application,
            // whose ids are then deleted in one call.
            var ids = (await service.GetPageAsync(_app, new BillingPromotionQueryModel())).Content.Select(x => x.Id).ToList();

            await service.DeleteManyAsync(_app, ids, _actor);

            var entries = fixture.Logging.Events.Where(x => x.ApplicationId == _app).ToList();
            // Insert entries are told apart by an empty OldValue and are expected in save order.
            Assert.Equal(new[] { "Thêm mới [Tet]", "Thêm mới [He]" }, entries.Where(x => x.ActionEvent == ActionEvent.Insert && x.OldValue == "").Select(x => x.Description));
            // Single: only the rename may log an update.
            var update = Assert.Single(entries, x => x.ActionEvent == ActionEvent.Update);
            Assert.Equal("Cập nhật [Tet 2027]", update.Description);
            Assert.Contains(saved.Id.ToString(), update.OldValue);
            // One delete entry is expected for each of the two ids passed.
            Assert.Equal(2, entries.Count(x => x.ActionEvent == ActionEvent.Delete));
        }

        [Fact]
        public async Task Saving_a_subscription_runs_its_before_save_hook()
        {
            using var scope = fixture.Scope();
            // The logging interceptor has to be among the registered before-save hooks; the save
            // must then pass through them, and FindAsync must read back the stored code.
            Assert.Contains(scope.ServiceProvider.GetServices<ISubscriptionBeforeSavedInterceptor>(), x => x is SubscriptionLoggingBeforeSavedInterceptor);
            var service = scope.ServiceProvider.GetRequiredService<ISubscriptionService>();

            var saved = await service.SaveAsync(_app, new SubscriptionBaseModel { Code = "TB-H", Name = "Hook" }, _actor);

            Assert.Equal("TB-H", (await service.FindAsync(_app, saved.Id)).Code);
        }

        [Fact]
        public async Task Locking_a_ledger_month_queues_the_statistics_ETL()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IUnlockLedgerService>();
            var month = Month(0);
            // Saved open first, so that the second save is the change from open to locked that
            // should queue the job.
            var ledger = await service.SaveAsync(_app, new UnlockLedgerEntitty { Month = month, Lock = false }, _actor);

            ledger.Lock = true;
            await service.SaveAsync(_app, ledger, _actor);

            Assert.True(await StatisticsQueued(month));
        }

        [Fact]
        public async Task A_new_month_saved_locked_queues_the_statistics_ETL()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IUnlockLedgerService>();
            var month = Month(600);

            // Here the month is locked on its first save, with no earlier open row.
            var ledger = await service.SaveAsync(_app, new UnlockLedgerEntitty { Month = month, Lock = true }, _actor);

            Assert.True((await service.FindAsync(_app, ledger.Id)).Lock);
            Assert.True(await StatisticsQueued(month));
        }

        /// <summary>
        /// 1 January 2040 plus offset plus the absolute remainder of the id's hash by 600, in
        /// months. A hash remainder of -137 becomes 137, so offset 0 gives 1 June 2051. Math.Abs
        /// covers negative hashes, whose remainder keeps the minus sign. Offset 0 yields a month 0
        /// to 599 months on and offset 600 one 600 to 1199 on, so the two ledger tests never share
        /// a month.
        /// </summary>
        private DateTime Month(int offset) => new DateTime(2040, 1, 1).AddMonths(offset + Math.Abs(_app.GetHashCode() % 600));

        private static async Task<bool> StatisticsQueued(DateTime month)
        {
            // The job runs at once and fails at its T-SQL here, so it is looked for in every state.
            var api = JobStorage.Current.GetMonitoringApi();
            // Reads the first 1000 jobs of the default queue and of the processing, scheduled and
            // failed lists. It matches on the method name and on the first argument equal to the
            // month. A job whose Job is null is skipped.
            bool Queued() => api.EnqueuedJobs("default", 0, 1000).Select(x => x.Value.Job)
                .Concat(api.ProcessingJobs(0, 1000).Select(x => x.Value.Job))
                .Concat(api.ScheduledJobs(0, 1000).Select(x => x.Value.Job))
                .Concat(api.FailedJobs(0, 1000).Select(x => x.Value.Job))
                .Any(x => x?.Method.Name == "SaveETLTongHopCuoc_012015" && (DateTime)x.Args[0] == month);
            // Polls up to 100 times, 100 ms apart, about ten seconds in all, stopping as soon as
            // the job shows up.
            for (var i = 0; i < 100 && !Queued(); i++)
                await Task.Delay(100);
            // One last look after the final wait decides the result.
            return Queued();
        }
    }
}
