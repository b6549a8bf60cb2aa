/*
 * Feeds tab-separated KDDI call files through ITransactionKDDIServices.ProcessTransaction, with
 * service-kind categories for this test's application seeded into the shared fixture. The tests
 * check several results: header and trailer values, and totals on the returned patch. They also
 * check the stored call rows and the staging rows keyed by each call's TransactionId. They cover
 * how TYPE1 and TYPE2 give the corrected service type, kind, direction and technologies, and the
 * 14-column short layout.
 */
using System.Globalization;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.ZalroLio.Business.TransactionKDDI;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Imports
{
    [Collection(nameof(Fixture))]
    public class KDDIImportTests : IDisposable
    {
        /// <summary>
        /// Kept because the constructor both seeds categories and later tests open scopes from it.
        /// </summary>
        private readonly Fixture _fixture;
        /// <summary>
        /// A new application per instance keeps the categories seeded here from matching other
        /// tests' imports.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _period = Guid.NewGuid();
        private readonly ImportFiles _files = new();
        private static readonly DateTime Month = new(2025, 3, 1);

        /// <summary>
        /// The category list lives in the shared fixture and gains four entries per test instance,
        /// each tagged with that instance's _app.
        /// </summary>
        public KDDIImportTests(Fixture fixture)
        {
            _fixture = fixture;
            // The service kinds of this application: each category lists the corrected KDDI
            // service types it stands for; the technical one knows MULTI-1 only.
            lock (fixture.Categories.Categories)
                fixture.Categories.Categories.AddRange(new[]
                {
                    Category("kind-of-service", "KV", "KddiKindOfServiceId", "A", "MULTI-1"),
                    Category("sub-service", "01", "KddiSubServiceId", "A", "MULTI-1"),
                    Category("main-service", "TE", "KddiMainServiceId", "A", "MULTI-1"),
                    Category("from-to-technical", "F", "KddiTechnicalId", "MULTI-1"),
                });
        }

        public void Dispose() => _files.Dispose();

        /// <summary>
        /// Builds a category of the given type and code whose single metadata value under field
        /// lists the service types it matches.
        /// </summary>
        private BaseCategoryEntity Category(string type, string code, string field, params string[] texts) => new()
        {
            Id = Guid.NewGuid(), ApplicationId = _app, Type = type, Code = code,
            MetadataContentObjs = new() { new MetadataValue { Id = Guid.NewGuid(), FieldName = field, FieldValueTexts = texts.ToList() } }
        };

        // A record of the 16-column layout.
        private static string Record(string serial, string type1, string type2, string date, string unit, string charge) =>
            string.Join('\t', serial, "R", "REF" + serial, "VOICE", type1, type2, "43123456" + serial, "SHIP " + serial, date, "8424123456" + serial, "VIETNAM", unit, charge, "KDDI", "", "");

        [Fact]
        public async Task Import_reads_the_files_with_their_header_trailer_and_service_kinds()
        {
            // The carrier writes decimals with a point and the import reads them in the host's culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // The first file opens with a header line (date 20250331, KDD01, VNPT) and a
            // column-title line. The title line is skipped without an error.
            var first = _files.Text(
                "H\t20250331\tKDDI\tKDD01\t\t\tVNPT",
                "SERIAL\tREC\tREF",
                Record("1", "A", "MULTI-1", "202503051030", "3", "1.25"),
                Record("2", "C", "MULTI-1", "202503061200", "2", "2.5"));
            // Record 3's date "20251345" has month 13, so it cannot parse. The trailer gives a
            // record count of 3 and VNPT2.
            var second = _files.Text(
                Record("3", "A", "", "20251345", "1", "9"),
                "T\t3\t\t\t\t\tVNPT2");
            using var scope = _fixture.Scope();

            var patch = Assert.IsType<BillingPeriodPatchKDDIModel>(await scope.ServiceProvider.GetRequiredService<ITransactionKDDIServices>()
                .ProcessTransaction(_app, Guid.NewGuid(), _period, new[] { first, second }, true, Month));

            Assert.Equal(BillingPeriodStatusEnum.ThanhToanTyLePhuongTienGroupCode, patch.Status);
            Assert.Equal(new[] { "Dòng #1: Lỗi định dạng" }, patch.ExceptionList);
            // CREATN and CDAAIC come from the header, and CDAAIC2 from the trailer.
            // TotalTransaction counts all three records, bad one included, but AMOUNT sums only
            // the good charges: 1.25 + 2.5 = 3.75.
            Assert.Equal((new DateTime(2025, 3, 31), "KDD01", "VNPT2", 3, 3.75, 3.75), (patch.CREATN.Value, patch.CDAAIC, patch.CDAAIC2, patch.TotalTransaction.Value, patch.AMOUNT.Value, patch.AMOUNT_CALCULATE.Value));
            var db = scope.ServiceProvider.GetRequiredService<ZalroLioDbContext>();
            // Null SERIAL sorts last, putting the bad record, stored with empty fields, at index
            // 2.
            var calls = await db.TransactionKDDIEntity.Where(x => x.BillingPeriodId == _period).OrderBy(x => x.SERIAL == null).ThenBy(x => x.SERIAL).ToListAsync();
            Assert.Equal(new (string, string, string, string, string, string, string, string, DateTime?, decimal)[]
            {
                ("1", "MULTI-1", "KV", "01", "TE", "F", "1", "L", new DateTime(2025, 3, 5, 10, 30, 0), 1.25m),
                // TYPE1 "C" takes the place of MULTI-1, which no category lists: no kind, technical "C".
                ("2", "C", "", "", "", "C", "3", "C", new DateTime(2025, 3, 6, 12, 0, 0), 2.5m),
                (null, null, null, null, null, null, null, null, null, 0m),
            }, calls.Select(x => (x.SERIAL, x.TYPE2_CORRECT, x.CDKIND, x.SVCSUB, x.SVCMAIN, x.ORIGTECH, x.CALLDIR, x.DESTECH, x.CALLTIME, x.CHARGE)));
            // DESTINATION is the record's tenth field, "8424123456" + "1". REMARKS comes back
            // empty.
            Assert.Equal(("84241234561", ""), (calls[0].DESTINATION, calls[0].REMARKS));
            var staging = (await db.TransactionStagingEntity.Where(x => x.BillingPeriodId == _period).ToListAsync()).ToDictionary(x => x.Id);
            // Staging rows are keyed by the call's TransactionId, one per call including the bad
            // one.
            Assert.Equal(calls.Select(x => x.TransactionId).Order(), staging.Keys.Order());
            // CHIPHI is the charge, BITNUM the unit, MSGREF the reference and FROM_IMN the number
            // field "43123456" + "1".
            Assert.Equal((1.25m, 3m, "REF1", "431234561", "84241234561", null), (staging[calls[0].TransactionId].CHIPHI, staging[calls[0].TransactionId].BITNUM, staging[calls[0].TransactionId].MSGREF, staging[calls[0].TransactionId].FROM_IMN, staging[calls[0].TransactionId].DES, staging[calls[0].TransactionId].Exception));
            Assert.Equal("Lỗi định dạng", staging[calls[2].TransactionId].Exception);
            // The details name the DATE column that failed.
            Assert.Contains("DATE", staging[calls[2].TransactionId].ExceptionDetails);
            // All staging rows share the KDDI file type, LES "KDDI" and the import month.
            Assert.All(staging.Values, x => Assert.Equal((ProductConfigTypeEnum.FileKDDIDetailVisal, "KDDI", Month), (x.TransactionType, x.LES, x.THANG.Value)));
        }

        [Theory]
        // The service type the categories are looked up by, and the direction and destination
        // technology that TYPE1 gives.
        [InlineData("A", "", "A", "KV", "C", "1", "L")]
        [InlineData("A", "MULTI-2", "MULTI-2", "", "C", "1", "L")]
        [InlineData("C", "MULTI-2", "C", "", "C", "3", "C")]
        [InlineData("G3FAX", "", "Fax-C", "", "C", "1", "L")]
        [InlineData("PDN", "MULTI-1", "MULTI-1", "KV", "F", "0", "C")]
        public async Task Service_types_give_the_kind_direction_and_technology(string type1, string type2, string corrected, string kind, string origTech, string callDir, string desTech)
        {
            // One well-formed record with unit 1 and charge 1, so only the service types vary.
            var file = _files.Text(Record("1", type1, type2, "202503051030", "1", "1"));
            using var scope = _fixture.Scope();

            await scope.ServiceProvider.GetRequiredService<ITransactionKDDIServices>().ProcessTransaction(_app, Guid.NewGuid(), _period, new[] { file }, true, Month);

            // Each instance has its own period, so exactly one call is stored per run.
            var call = await scope.ServiceProvider.GetRequiredService<ZalroLioDbContext>().TransactionKDDIEntity.SingleAsync(x => x.BillingPeriodId == _period);
            Assert.Equal((corrected, kind, origTech, callDir, desTech), (call.TYPE2_CORRECT, call.CDKIND, call.ORIGTECH, call.CALLDIR, call.DESTECH));
        }

        [Fact]
        public async Task The_short_layout_reads_its_own_columns_and_other_lines_are_skipped()
        {
            // 14 columns: serial, -, service, service type, number, name, date, remarks,
            // destination, unit, charge, -, -, carrier.
            string Short(string serial, string remarks, string destination, string unit) =>
                string.Join('\t', serial, "", "VOICE", "MULTI-1", "4312345" + serial, "SHIP", "202503051030", remarks, destination, unit, "2", "", "", "KDDI");
            var file = _files.Text(
                "BILL\tNO",
                Short("1", "870123456", "MPDS", "0"),
                Short("2", "84241234", "VIETNAM", "3"),
                Short("3", "87", "VIETNAM", "1"),
                string.Join('\t', Enumerable.Repeat("x", 15)));
            using var scope = _fixture.Scope();

            var patch = await scope.ServiceProvider.GetRequiredService<ITransactionKDDIServices>().ProcessTransaction(_app, Guid.NewGuid(), _period, new[] { file }, true, Month);

            Assert.Equal(new[] { "Dòng #4: Lỗi định dạng" }, patch.ExceptionList);
            // Only the two good records' charges of 2 are summed; record 3's is left out.
            Assert.Equal(4, patch.AMOUNT);
            // SERIAL != null leaves out record 3, which is stored with empty fields.
            var calls = await scope.ServiceProvider.GetRequiredService<ZalroLioDbContext>().TransactionKDDIEntity.Where(x => x.BillingPeriodId == _period && x.SERIAL != null).OrderBy(x => x.SERIAL).ToListAsync();
            // A remark starting with 870 is a call to a ship; only an MPDS destination is kept;
            // a zero unit counts as 0.01.
            Assert.Equal(new[] { ("3", "MPDS", 0.01m, "KV", "F"), ("1", "84241234", 3m, "KV", "F") },
                calls.Select(x => (x.CALLDIR, x.DESTINATION, x.UNIT, x.CDKIND, x.ORIGTECH)));
        }
    }
}
