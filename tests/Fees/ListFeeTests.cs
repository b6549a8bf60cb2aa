/*
 * Exercises the list-fee service against the shared fixture. Each test takes the service from a
 * fresh scope, saves lists built by NewList, then checks paging, lookup, package availability,
 * cascading deletion and dated price changes. A new application id per test instance keeps one
 * test's rows and log events apart from another's in the shared store. Price changes go through
 * SaveHistoryAsync. Depending on NewStartDate, it either applies each detail's NewFee at once or
 * leaves a scheduled Hangfire job carrying the new model.
 */
using GALREVAN.Framework.Business;
using GALREVAN.ZalroLio.Business.ListFee;
using GALREVAN.ZalroLio.Entities.Fee;
using GALREVAN.ZalroLio.Models.ListFee;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Fees
{
    /// <summary>
    /// Classes in this collection share one Fixture instance, and xUnit runs them one after
    /// another. Jobs and log events of other tests therefore stay visible, so assertions filter
    /// them by _app or by package.
    /// </summary>
    [Collection(nameof(Fixture))]
    public class ListFeeTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly RequestUser _actor = new() { UserId = Guid.NewGuid() };

        /// <summary>
        /// Builds an unsaved list with two active DATA details: P1 going from fee 10 to 12 and P2
        /// from 20 to 25. Only P1 carries units, so a scheduled change can be checked for keeping
        /// the GB purchase unit. newStart is the date a SaveHistoryAsync call uses for the price
        /// change.
        /// </summary>
        private static FeeModel NewList(Guid packageFeeId, string code, DateTime start, DateTime? newStart = null)
        {
            // The same id goes on the list and on each detail's ListFeeId, so the details belong
            // to the list before anything is saved.
            var id = Guid.NewGuid();
            return new()
            {
                FeeEntity = new ListFeeEntity { Id = id, Code = code, Name = "List " + code, Type = "DATA", PackageFeeId = packageFeeId, StartDate = start, NewStartDate = newStart, IsActive = true },
                ListFeeDetail = new List<ListFeeDetail>
                {
                    new() { ListFeeId = id, Type = "DATA", ProductName = "P1", Fee = 10, NewFee = 12, UomName = "MB", UomPoName = "GB", IsActive = true },
                    new() { ListFeeId = id, Type = "DATA", ProductName = "P2", Fee = 20, NewFee = 25, IsActive = true },
                }
            };
        }

        [Fact]
        public async Task Save_page_find_and_check_package_availability()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IListFeeServices>();
            var package = Guid.NewGuid();
            // A package with no list yet is free for DATA.
            Assert.True(await service.IsPackageFeeIdAvailability(_app, package, "DATA", null));

            var saved = await service.SaveAsync(_app, NewList(package, "PKG-4G", DateTime.Today), _actor);
            Assert.Equal(2, saved.ListFeeDetail.Count);
            Assert.Contains(fixture.Logging.Events, e => e.ApplicationId == _app && e.ObjectType == "ListFee" && e.ObjectCode == "PKG-4G");

            // The search term 4g matches the code PKG-4G whatever its case.
            var page = await service.GetAllAsync(_app, new ListFeeQueryModel { ListTextSearch = new() { "4g" }, IsActive = true });
            Assert.Equal(saved.FeeEntity.Id, Assert.Single(page.Content).Id);
            // A start-date filter of tomorrow leaves out a list that starts today.
            Assert.Empty((await service.GetAllAsync(_app, new ListFeeQueryModel { StartDate = DateTime.Today.AddDays(1) })).Content);
            var history = await service.GetAllHistoryAsync(_app, new ListFeeQueryModel { Type = "DATA", PackageFeeId = package });
            Assert.Equal(2, Assert.Single(history.Content).ListFeeDetail.Count);

            var found = await service.FindAsync(_app, "DATA", saved.FeeEntity.Id);
            Assert.Equal(new[] { "P1", "P2" }, found.ListFeeDetail.Select(x => x.ProductName).OrderBy(x => x));
            Assert.False(await service.IsPackageFeeIdAvailability(_app, package, "DATA", null));
            // Availability is checked per type: the package taken for DATA is still free for
            // VOICE, while the empty id is reported as not available.
            Assert.True(await service.IsPackageFeeIdAvailability(_app, package, "VOICE", null));
            Assert.False(await service.IsPackageFeeIdAvailability(_app, Guid.Empty, "DATA", null));
        }

        [Fact]
        public async Task Delete_removes_the_lists_of_the_same_package_with_their_details()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IListFeeServices>();
            var package = Guid.NewGuid();
            var first = await service.SaveAsync(_app, NewList(package, "OLD", DateTime.Today.AddMonths(-1)), _actor);
            var second = await service.SaveAsync(_app, NewList(package, "NEW", DateTime.Today), _actor);
            var other = await service.SaveAsync(_app, NewList(Guid.NewGuid(), "OTHER", DateTime.Today), _actor);

            await service.DeleteAsync(_app, first.FeeEntity.Id, _actor);

            // Deleting the OLD list also removed NEW, which shares its package. The lookup then
            // gives a model with no entity and no details rather than null.
            var deleted = await service.FindAsync(_app, "DATA", second.FeeEntity.Id);
            Assert.Null(deleted.FeeEntity);
            Assert.Empty(deleted.ListFeeDetail);
            Assert.NotNull((await service.FindAsync(_app, "DATA", other.FeeEntity.Id)).FeeEntity);
            // The log description is built from the deleted list's name, List OLD, not from the
            // other list removed with it.
            Assert.Contains(fixture.Logging.Events, e => e.ApplicationId == _app && e.Description == "Xóa [List OLD]");
        }

        [Fact]
        public async Task A_price_change_dated_later_is_scheduled()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IListFeeServices>();
            var package = Guid.NewGuid();
            var result = await service.SaveHistoryAsync(_app, NewList(package, "LATER", DateTime.Today.AddDays(-10), DateTime.Today.AddDays(5)), _actor);

            // The current version stays active until the job runs.
            Assert.True(result.FeeEntity.IsActive);
            // Looks through up to 1000 scheduled Hangfire jobs for the one whose
            // UpdateHistoryParams argument carries this package. Single fails if none or more than
            // one matches.
            var (job, scheduled) = JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, 1000)
                .Select(x => (x.Value, Params: x.Value.Job.Args.OfType<GALREVAN.ZalroLio.Business.Base.UpdateHistoryParams>().FirstOrDefault()))
                .Single(x => x.Params != null && x.Params.NewFeeModel.FeeEntity.PackageFeeId == package);
            Assert.Equal(DateTime.Today.AddDays(5), scheduled.NewFeeModel.FeeEntity.StartDate);
            // It runs at the start date's local midnight (.ci/run sets a time zone other than UTC).
            Assert.Equal(DateTime.Today.AddDays(5).ToUniversalTime(), job.EnqueueAt, TimeSpan.FromMinutes(1));
            // The scheduled details carry the NewFee values as their Fee: 10 becomes 12 and 20
            // becomes 25.
            Assert.Equal(new decimal?[] { 12, 25 }, scheduled.NewFeeModel.ListFeeDetail.Select(x => x.Fee).OrderBy(x => x));
            Assert.Equal("GB", scheduled.NewFeeModel.ListFeeDetail.Single(x => x.ProductName == "P1").UomPoName);
        }

        [Fact]
        public async Task A_price_change_dated_today_is_applied_at_once()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IListFeeServices>();
            var package = Guid.NewGuid();
            var result = await service.SaveHistoryAsync(_app, NewList(package, "TODAY", DateTime.Today.AddDays(-10), DateTime.Today), _actor);

            // With NewStartDate equal to today, the returned list already has today as its start
            // date.
            Assert.Equal(DateTime.Today, result.FeeEntity.StartDate);
            var lists = await service.GetAllHistoryAsync(_app, new ListFeeQueryModel { Type = "DATA", PackageFeeId = package, Sort = "StartDate" });
            // Sorted by start date, the list that started ten days ago is now inactive and the new
            // one is active.
            Assert.Equal(new[] { false, true }, lists.Content.Select(x => x.FeeEntity.IsActive));
            var active = lists.Content.Last().ListFeeDetail;
            // The active list's details hold the new fees, and every one of them is active.
            Assert.Equal(new decimal?[] { 12, 25 }, active.Select(x => x.Fee).OrderBy(x => x));
            Assert.All(active, x => Assert.True(x.IsActive));
        }
    }
}
