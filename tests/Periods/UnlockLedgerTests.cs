/*
 * Checks the ledger service that opens and locks accounting months, and the Hangfire jobs that a
 * lock or a request queues. Each service call runs in its own scope through Call, and Save stores
 * a month unlocked before locking it. Jobs polls Hangfire's storage for those jobs, while helpers
 * from OrderTests seed orders and read their state. Only one month may be open at a time. A month
 * is locked only when it has a date and none of its billing periods is still processing.
 */
using GALREVAN.Framework.Business;
using GALREVAN.ZalroLio.Business.BillingPeriod;
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Business.TransactionSummaries;
using GALREVAN.ZalroLio.Business.UnlockLedger;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Entities.Model;
using GALREVAN.ZalroLio.Entities.UnlockLedger;
using GALREVAN.ZalroLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Periods
{
    [Collection(nameof(Fixture))]
    public class UnlockLedgerTests(Fixture fixture)
    {
        /// <summary>
        /// A new application id per test instance keeps ledgers, periods and jobs of different
        /// tests apart; job lookups filter on it or on a process id.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly RequestUser _actor = new() { UserId = Guid.NewGuid() };
        private static readonly DateTime March = new(2025, 3, 1), April = new(2025, 4, 1), May = new(2025, 5, 1);

        /// <summary>
        /// Each call in its own scope, as each request of the host has one.
        /// </summary>
        private async Task<T> Call<T>(Func<IUnlockLedgerService, Task<T>> call)
        {
            // The scope ends when the call finishes, so a later call does not share tracked
            // entities with an earlier one.
            using var scope = fixture.Scope();
            return await call(scope.ServiceProvider.GetRequiredService<IUnlockLedgerService>());
        }

        /// <summary>
        /// A month is opened before it is locked: the lock's after-save hook reads the stored month.
        /// </summary>
        private async Task<UnlockLedgerEntitty> Save(DateTime month, bool locked, Guid? processId = null, int percent = 0)
        {
            // The first save is always unlocked, with a rate of 25000 and the given process id and
            // percent.
            var ledger = await Call(s => s.SaveAsync(_app, new UnlockLedgerEntitty { Month = month, Year = month.Year, ExchangeRate = 25000, Lock = false, ProcessId = processId, ProcessedPercent = percent }, _actor));
            ledger.Lock = locked;
            // Only a month to be locked is saved a second time, now with Lock set; an open one is
            // returned as first stored.
            return locked ? await Call(s => s.SaveAsync(_app, ledger, _actor)) : ledger;
        }

        [Fact]
        public async Task Open_one_month_at_a_time_page_list_find_and_check_months()
        {
            var locked = await Save(March, true);
            var open = await Save(April, false);
            // April is still open, so opening May is refused.
            await Assert.ThrowsAsync<ArgumentException>(() => Save(May, false));
            // The open month itself may be saved again.
            open.ExchangeRate = 26000;
            await Call(s => s.SaveAsync(_app, open, _actor));

            // Only April is unlocked.
            Assert.Equal(open.Id, Assert.Single((await Call(s => s.GetPageAsync(_app, new UnlockLedgerQueryModel { Lock = false }))).Content).Id);
            // Both months of 2025 are listed; ids are compared in sorted order since the list's
            // own order is not checked.
            Assert.Equal(new[] { locked.Id, open.Id }.OrderBy(x => x), (await Call(s => s.ListAllAsync(_app, new UnlockLedgerQueryModel { Year = 2025 }))).Select(x => x.Id).OrderBy(x => x));
            Assert.Equal(26000m, (await Call(s => s.FindAsync(_app, open.Id))).ExchangeRate);

            // A month is created when a ledger holds it, whoever asks.
            Assert.True(await Call(s => s.CheckMonthCreated(_app, new LedgerMonthCheckModel { Month = April }, _actor.UserId)));
            Assert.True(await Call(s => s.CheckMonthCreated(_app, new LedgerMonthCheckModel { Month = April }, null)));
            // No ledger holds May.
            Assert.False(await Call(s => s.CheckMonthCreated(_app, new LedgerMonthCheckModel { Month = May }, null)));
            // March is locked. April is open and May has no ledger, and both read as unlocked.
            Assert.Equal(new[] { true, false, false }, new[]
            {
                await Call(s => s.CheckLockStatus(_app, new LedgerMonthCheckModel { Month = March }, null)),
                await Call(s => s.CheckLockStatus(_app, new LedgerMonthCheckModel { Month = April }, null)),
                await Call(s => s.CheckLockStatus(_app, new LedgerMonthCheckModel { Month = May }, null)),
            });
        }

        [Fact]
        public async Task Lock_waits_for_the_months_periods_then_queues_calculation_and_orders()
        {
            var ledger = await Save(April, false);
            using var scope = fixture.Scope();
            var periods = scope.ServiceProvider.GetRequiredService<IBillingPeriodServices>();
            // A billing period of April still in Processing, the case that blocks the lock.
            var period = await periods.SaveAsync(_app, new BillingPeriodModel { Code = "INMC-04", Name = "InmC April", ProductConfigType = ProductConfigTypeEnum.InmC, InvoiceDate = April, Status = BillingPeriodStatusEnum.Processing }, _actor.UserId);

            var error = await Assert.ThrowsAsync<ArgumentException>(() => Call(s => s.LockAsync(_app, ledger.Id, _actor)));
            // The error names the blocking period by type, name and status.
            Assert.Contains("[InmC] InmC April: Processing", error.Message);
            // The refused lock leaves April open.
            Assert.False(await Call(s => s.CheckLockStatus(_app, new LedgerMonthCheckModel { Month = April }, null)));

            // Once the period is completed, nothing blocks the lock.
            await periods.PatchUpdateAsync(_app, new BillingPeriodPatchModel { Id = period.Id, Status = BillingPeriodStatusEnum.Completed }, _actor.UserId);
            var locked = await Call(s => s.LockAsync(_app, ledger.Id, _actor));
            Assert.True(locked.Lock);
            Assert.True(await Call(s => s.CheckLockStatus(_app, new LedgerMonthCheckModel { Month = April }, null)));
            // The calculation job is queued with the ledger's process id and carries the month as
            // its second argument.
            Assert.Equal(April, (await Jobs.WaitFor(nameof(UnlockLedgerService.CalculateTransaction), locked.ProcessId)).Args[1]);
            // The calculation stops at its first T-SQL step here, and the job shows it.
            Assert.True(await Jobs.Failed(nameof(UnlockLedgerService.CalculateTransaction), locked.ProcessId));
            // A job creating April's orders is queued for this app.
            Assert.Equal(April, (await Jobs.WaitFor(nameof(ITransactionSummariesServices.CreateOrdersAsync), _app)).Args[1]);

            // A ledger with no month is not locked, as its jobs read the month.
            var undated = await Call(s => s.SaveAsync(_app, new UnlockLedgerEntitty { ExchangeRate = 25000, Lock = false }, _actor));
            // LockAsync refuses a ledger without a month.
            await Assert.ThrowsAsync<ArgumentException>(() => Call(s => s.LockAsync(_app, undated.Id, _actor)));
            undated.Lock = true;
            // Saving it locked through the calculate path is refused too, and the stored ledger
            // stays unlocked.
            await Assert.ThrowsAsync<ArgumentException>(() => Call(s => s.SaveAsync(_app, undated, _actor, isCalculate: true)));
            Assert.False((await Call(s => s.FindAsync(_app, undated.Id))).Lock);
        }

        [Fact]
        public async Task Queue_orders_reports_and_calculation_then_delete()
        {
            // A locked April with one order in that month.
            var ledger = await Save(April, true);
            var order = OrderTests.Order(April, "KH01");
            await OrderTests.Save(fixture, _app, order);

            // CreateOrdersAsync only queues a job for this app; the wait confirms the job was
            // stored.
            await Call(s => s.CreateOrdersAsync(_app, ledger.Id, _actor));
            Assert.NotNull(await Jobs.WaitFor(nameof(ITransactionSummariesServices.CreateOrdersAsync), _app));
            // The report job reloads the month's orders and patches them.
            await Call(s => s.GenerateReport(_app, ledger.Id, _actor));
            // The order's state is read again every 100 ms, up to about ten seconds, until it
            // leaves DA_TAO.
            Assert.Equal("DA_GUI_BAO_CAO_TONG_HOP", await Jobs.Until(() => OrderTests.State(fixture, _app, order.Id), x => x != "DA_TAO"));
            // Calculating returns the ledger with the process id that its queued job carries.
            var calculating = await Call(s => s.CalculateTransaction(_app, ledger.Id, _actor));
            Assert.NotNull(await Jobs.WaitFor(nameof(UnlockLedgerService.CalculateTransaction), calculating.ProcessId));
            // None of the three unlocks the month.
            Assert.True((await Call(s => s.FindAsync(_app, ledger.Id))).Lock);

            // Delete returns the removed ledger; a second delete of the same id throws
            // ArgumentException.
            Assert.Equal(ledger.Id, (await Call(s => s.DeleteAsync(_app, ledger.Id))).Id);
            Assert.Null(await Call(s => s.FindAsync(_app, ledger.Id)));
            await Assert.ThrowsAsync<ArgumentException>(() => Call(s => s.DeleteAsync(_app, ledger.Id)));
        }

        [Fact]
        public async Task Process_status_counts_transactions_then_the_months_orders()
        {
            var process = Guid.NewGuid();
            // A locked April that is half processed: 50 percent under this process id.
            var ledger = await Save(April, true, process, 50);
            using (var scope = fixture.Scope())
                await scope.ServiceProvider.GetRequiredService<ITransactionServices>().SaveAsync(_app,
                    Enumerable.Range(0, 4).Select(_ => new TransactionModel { TransactionId = Guid.NewGuid(), THANG = April, NAM = "2025" }).ToList(), _actor.UserId);
            // Three April orders, in DA_GUI_EMAIL, DA_GUI_SMS and the default state, plus one May
            // order that is left out of every count below.
            await OrderTests.Save(fixture, _app, OrderTests.Order(April, "KH01", "DA_GUI_EMAIL"), OrderTests.Order(April, "KH02", "DA_GUI_SMS"), OrderTests.Order(April, "KH03"), OrderTests.Order(May, "KH04"));

            // Orders are not counted while transactions are still in progress.
            var status = await Call(s => s.GetProcessAsync(_app, process, April.AddDays(16)));
            // At 50 percent, 2 of the 4 April transactions count as processed, which is half of 4.
            Assert.Equal((2, 4, 0), (status.ProcessedTransaction, status.TotalTransaction, status.TotalOrder));

            // Raising the percent to 100 is what lets the orders be counted.
            ledger.ProcessedPercent = 100;
            await Call(s => s.SaveAsync(_app, ledger, _actor));
            status = await Call(s => s.GetProcessAsync(_app, process, April.AddDays(16)));
            // All 4 transactions are processed. Of the 3 April orders, 1 was emailed, 1 was sent
            // by SMS and none was reported.
            Assert.Equal((4, 4, 3, 1, 1, 0), (status.ProcessedTransaction, status.TotalTransaction, status.TotalOrder, status.TotalOrderSendEmail, status.TotalOrderSendSMS, status.TotalOrderReport));
        }
    }
}
