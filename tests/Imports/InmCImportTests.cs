/*
 * Writes Inmarsat C message workbooks, runs them through
 * ITransactionInmCServices.ProcessTransaction and checks three things: the returned period patch,
 * the message rows stored under the period, and the staging rows created with the same Ids.
 * Worksheet row numbers (header is row 1) identify rows both in the stored Row field and in the
 * error texts. The theory checks that unbilled services and message reference 0 are dropped
 * without an error.
 */
using GALREVAN.ZalroLio.Business.TransactionInmC;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Imports
{
    [Collection(nameof(Fixture))]
    public class InmCImportTests(Fixture fixture) : IDisposable
    {
        /// <summary>
        /// Fresh per test instance, so queries filtered by _period see only this test's rows in the
        /// shared fixture database.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _period = Guid.NewGuid();
        private readonly ImportFiles _files = new();
        /// <summary>
        /// Passed to the import and expected back on every staging row's THANG.
        /// </summary>
        private static readonly DateTime Month = new(2025, 3, 1);

        /// <summary>
        /// Removes the workbooks written by this test.
        /// </summary>
        public void Dispose() => _files.Dispose();

        // The 19 columns of an Inmarsat C message record: service, direction, message reference,
        // the three start times, charge, charge unit and the billing columns.
        private static object[] Message(string service, string direction, string msgRef, object[] starts, object charge, object unit, string origin, string billCateg, string billEntity) => new object[]
        {
            service, direction, msgRef, starts[0], starts[1], starts[2], "OMES", "84281234567", "Z1", "VN", "STD",
            charge, 1, unit, "AOR-E", origin, billCateg, billEntity, "Ha Noi"
        };

        [Fact]
        public async Task Import_stores_the_messages_with_their_staging_rows_and_drops_status_requests()
        {
            var start = new DateTime(2025, 3, 5, 10, 0, 0);
            // Data rows are worksheet rows 2–6. Row 2 (mixed-case direction) and row 3 are normal.
            // Row 4 is SafetyNET and is dropped, and row 5 has no service and is skipped silently.
            // Row 6 has charge unit 5 and is the only reported row. Each direction fills a
            // different one of the three start columns.
            var file = _files.Xlsx(
                new object[] { "Service", "Direction", "MsgRef" },
                Message("Telex", "5 - Ship-Shore", "1001", new object[] { start, null, null }, 1000, 256, "SHIP1", "MAR", "4231"),
                Message("Msg", "4 - SHORE-SHIP", "1002", new object[] { null, start.AddDays(1), null }, 12, 1, "SHIP2", "AA/ISP", "VT01"),
                Message("SafetyNET", "5 - SHIP-SHORE", "1004", new object[] { start, null, null }, 5, 1, "SHIP1", "MAR", "4231"),
                new object[] { null, "5 - SHIP-SHORE", "1005" },
                Message("Msg", "1 - SHIP-SHIP", "1003", new object[] { null, null, start.AddDays(2) }, 7, 5, "SHIP3", "MAR", "4232"));
            using var scope = fixture.Scope();

            var patch = await scope.ServiceProvider.GetRequiredService<ITransactionInmCServices>().ProcessTransaction(_app, Guid.NewGuid(), _period, file, Month);

            // A bad row does not fail the import; the period still ends up Processed.
            Assert.Equal(BillingPeriodStatusEnum.Processed, patch.Status);
            // Rows 4 and 5 add nothing to the list; only row 6's charge unit is reported.
            Assert.Equal(new[] { "Dòng #6: Thông tin CHGUNIT không hợp lệ" }, patch.ExceptionList);
            var db = scope.ServiceProvider.GetRequiredService<ZalroLioDbContext>();
            var messages = await db.TransactionInmCEntity.Where(x => x.BillingPeriodId == _period).OrderBy(x => x.Row).ToListAsync();
            // Row 6 is stored despite its error, with charge 7 and unit 5 kept as read.
            Assert.Equal(new[] { (2, "1001", 1000m, 256m), (3, "1002", 12m, 1m), (6, "1003", 7m, 5m) },
                messages.Select(x => (x.Row, x.MsgRef, x.SChgMsg, x.SChgUnit)));
            var staging = (await db.TransactionStagingEntity.Where(x => x.BillingPeriodId == _period).ToListAsync()).ToDictionary(x => x.Id);
            // Each stored message has exactly one staging row sharing its Id.
            Assert.Equal(messages.Select(x => x.Id).Order(), staging.Keys.Order());
            // The charge in 256ths rounded to whole units; the sender and the time by direction.
            Assert.Equal((4m, "4231", "SHIP1", start, (string)null), (staging[messages[0].Id].BITNUM, staging[messages[0].Id].FROM_IMN, staging[messages[0].Id].XD_KH, staging[messages[0].Id].NGAYGD, staging[messages[0].Id].Exception));
            // Charge 12 at unit 1 gives 12. For this shore-ship row FROM_IMN is the origin SHIP2,
            // while the first row took its billing entity 4231.
            Assert.Equal((12m, "SHIP2", start.AddDays(1)), (staging[messages[1].Id].BITNUM, staging[messages[1].Id].FROM_IMN, staging[messages[1].Id].NGAYGD));
            // Unit 5 is invalid, so the charge 7 passes through unchanged and the staging row
            // carries the format-error text. The time comes from the third start column.
            Assert.Equal((7m, start.AddDays(2), "Lỗi định dạng"), (staging[messages[2].Id].BITNUM, staging[messages[2].Id].NGAYGD, staging[messages[2].Id].Exception));
            // Every staging row gets the ISM type, LES "230" and the month given to the import.
            Assert.All(staging.Values, x => Assert.Equal((ProductConfigTypeEnum.ISM, "230", Month), (x.TransactionType, x.LES, x.THANG.Value)));
        }

        /// <summary>
        /// Each case puts the unbilled message first and a billable Telex 1002 second.
        /// </summary>
        [Theory]
        // Status requests, SafetyNET and distress messages and message reference 0 are not billed.
        [InlineData("Msg. Status Req.", "1001")]
        [InlineData("DISTRESS ALERT", "1001")]
        [InlineData("Telex", "0")]
        public async Task Unbilled_messages_are_dropped_without_an_error(string service, string msgRef)
        {
            var start = new DateTime(2025, 3, 5, 10, 0, 0);
            var file = _files.Xlsx(
                new object[] { "Service", "Direction", "MsgRef" },
                Message(service, "5 - SHIP-SHORE", msgRef, new object[] { start, null, null }, 5, 1, "SHIP1", "MAR", "4231"),
                Message("Telex", "5 - SHIP-SHORE", "1002", new object[] { start, null, null }, 5, 1, "SHIP1", "MAR", "4231"));
            using var scope = fixture.Scope();

            var patch = await scope.ServiceProvider.GetRequiredService<ITransactionInmCServices>().ProcessTransaction(_app, Guid.NewGuid(), _period, file, Month);

            // Dropping an unbilled message is silent, unlike the invalid charge unit above.
            Assert.Empty(patch.ExceptionList);
            var db = scope.ServiceProvider.GetRequiredService<ZalroLioDbContext>();
            // SingleAsync also proves the first message left no row behind.
            Assert.Equal("1002", (await db.TransactionInmCEntity.SingleAsync(x => x.BillingPeriodId == _period)).MsgRef);
            Assert.Equal("1002", (await db.TransactionStagingEntity.SingleAsync(x => x.BillingPeriodId == _period)).MSGREF);
        }
    }
}
