/*
 * Imports a Singtel call workbook through ITransactionSingtelServices.ProcessTransaction. It
 * checks the patch status and error list, the Singtel rows stored by worksheet row, and the
 * transaction rows that share their Ids. A row with a bad value is still stored, as an empty row
 * flagged with the error.
 */
using GALREVAN.ZalroLio.Business.TransactionSingtel;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Imports
{
    [Collection(nameof(Fixture))]
    public class SingtelImportTests(Fixture fixture) : IDisposable
    {
        /// <summary>
        /// Fresh per test instance, so queries by _period see only this test's rows in the shared
        /// database.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _period = Guid.NewGuid();
        private readonly ImportFiles _files = new();
        private static readonly DateTime Month = new(2025, 3, 1);

        /// <summary>
        /// Removes the workbooks written by this test.
        /// </summary>
        public void Dispose() => _files.Dispose();

        // The 32 columns of a Singtel call record, with the ones a test varies.
        private static object[] Call(string imn, object callDate, object duration, object timeOn, object amount) => new object[]
        {
            "V", "1", "TE", "01", "F", "L", 2025, 3, "Ship " + imn, imn, "Voice", "UIC1", callDate, "ACC1",
            "SG", "6561234567", "Singapore", duration, "SEC", timeOn, 1.5, 0, 0.25, amount, "T1", "Asia", "USD",
            "REF-" + imn, null, null, null, null
        };

        [Fact]
        public async Task Import_stores_the_calls_and_a_marked_row_for_a_bad_one()
        {
            // The call date appears both as the number 20250305 and as a real DateTime, and both
            // read as the same kind of date. Row 4's amount "abc" is not a number.
            var file = _files.Xlsx(
                new object[] { "CDKIND", "CALLDIR", "SVCMAIN" },
                Call("IMN1", 20250305, 60, "08:30:00", 1.75),
                Call("IMN2", new DateTime(2025, 3, 6), 125, "09:15:00", 3),
                Call("IMN3", 20250307, 30, "10:00:00", "abc"));
            using var scope = fixture.Scope();

            var patch = await scope.ServiceProvider.GetRequiredService<ITransactionSingtelServices>().ProcessTransaction(_app, Guid.NewGuid(), _period, file, Month);

            // One bad row still leaves the period at Transaction status.
            Assert.Equal(BillingPeriodStatusEnum.Transaction, patch.Status);
            Assert.Equal(new[] { "Dòng #4: Lỗi định dạng" }, patch.ExceptionList);
            var db = scope.ServiceProvider.GetRequiredService<ZalroLioDbContext>();
            var calls = await db.TransactionSingtelEntity.Where(x => x.BillingPeriodId == _period).OrderBy(x => x.Row).ToListAsync();
            // Row 4 keeps its worksheet row number, but none of its read values.
            Assert.Equal(new (int, string, DateTime?, int?, string, decimal?)[]
            {
                (2, "IMN1", new DateTime(2025, 3, 5), 60, "08:30:00", 1.75m),
                (3, "IMN2", new DateTime(2025, 3, 6), 125, "09:15:00", 3m),
                (4, null, null, null, null, null),
            }, calls.Select(x => (x.Row, x.IMN, x.CallDate, x.Duration, x.TimeOn, x.Amount)));
            // These are transaction rows, not staging rows, linked to each Singtel row by the same
            // Id.
            var transactions = await db.TransactionEntity.Where(x => x.BillingPeriodId == _period).ToListAsync();
            var byId = transactions.ToDictionary(x => x.Id);
            // CHIPHI takes the amount, SOLUONG the duration in seconds and FROM_IMN the IMN.
            Assert.Equal((1.75m, 60m, "IMN1", null), (byId[calls[0].Id].CHIPHI, byId[calls[0].Id].SOLUONG, byId[calls[0].Id].FROM_IMN, byId[calls[0].Id].Exception));
            Assert.Equal((3m, 125m, "REF-IMN2"), (byId[calls[1].Id].CHIPHI, byId[calls[1].Id].SOLUONG, byId[calls[1].Id].MSGREF));
            Assert.Equal("Lỗi định dạng", byId[calls[2].Id].Exception);
            // The details name the Amount column that failed.
            Assert.Contains("Amount", byId[calls[2].Id].ExceptionDetails);
        }
    }
}
