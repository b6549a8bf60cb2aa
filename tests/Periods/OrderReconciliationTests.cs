/*
 * Covers the order-reconciliation service: saving and querying orders, patching and deleting them,
 * the invoice import with its matching step, and sending an invoice notice by SMS and email. Each
 * test takes its services from one fixture scope, and a new application id per test instance keeps
 * its orders apart from those of other tests. The SMS and email tests read what the fixture's Sms
 * and Email recorders captured. The contact details come from an extended customer profile saved
 * under the order's customer code.
 */
using System.Text;
using System.Text.RegularExpressions;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.ZalroLio.Business.CustomerExtended;
using GALREVAN.ZalroLio.Business.OrderReconciliation;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Entities.CustomerProfileExtended;
using GALREVAN.ZalroLio.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Periods
{
    [Collection(nameof(Fixture))]
    public class OrderReconciliationTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();
        /// <summary>
        /// Orders here are dated in April 2025, and the notices show 04/2025.
        /// </summary>
        private static readonly DateTime April = new(2025, 4, 1);

        [Fact]
        public async Task Save_page_find_patch_and_delete()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IOrderReconciliationService>();
            // Saves two orders: one in April and verified, one in May and not verified, so the
            // page queries below can tell them apart.
            var saved = (await service.SaveAsync(_app, new[]
            {
                new OrderReconciliationModel { Code = "20250401-KH01", Name = "Order KH01", CustomerName = "Ocean Ltd", OrderDate = April, IsVerified = true },
                new OrderReconciliationModel { Code = "20250501-KH02", Name = "Order KH02", CustomerName = "River Ltd", OrderDate = April.AddMonths(1), IsVerified = false },
            }, _actor)).ToList();

            // A filter date of 10 April finds the order dated 1 April and not the May one, so the
            // filter does not need the exact day.
            Assert.Equal(saved[0].Id, Assert.Single((await service.GetPageAsync(_app, new OrderReconciliationQueryModel { OrderDate = April.AddDays(9) })).Content).Id);
            // The search text RIVER matches River Ltd whatever its case, together with the
            // verified flag.
            Assert.Equal(saved[1].Id, Assert.Single((await service.GetPageAsync(_app, new OrderReconciliationQueryModel { FullTextSearch = "RIVER", IsVerified = false })).Content).Id);
            // The code filter matches a part of both codes, ignoring case.
            Assert.Equal(2, (await service.GetPageAsync(_app, new OrderReconciliationQueryModel { Code = "-kh0" })).Content.Count());

            // A patch changes only the name and description it sets.
            await service.PatchUpdateAsync(_app, new OrderReconciliationPatchModel { Id = saved[0].Id, Name = " ", Description = "checked" }, _actor);
            var found = await service.FindAsync(_app, saved[0].Id);
            // The blank name left the stored name as it was, the description took the new value,
            // and the customer name was not touched.
            Assert.Equal(("Order KH01", "checked", "Ocean Ltd"), (found.Name, found.Description, found.CustomerName));

            await service.DeleteAsync(_app, saved[0].Id);
            Assert.Null(await service.FindAsync(_app, saved[0].Id));
            // Deleting an id that no longer exists throws ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, saved[0].Id));
        }

        [Fact]
        public async Task Import_stops_at_its_TSQL_sync_and_matching_fills_the_invoice_of_known_codes()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IOrderReconciliationService>();
            // An empty file id is rejected with ArgumentException, and an id with no stored file
            // gives FileNotFoundException.
            await Assert.ThrowsAsync<ArgumentException>(() => service.ProcessOrder(_app, _actor, Guid.Empty));
            await Assert.ThrowsAsync<FileNotFoundException>(() => service.ProcessOrder(_app, _actor, Guid.NewGuid()));
            // The workbook is not read: SyncOrder, the import's first step, is T-SQL (UPDATE ... FROM ... JOIN).
            var content = Encoding.UTF8.GetBytes("invoice workbook");
            // A stored file is needed to get past the file lookup to the sync step; its bytes are
            // not a workbook.
            var file = await scope.ServiceProvider.GetRequiredService<IFileService>().CreateAsync(_app, new FileEntity { Name = "invoices.xlsx" },
                new FormFile(new MemoryStream(content), 0, content.Length, "file", "invoices.xlsx") { Headers = new HeaderDictionary() }, new RequestUser { UserId = _actor });
            // The fixture's database is SQLite, which rejects the T-SQL of the sync, so the import
            // ends there with SqliteException.
            await Assert.ThrowsAsync<Microsoft.Data.Sqlite.SqliteException>(() => service.ProcessOrder(_app, _actor, file.Id));

            // Matching, which the import runs on the rows it reads: rows are matched by code, the
            // ones matching nothing are dropped.
            var order = await service.SaveAsync(_app, new OrderReconciliationModel { Code = $"20250401-{_app:N}", CustomerName = "Ocean Ltd", OrderFormTotal = 120 }, _actor);
            var repository = scope.ServiceProvider.GetRequiredService<IOrderReconciliationRepository>();
            // Each row is looked up by Code. Only the first has a stored order, and its invoice
            // fields are written onto that order.
            var matched = await repository.FindAndSaveAsync(_app, new[]
            {
                new OrderReconciliationEntity { Code = order.Code, InvoiceNumber = "0000123", InvoiceTotal = 120, InvoiceCustomerName = "Ocean Ltd", InvoiceDate = April.AddDays(6) },
                new OrderReconciliationEntity { Code = $"20250401-none-{_app:N}", InvoiceNumber = "0000124" },
            }, _actor);
            // Only matched orders are returned; the second code finds nothing and is dropped.
            Assert.Equal(order.Id, Assert.Single(matched).Id);
            var found = await service.FindAsync(_app, order.Id);
            Assert.Equal(("0000123", 120d, "Ocean Ltd", April.AddDays(6)), (found.InvoiceNumber, found.InvoiceTotal, found.InvoiceCustomerName, found.InvoiceDate.Value));
            // The dropped row was not added as a new order, so this app still has one.
            Assert.Single((await service.GetPageAsync(_app, new OrderReconciliationQueryModel())).Content);
        }

        [Fact]
        public async Task Sends_the_invoice_by_SMS_and_by_the_templates_email()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IOrderReconciliationService>();
            // A customer code unique to this test, so the recorder's SMS is picked out by the code
            // at the end of its message.
            var customer = "KH" + _app.ToString("N")[..6];
            var record = await service.SaveAsync(_app, new OrderReconciliationModel
            {
                CustomerId = customer, CustomerName = "Công ty Đại Dương", OrderDate = April, InvoiceTotal = 21015000,
                InvoiceCode = "1", InvoiceSubCode = "C25TAA", InvoiceNumber = "0000123", InvoiceId = "TRA-CUU-9", InvoiceDate = April.AddDays(6)
            }, _actor);
            // The amount as the notices must show it: 21015000 with group separators of the
            // current culture.
            var total = string.Format("{0:#,##0}", 21015000d);
            // The phone number and email address used for sending come from this profile, found by
            // the order's customer id.
            await scope.ServiceProvider.GetRequiredService<ICustomerExtendedService>().SaveCustomerProfileExtended(_app,
                new CustomerProfileExtendedEntity { RespartnerCode = customer, DienThoai = "0912345678", Email = "ketoan@daiduong.test" }, new RequestUser { UserId = _actor });

            Assert.Equal(record.Id, (await service.SendSMSAsync(_app, record.Id)).Id);
            var sms = Assert.Single(fixture.Sms.Sent, x => x.Message.EndsWith(customer));
            Assert.Equal("0912345678", sms.PhoneNumber);
            // The SMS drops diacritics and uses capitals, so Công ty Đại Dương becomes Cong ty Dai
            // Duong. The due date 25/04/2025 falls in the April of the order.
            Assert.Equal($"KH Cong ty Dai Duong. HOA DON DVVT THANG 04/2025 CUA QUY KHACH LA {total}. VUI LONG THANH TOAN TRUOC 25/04/2025. MA KH {customer}", sms.Message);

            await service.SendEmailAsync(_app, record.Id);
            var mail = Assert.Single(fixture.Email.Sent, x => x.ApplicationId == _app);
            Assert.Equal("ketoan@daiduong.test", mail.To);
            Assert.Equal("Hóa đơn dịch vụ viễn thông tháng 04/2025 - TTDVKH Fensatro", mail.Subject);
            Assert.Contains($"Quý khách Công ty Đại Dương (mã khách hàng {customer})", mail.Body);
            // The invoice date of 7 April is shown as 07/04/2025.
            Assert.Contains("Mẫu số: 1, ký hiệu: C25TAA, số: 0000123, ngày lập: 07/04/2025", mail.Body);
            Assert.Contains("Mã tra cứu: TRA-CUU-9", mail.Body);
            Assert.Contains($"Số tiền: {total}; tổng tiền: {total}; trả trước: 0; còn lại: {total}", mail.Body);
            // 21,015,000 is spelled out in Vietnamese words.
            Assert.Contains("Bằng chữ: hai mươi mốt triệu mười lăm nghìn đồng", mail.Body);
            Assert.Contains("trước ngày 25/04/2025", mail.Body);
            // No run of capitals joined by underscores is left in the body.
            Assert.DoesNotMatch("[A-Z]+_[A-Z_]+", mail.Body);
        }
    }
}
