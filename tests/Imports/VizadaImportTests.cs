/*
 * Drives the Vizada fixed-width import through ITransactionVizadaServices.
 * ProcessTransactionHeader reads the two header lines into a period model. ProcessTransaction
 * reads every line, stores call events in TransactionVizadaEntity and in the staging table, and
 * takes the total from the trailer. Files are built in memory by Record, Call and Trailer, then
 * handed over by ImportFiles, which each test instance disposes. Each instance has its own
 * application and period ids, so database queries by BillingPeriodId see only the rows that test
 * wrote.
 */
using System.Globalization;
using GALREVAN.ZalroLio.Business.TransactionVizada;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Imports
{
    [Collection(nameof(Fixture))]
    public class VizadaImportTests(Fixture fixture) : IDisposable
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _period = Guid.NewGuid();
        private readonly ImportFiles _files = new();
        /// <summary>
        /// The month passed to ProcessTransaction; every staged row gets it as THANG.
        /// </summary>
        private static readonly DateTime Month = new(2025, 3, 1);

        /// <summary>
        /// xUnit builds a new instance per test and calls Dispose after it, so the files a test
        /// created are released with that test.
        /// </summary>
        public void Dispose() => _files.Dispose();

        // A fixed-width record: each field written at its offset, the rest blank.
        private static string Record(int length, params (int At, string Text)[] fields)
        {
            // Starts from spaces so unset fields read as blanks. For example, Record(5, (1, "ab"))
            // gives " ab  ". CopyTo throws if a field runs past the length.
            var line = new string(' ', length).ToCharArray();
            foreach (var (at, text) in fields)
                text.CopyTo(0, line, at, text.Length);
            return new string(line);
        }

        /// <summary>
        /// The six digits after VIZ00001 hold the creation date 250331, which the header test reads
        /// as 31 March 2025. The line ends with 230, which the import test expects back as RECLEN.
        /// </summary>
        private const string Header = "00VIZ00001250331REF-2025-03         230";
        /// <summary>
        /// Places the country, currency and year-month fields; the header test reads back VIETNAM,
        /// USD and 2503, the last as YEAMON in the metadata.
        /// </summary>
        private static readonly string Header2 = Record(78, (0, "0150100"), (10, "O"), (11, "VIETNAM"), (61, "USD"), (64, "00001000"), (72, "2"), (73, "2503"), (77, "S"));

        // A call-event record of 228 characters, the length the full layout reads.
        private static string Call(string callTime = "2503051030", string quantity = "0000000003", string charge = "0000012345", string unit = "SEC", string words = "000130") => Record(228,
            (0, "02"), (2, "CES0001"), (9, callTime), (19, "SHIPSIG1"), (39, "ORIGIN SHIP"), (71, "HANOI"), (103, "01"), (105, "02"),
            (107, words), (113, "00012345"), (121, quantity), (131, "MR0001"), (137, "1"), (138, charge), (148, "2"), (149, "SC0001"),
            (155, unit), (160, "000001"), (166, "F"), (167, "L"), (168, "TE"), (170, "01"), (172, "1"), (173, "0000000000"), (183, "N"),
            (197, "USD"), (200, "000123"), (206, "VNM"), (209, "103000"), (215, "000090"), (221, "000090"), (227, "Y"));

        /// <summary>
        /// Worked example: Trailer("0000000000012395", "2", "+") stands for +123.95, sixteen digits
        /// with the last two taken as decimals.
        /// </summary>
        private static string Trailer(string amount, string decimals, string sign) => "9900" + amount + decimals + sign;

        [Fact]
        public async Task Import_reads_the_headers_the_call_events_and_the_trailer()
        {
            // The period code shows the file date in the host's culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var file = _files.Text(Header, Header2, Call(), Call("2503061200", quantity: "0000000000", charge: "0000000050"), Call("25AB051030"), Trailer("0000000000012395", "2", "+"));
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ITransactionVizadaServices>();

            // The header step returns a period model; IsType fails the test if it returns any
            // other type.
            var header = Assert.IsType<BillingPeriodPatchVizadaModel>(await service.ProcessTransactionHeader(_app, Guid.NewGuid(), _period, file, true));
            Assert.Empty(header.ExceptionList);
            // The expected code is built from both headers and shows the file date as 31/03/2025.
            Assert.Equal(("VIZ0000150100 2503-31/03/2025", new DateTime(2025, 3, 31), "REF-2025-03", 230, "VIETNAM", "USD"),
                (header.Code, header.InvoiceDate.Value, header.REFEREN, header.RECLEN.Value, header.NATADM, header.CDCURR));
            Assert.Contains("{\"Id\":", header.MetadataContent);
            Assert.Contains("\"FieldName\":\"YEAMON\",\"FieldValues\":\"2503\"", header.MetadataContent);

            var patch = await service.ProcessTransaction(_app, Guid.NewGuid(), _period, file, true, Month);

            Assert.Equal(BillingPeriodStatusEnum.ProcessingSuccess, patch.Status);
            // Only the third call fails. Its message says #4 while its stored Row is 5: the import
            // counts lines from zero in messages and from one in Row.
            Assert.Equal(new[] { "Dòng #4: Lỗi định dạng" }, patch.ExceptionList);
            // The trailer gives 123.95, and the two valid charges add up to the same amount:
            // 123.45 + 0.50.
            Assert.Equal((123.95, 123.95), (Math.Round(patch.AMOUNT.Value, 2), Math.Round(patch.AMOUNT_CALCULATE.Value, 2)));
            var db = scope.ServiceProvider.GetRequiredService<ZalroLioDbContext>();
            var calls = await db.TransactionVizadaEntity.Where(x => x.BillingPeriodId == _period).OrderBy(x => x.Row).ToListAsync();
            // The call with an unreadable time still gets its row, but with no parsed values.
            Assert.Equal(new (int, DateTime?, decimal, decimal, string, string)[]
            {
                (3, new DateTime(2025, 3, 5, 10, 30, 0), 3m, 123.45m, "SHIPSIG1", "VNM"),
                // A charged call with no quantity gets a nominal 0.1.
                (4, new DateTime(2025, 3, 6, 12, 0, 0), 0.1m, 0.5m, "SHIPSIG1", "VNM"),
                (5, null, 0m, 0m, null, null),
            }, calls.Select(x => (x.Row, x.CALLTIME, x.BITNUM, x.TAXTOT, x.CALSIG, x.CNTRYCD)));
            // Staging rows share the ids of the call rows, so they are keyed by Id and looked up
            // through calls.
            var staging = (await db.TransactionStagingEntity.Where(x => x.BillingPeriodId == _period).ToListAsync()).ToDictionary(x => x.Id);
            Assert.Equal((123.45m, 3m, "MR0001", "HANOI", "ORIGIN SHIP", null), (staging[calls[0].Id].CHIPHI, staging[calls[0].Id].BITNUM, staging[calls[0].Id].MSGREF, staging[calls[0].Id].DES, staging[calls[0].Id].SOURCE, staging[calls[0].Id].Exception));
            // The failed row is staged with a short exception text, and its details name the
            // CALLTIME field.
            Assert.Equal("Lỗi định dạng", staging[calls[2].Id].Exception);
            Assert.Contains("CALLTIME", staging[calls[2].Id].ExceptionDetails);
            // Every staged row, failed or not, is typed as international telephone from VIZADA for
            // the month passed in.
            Assert.All(staging.Values, x => Assert.Equal((ProductConfigTypeEnum.IntlTelephone, "VIZADA", Month), (x.TransactionType, x.LES, x.THANG.Value)));
        }

        [Fact]
        public async Task A_staged_call_saved_again_is_updated_in_the_staging_table()
        {
            using var scope = fixture.Scope();
            var repository = scope.ServiceProvider.GetRequiredService<ITransactionVizadaRepository>();
            // The first save sets the creation date on this entity, which the last assertion
            // compares against.
            var call = new TransactionVizadaEntity { Id = Guid.NewGuid(), BillingPeriodId = _period, CES = "CES0001", TAXTOT = 1m };
            var actor = Guid.NewGuid();
            await repository.SaveAsync(_app, call, actor, true);

            // A second, freshly built entity with the same id and TAXTOT 2.
            await repository.SaveAsync(_app, new TransactionVizadaEntity { Id = call.Id, BillingPeriodId = _period, CES = "CES0001", TAXTOT = 2m }, actor, true);

            var staged = await scope.ServiceProvider.GetRequiredService<ZalroLioDbContext>().TransactionVizadaStagingEntity.AsNoTracking().SingleAsync(x => x.Id == call.Id);
            // The staged row takes the new TAXTOT but keeps the creation date from the first save.
            Assert.Equal((2m, call.CreatedOnDate), (staged.TAXTOT, staged.CreatedOnDate));
        }

        [Theory]
        // A duration in minutes is read again as HHmmss and kept in seconds.
        [InlineData("MIN", "000130", "0000000003", "0000012345", "SEC", 90)]
        [InlineData("KB", "000130", "0000000042", "0000012345", "KB", 42)]
        // A charged call with no quantity gets a nominal 0.1, a free one keeps 0.
        [InlineData("SEC", "000130", "0000000000", "0000000050", "SEC", 0.1)]
        [InlineData("SEC", "000130", "0000000000", "0000000000", "SEC", 0)]
        public async Task Call_event_quantities_follow_their_unit(string unit, string words, string quantity, string charge, string storedUnit, double bitnum)
        {
            // A file holding one call line and nothing else, so the single row found below belongs
            // to this test's period.
            var file = _files.Text(Call(unit: unit, words: words, quantity: quantity, charge: charge));
            using var scope = fixture.Scope();

            await scope.ServiceProvider.GetRequiredService<ITransactionVizadaServices>().ProcessTransaction(_app, Guid.NewGuid(), _period, file, true, Month);

            var call = await scope.ServiceProvider.GetRequiredService<ZalroLioDbContext>().TransactionVizadaEntity.SingleAsync(x => x.BillingPeriodId == _period);
            // Worked example for MIN: 000130 reads as 1 minute 30 seconds, so 90 is stored under
            // SEC and the quantity 3 is not used. For KB, the quantity 42 is kept as it stands.
            Assert.Equal((storedUnit, (decimal)bitnum), (call.UNIT, call.BITNUM));
        }

        [Theory]
        // The trailer's amount: digits, then how many of them are decimals, then the sign.
        [InlineData("0000000000012345", "2", "-", -123.45)]
        [InlineData("0000000000012345", "0", "+", 12345)]
        [InlineData("0000000000000100", "2", " ", 1)]
        public async Task The_trailer_gives_the_amount_with_its_decimals_and_sign(string digits, string decimals, string sign, double amount)
        {
            // A file holding only a trailer; with no call lines, nothing can add to the exception
            // list.
            var file = _files.Text(Trailer(digits, decimals, sign));
            using var scope = fixture.Scope();

            var patch = await scope.ServiceProvider.GetRequiredService<ITransactionVizadaServices>().ProcessTransaction(_app, Guid.NewGuid(), _period, file, true, Month);

            // With 2 decimals, 12345 gives 123.45, and the minus makes it negative. With 0
            // decimals, the digits stand as they are. A blank sign counts as positive, so 100 with
            // 2 decimals gives 1.
            Assert.Equal(amount, patch.AMOUNT.Value, 6);
            Assert.Empty(patch.ExceptionList);
        }

        [Fact]
        public async Task Malformed_headers_and_records_are_reported()
        {
            // A header with a bad date, a second header cut short, a record too long and one too
            // short: the header step reports the first two, the import keeps every line after the
            // first as an error row.
            var file = _files.Text("00VIZ00001253199REF-2025-03         230", "01SHORT", Call() + "XXX", Call().Substring(0, 200));
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ITransactionVizadaServices>();

            var header = Assert.IsType<BillingPeriodPatchVizadaModel>(await service.ProcessTransactionHeader(_app, Guid.NewGuid(), _period, file, true));
            Assert.Equal(2, header.ExceptionList.Count);
            // 253199 is not a valid date, so converting CREATN fails and InvoiceDate stays null
            // below.
            Assert.StartsWith("Dòng #1: Lỗi chuyển đổi định dạng CREATN với giá trị 253199", header.ExceptionList[0]);
            Assert.Equal("Dòng #2: Lỗi định dạng.", header.ExceptionList[1]);
            Assert.Null(header.InvoiceDate);

            var patch = await service.ProcessTransaction(_app, Guid.NewGuid(), _period, file, true, Month);
            // The import numbers the second to fourth lines #1 to #3, counting from zero.
            Assert.Equal(new[] { "Dòng #1: Lỗi định dạng", "Dòng #2: Lỗi định dạng", "Dòng #3: Lỗi định dạng" }, patch.ExceptionList);
            var staging = await scope.ServiceProvider.GetRequiredService<ZalroLioDbContext>().TransactionStagingEntity.Where(x => x.BillingPeriodId == _period).ToListAsync();
            // Call() is 228 characters, so appending XXX gives 231, which is over the 230 named in
            // the message.
            Assert.Contains(staging, x => x.ExceptionDetails.StartsWith("Độ dài dòng giao dịch lớn hơn 230!"));
            // Three rows, one for each line after the first, carry the format error.
            Assert.Equal(3, staging.Count(x => x.Exception == "Lỗi định dạng"));
        }
    }
}
