/*
 * Drives report execution through the fixture's report server: load, set parameters and render to
 * base64 JSON, a one-call download, and generating a PDF that goes both to a gateway and to the
 * file module. The fixture renders a text listing of the report path and each parameter, so
 * content asserts compare against that text. Failures take two forms: load, set and render return
 * Success false with a message prefix, while download throws ApplicationException and generate
 * returns null. What reached the gateway is read from fixture.ReportServer.GatewayFiles, keyed by
 * record id.
 */
using System.Text;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.ZalroLio.Business.BillingReport;
using GALREVAN.ZalroLio.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Reports
{
    [Collection(nameof(Fixture))]
    public class BillingReportExecutionTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        /// <summary>
        /// Rendered output is UTF-8 text here, so the asserts compare strings.
        /// </summary>
        private static string Text(byte[] content) => Encoding.UTF8.GetString(content);

        [Fact]
        public async Task Loads_a_report_sets_its_parameters_and_renders_it_to_json()
        {
            using var scope = fixture.Scope();
            var reports = scope.ServiceProvider.GetRequiredService<IBillingReportExecutionServices>();

            var loaded = await reports.LoadReportAsync("/Billing/Invoice");
            Assert.True(loaded.Success);
            // The execution id from LoadReportAsync ties the later calls together; Month is given
            // null and still counts among the two parameters returned.
            var set = await reports.SetReportParametersAsync(loaded.ExecutionId, new() { ["CustomerCode"] = "KH01", ["Month"] = null });
            Assert.True(set.Success);
            Assert.Equal(2, set.Parameters.Count);

            var rendered = await reports.RenderReportToJsonAsync(loaded.ExecutionId, "PDF");
            Assert.Equal((true, "PDF", "application/pdf"), (rendered.Success, rendered.Format, rendered.ContentType));
            // A null value goes as xsi:nil, which the stand-in renders as "(null)".
            Assert.Equal("Report: /Billing/Invoice\nCustomerCode: KH01\nMonth: (null)\n", Text(Convert.FromBase64String(rendered.Content)));
            // ContentLength is the count of decoded bytes, not the length of the base64 text.
            Assert.Equal(Convert.FromBase64String(rendered.Content).Length, rendered.ContentLength);
        }

        [Fact]
        public async Task An_unknown_report_parameter_or_execution_fails_with_the_message()
        {
            using var scope = fixture.Scope();
            var reports = scope.ServiceProvider.GetRequiredService<IBillingReportExecutionServices>();

            var missing = await reports.LoadReportAsync("/Billing/Missing");
            // A failed load leaves ExecutionId null.
            Assert.Equal((false, null), (missing.Success, missing.ExecutionId));
            Assert.StartsWith("Failed to load report: ", missing.Message);

            var loaded = await reports.LoadReportAsync("/Billing/Usage");
            // CustomerCode is not a parameter of /Billing/Usage, so setting it fails and
            // Parameters comes back null.
            var set = await reports.SetReportParametersAsync(loaded.ExecutionId, new() { ["CustomerCode"] = "KH01" });
            Assert.Equal((false, null), (set.Success, set.Parameters));
            Assert.StartsWith("Failed to set parameters: ", set.Message);

            // An unknown execution id fails at render in the same way: Success false and Content
            // null.
            var rendered = await reports.RenderReportToJsonAsync("no-such-execution", "PDF");
            Assert.Equal((false, null), (rendered.Success, rendered.Content));
            Assert.StartsWith("Failed to render report: ", rendered.Message);
        }

        [Fact]
        public async Task Downloads_a_rendered_report_with_its_file_name_and_content_type()
        {
            using var scope = fixture.Scope();
            var reports = scope.ServiceProvider.GetRequiredService<IBillingReportExecutionServices>();

            // Download loads, sets and renders in one call and returns a tuple; EXCEL maps to the
            // xlsx extension and the spreadsheet content type.
            var (data, fileName, contentType) = await reports.GetReportForDownloadAsync("/Billing/Usage", new() { ["Month"] = "01/03/2025" }, "EXCEL");
            Assert.Equal("Report: /Billing/Usage\nMonth: 01/03/2025\n", Text(data));
            // The file name is Report_ followed by a group of 8 digits and a group of 6 digits,
            // then the extension.
            Assert.Matches(@"^Report_\d{8}_\d{6}\.xlsx$", fileName);
            Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", contentType);

            // Without parameters none are set; an unknown format is its own extension.
            var csv = await reports.GetReportForDownloadAsync("/Billing/Archive/Invoice2024", new(), "csv");
            // Lowercase csv is not a known format: its content type is octet-stream and its
            // extension is the format itself.
            Assert.Equal(("Report: /Billing/Archive/Invoice2024\n", "application/octet-stream"), (Text(csv.Data), csv.ContentType));
            Assert.EndsWith(".csv", csv.FileName);

            // Unlike the separate calls, a report that fails to load makes the download throw.
            await Assert.ThrowsAsync<ApplicationException>(() => reports.GetReportForDownloadAsync("/Billing/Missing", new(), "pdf"));
        }

        [Fact]
        public async Task Generates_a_pdf_sends_it_to_the_gateway_and_stores_it_as_a_file()
        {
            using var scope = fixture.Scope();
            var reports = scope.ServiceProvider.GetRequiredService<IBillingReportExecutionServices>();
            // LoaiCuoc, Thang and NguoiCN reach the gateway as strings; the gateway's makh is
            // expected to be 0000115, not the record's MaKH.
            var record = new BillingReportModel { Id = Guid.NewGuid(), MaKH = "KH01", LoaiCuoc = 2, Thang = new DateTime(2025, 3, 1), NguoiCN = "billing" };

            var file = await reports.GenerateAndSendReportAsync(_app, _actor, "invoice-2025-03.pdf", "/Billing/Invoice", new() { ["CustomerCode"] = "KH01" }, record);

            var pdf = Encoding.UTF8.GetBytes("Report: /Billing/Invoice\nCustomerCode: KH01\n");
            var sent = fixture.ReportServer.GatewayFiles[record.Id.ToString()];
            // thang is the month in ISO 8601 form without an offset; authen_key is the key the
            // fixture configures for the gateway.
            Assert.Equal(("0000115", "2025-03-01T00:00:00", "2", "billing", "gateway-key"), (sent["makh"], sent["thang"], sent["loaicuoc"], sent["nguoicn"], sent["authen_key"]));
            // The gateway gets the rendered PDF as base64 in the files field.
            Assert.Equal(pdf, Convert.FromBase64String(sent["files"]));

            // The file module lists the stored file; it is found by its code and read from storage.
            var nodes = scope.ServiceProvider.GetRequiredService<INodeRepository>();
            // The stored file's node is found by a Code equal to the record id.
            var node = Assert.Single((await nodes.GetAllAsync(_app, new NodeQueryModel { IncludeFile = true })).Content, x => x.Code == record.Id.ToString());
            var stored = await scope.ServiceProvider.GetRequiredService<IFileService>().FindAsync(_app, node.Id);
            Assert.Equal((file.Id, "invoice-2025-03.pdf", record.Id), (stored.Id, stored.Name, stored.ObjectId));
            var storagePath = scope.ServiceProvider.GetRequiredService<FileSettings>().StoragePath;
            // The bytes on disk under StoragePath match what the gateway received.
            Assert.Equal(pdf, await File.ReadAllBytesAsync(Path.Combine(storagePath, stored.FileMetadataObject.FilePath)));

            // A report that does not render gives null and sends nothing.
            var failed = new BillingReportModel { Id = Guid.NewGuid() };
            // The missing report gives null and leaves no gateway entry for the record.
            Assert.Null(await reports.GenerateAndSendReportAsync(_app, _actor, "x.pdf", "/Billing/Missing", new(), failed));
            Assert.False(fixture.ReportServer.GatewayFiles.ContainsKey(failed.Id.ToString()));
        }

        [Fact]
        public async Task Sends_a_report_records_file_to_the_gateway_and_deletes_it_there()
        {
            using var scope = fixture.Scope();
            var reports = scope.ServiceProvider.GetRequiredService<IBillingReportExecutionServices>();
            var files = scope.ServiceProvider.GetRequiredService<IFileService>();
            // With IsUploadFile set, the test expects SendReportAsync to read the file stored
            // under the record's id, created below with that id.
            var record = new BillingReportModel { Id = Guid.NewGuid(), MaKH = "KH02", LoaiCuoc = 1, Thang = new DateTime(2025, 4, 1), IsUploadFile = true };
            var content = Encoding.UTF8.GetBytes("uploaded invoice");
            await files.CreateAsync(_app, new FileEntity { Id = record.Id, Code = "UP-01", Name = "upload.pdf" },
                new FormFile(new MemoryStream(content), 0, content.Length, "file", "upload.pdf") { Headers = new HeaderDictionary(), ContentType = "application/pdf" },
                new RequestUser { UserId = _actor });

            Assert.True(await reports.SendReportAsync(record, _app, _actor));
            var sent = fixture.ReportServer.GatewayFiles[record.Id.ToString()];
            Assert.Equal(content, Convert.FromBase64String(sent["files"]));
            // makh is again 0000115 and nguoicn is Admin, though the record sets no NguoiCN.
            Assert.Equal(("0000115", "Admin"), (sent["makh"], sent["nguoicn"]));

            // Delete removes the gateway entry for the record id.
            Assert.True(await reports.DeleteReportAsync(record.Id));
            Assert.False(fixture.ReportServer.GatewayFiles.ContainsKey(record.Id.ToString()));

            // An uploaded record with no stored file is not sent.
            var missing = new BillingReportModel { Id = Guid.NewGuid(), IsUploadFile = true };
            // With no file stored under its id, the upload record is not sent.
            Assert.False(await reports.SendReportAsync(missing, _app, _actor));
            Assert.False(fixture.ReportServer.GatewayFiles.ContainsKey(missing.Id.ToString()));

            // The gateway refuses a call with another key.
            var gateway = scope.ServiceProvider.GetRequiredService<GateInfoConfig>();
            // Builds the service by hand with a config that has the same URL but a different key;
            // its other dependencies come from the scope.
            var wrongKey = ActivatorUtilities.CreateInstance<BillingReportExecutionServices>(scope.ServiceProvider, new GateInfoConfig { ServerUrl = gateway.ServerUrl, AuthenKey = "wrong-key" });
            // This record carries its content in Files instead of an upload.
            var refused = new BillingReportModel { Id = Guid.NewGuid(), Files = Convert.ToBase64String(content) };
            // The gateway rejects the call, so SendReportAsync returns false and stores nothing
            // under the record id.
            Assert.False(await wrongKey.SendReportAsync(refused, _app, _actor));
            Assert.False(fixture.ReportServer.GatewayFiles.ContainsKey(refused.Id.ToString()));
        }
    }
}
