/*
 * Imports VT02 usage workbooks through ITransactionVT02Services.ProcessTransaction. The charges
 * are converted at the exchange rate of the unlock ledger for the application and month. The tests
 * check the patch status and its error list, which is also kept as JSON. They also check the VT02
 * rows and transaction rows, which share Ids. Rows that fail to read are reported and not stored.
 */
using GALREVAN.ZalroLio.Business.TransactionVT02;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Entities.UnlockLedger;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Imports
{
    [Collection(nameof(Fixture))]
    public class VT02ImportTests(Fixture fixture) : IDisposable
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();
        private readonly Guid _period = Guid.NewGuid();
        private readonly ImportFiles _files = new();
        private static readonly DateTime Month = new(2025, 3, 1);

        public void Dispose() => _files.Dispose();

        [Fact]
        public async Task Import_converts_the_charges_at_the_ledger_rate_and_reports_bad_rows()
        {
            // Worksheet row 4 has no mobile and is skipped without an error. Row 5's charge "n/a"
            // is reported. Row 3 has no end time.
            var file = _files.Xlsx(
                new object[] { "Mobile", "Region", "Service", "LES", "Charges", "Period", "Month", "Start", "End" },
                new object[] { "0901000001", "AOR-E", "Voice", "LES-A", 12.5, Month, Month, new DateTime(2025, 3, 5, 8, 30, 0), new DateTime(2025, 3, 5, 8, 45, 0) },
                new object[] { "0901000002", "IOR", "Data", "LES-B", 2, Month, Month, new DateTime(2025, 3, 6), null },
                new object[] { null, "IOR", "Data" },
                new object[] { "0901000003", "IOR", "Data", "LES-B", "n/a", Month, Month });
            using var scope = fixture.Scope();
            var db = scope.ServiceProvider.GetRequiredService<ZalroLioDbContext>();
            // A rate of 25000 turns 12.5 into 312500 and 2 into 50000.
            db.UnlockLedgers.Add(new UnlockLedgerEntitty { Id = Guid.NewGuid(), ApplicationId = _app, Year = 2025, Month = Month, ExchangeRate = 25000 });
            await db.SaveChangesAsync();

            var patch = await scope.ServiceProvider.GetRequiredService<ITransactionVT02Services>().ProcessTransaction(_app, _actor, _period, file, Month);

            Assert.Equal(BillingPeriodStatusEnum.Uploaded, patch.Status);
            Assert.StartsWith("Dòng #5: Lỗi chuyển đổi định dạng Charges với giá trị n/a", Assert.Single(patch.ExceptionList));
            // Exception holds the error list serialized as JSON.
            Assert.Equal(Newtonsoft.Json.JsonConvert.SerializeObject(patch.ExceptionList), patch.Exception);
            // Rows 4 and 5 leave nothing behind; only rows 2 and 3 are stored.
            var rows = await db.TransactionVT02Entity.Where(x => x.BillingPeriodId == _period).OrderBy(x => x.Row).ToListAsync();
            Assert.Equal(new (int, string, string, decimal?, decimal?, DateTime?, DateTime?)[]
            {
                (2, "0901000001", "AOR-E", 12.5m, 312500m, new DateTime(2025, 3, 5, 8, 30, 0), new DateTime(2025, 3, 5, 8, 45, 0)),
                (3, "0901000002", "IOR", 2m, 50000m, new DateTime(2025, 3, 6), null),
            }, rows.Select(x => (x.Row, x.Mobile, x.OCEAN, x.Charges, x.THANHTIEN, x.StartDate, x.EndDate)));
            var transactions = await db.TransactionEntity.Where(x => x.BillingPeriodId == _period).OrderBy(x => x.MSGREF).ToListAsync();
            // Each stored VT02 row has a transaction row with the same Id.
            Assert.Equal(rows.Select(x => x.Id), transactions.Select(x => x.Id));
            // Every transaction gets the DTSO_VT02 type, LES "VT02" and the import month.
            Assert.All(transactions, x => Assert.Equal((ProductConfigTypeEnum.DTSO_VT02, "VT02", Month), (x.TransactionType, x.LES, x.THANG.Value)));
            Assert.Equal(new[] { (12.5m, 312500m), (2m, 50000m) }, transactions.Select(x => (x.CHIPHI, x.THANHTIEN)));
        }

        [Fact]
        public async Task Without_a_ledger_month_the_charge_is_kept_as_read()
        {
            // This instance's _app is new, so no ledger row exists for it.
            var file = _files.Xlsx(
                new object[] { "Mobile", "Region", "Service", "LES", "Charges" },
                new object[] { "0901000001", "AOR-E", "Voice", "LES-A", 12.5 },
                new object[] { "0901000002", "AOR-E", "Voice", "LES-A", null });
            using var scope = fixture.Scope();

            var patch = await scope.ServiceProvider.GetRequiredService<ITransactionVT02Services>().ProcessTransaction(_app, _actor, _period, file, Month);

            // A blank charge is no number: the row is reported, not stored as 0.
            Assert.StartsWith("Dòng #3: Lỗi chuyển đổi định dạng Charges", Assert.Single(patch.ExceptionList));
            var db = scope.ServiceProvider.GetRequiredService<ZalroLioDbContext>();
            // With no ledger rate, THANHTIEN equals the charge 12.5 as read.
            Assert.Equal(12.5m, (await db.TransactionVT02Entity.SingleAsync(x => x.BillingPeriodId == _period)).THANHTIEN);
            Assert.Equal(12.5m, (await db.TransactionEntity.SingleAsync(x => x.BillingPeriodId == _period)).THANHTIEN);
        }
    }
}
