/*
 * Exercises the month and per-order summary reports against orders saved through the order
 * service, checking each order's workflow state afterwards. Each test builds orders with Order,
 * persists them with Save and reads them back with State, and each of these helpers opens and
 * disposes its own fixture scope. The month test polls with Jobs.Until, for up to about ten
 * seconds, because it does not expect the state to have changed when GenerateReportAsync returns.
 * The per-order test reads states right after awaiting each call.
 */
using System.Text;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Business;
using GALREVAN.ZalroLio.Business.TransactionSummaries;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Periods
{
    [Collection(nameof(Fixture))]
    public class OrderTests(Fixture fixture)
    {
        /// <summary>
        /// Every saved row and lookup in this class goes under _app, and xUnit builds a new
        /// instance for each test, so each test sees only its own orders.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();
        /// <summary>
        /// The month both tests report on; an order dated in the next month is expected to be left
        /// alone by the April report.
        /// </summary>
        private static readonly DateTime April = new(2025, 4, 1);

        /// <summary>
        /// An order as the billing side makes it: channel Billing, its customer code in MAKT.
        /// </summary>
        internal static OrderGroup Order(DateTime date, string makt, string state = "DA_TAO", string channel = "Billing") => new()
        {
            Id = Guid.NewGuid(), OrderNumber = "DH-" + Guid.NewGuid().ToString("N")[..8], OrderDate = date, CreatedChannel = channel, WorkflowState = state,
            TrackingNumber = makt, MetadataObjs = makt == null ? new() : new() { new MetadataValue { FieldName = "MAKT", FieldValues = makt } }
        };

        /// <summary>
        /// Saves all orders in one SaveOrderDetailAsync call, in a scope that is disposed before
        /// returning.
        /// </summary>
        internal static async Task Save(Fixture fixture, Guid app, params OrderGroup[] orders)
        {
            using var scope = fixture.Scope();
            await scope.ServiceProvider.GetRequiredService<IOrderService>().SaveOrderDetailAsync(app, orders.ToList(), new RequestUser());
        }

        /// <summary>
        /// Reads the workflow state through FindAsync, passing the application id cast to OrderId;
        /// a new scope per read lets Jobs.Until call it again and again.
        /// </summary>
        internal static async Task<string> State(Fixture fixture, Guid app, Guid id)
        {
            using var scope = fixture.Scope();
            return (await scope.ServiceProvider.GetRequiredService<IOrderService>().FindAsync(id, (OrderId)app)).WorkflowState;
        }

        [Fact]
        public async Task The_months_reports_patch_its_billing_orders()
        {
            // Only this order has all three of MAKT, an April date and channel Billing, so it is
            // the one order the report should move.
            var order = Order(April, "KH01.1");
            var others = new[] { Order(April, null), Order(April.AddMonths(1), "KH02"), Order(April, "KH03", channel: "Shop") };
            await Save(fixture, _app, others.Append(order).ToArray());
            using var scope = fixture.Scope();

            // Only a non-empty result is checked here; what the report did is judged by the order
            // states below.
            Assert.False(string.IsNullOrEmpty(await scope.ServiceProvider.GetRequiredService<ITransactionSummariesServices>().GenerateReportAsync(_app, April, _actor)));
            // Both reports are made; the summary's state is the one kept.
            Assert.Equal("DA_GUI_BAO_CAO_TONG_HOP", await Jobs.Until(() => State(fixture, _app, order.Id), x => x != "DA_TAO"));
            // Orders without MAKT, of another month or of another channel stay as they were.
            foreach (var other in others)
                Assert.Equal("DA_TAO", await State(fixture, _app, other.Id));
        }

        [Fact]
        public async Task The_report_of_one_order_skips_a_report_already_filed()
        {
            // filed gets a summary file stored before the report runs; plain gets none.
            var filed = Order(April, "KH05");
            var plain = Order(April, "KH06");
            await Save(fixture, _app, filed, plain);
            using var scope = fixture.Scope();
            var content = Encoding.UTF8.GetBytes("summary report");
            // The file's code is the GUID made from the order id plus _BAO_CAO_TONG_HOP, the code
            // the test expects the service to look for when deciding that a summary is already
            // filed.
            await scope.ServiceProvider.GetRequiredService<IFileService>().CreateAsync(_app,
                new FileEntity { ObjectId = filed.Id, Code = GuidUtils.GenerateGuidFromString(filed.Id + "_BAO_CAO_TONG_HOP").ToString(), Name = "summary.pdf" },
                new FormFile(new MemoryStream(content), 0, content.Length, "file", "summary.pdf") { Headers = new HeaderDictionary() }, new RequestUser { UserId = _actor });
            var service = scope.ServiceProvider.GetRequiredService<ITransactionSummariesServices>();

            Assert.True(await service.GenerateReportByOrderAsync(_app, filed.Id, _actor));
            Assert.True(await service.GenerateReportByOrderAsync(_app, plain.Id, _actor));
            // Both calls return true, but filed ends in the detail-report state while plain ends
            // in the summary state.
            Assert.Equal("DA_GUI_BAO_CHI_TIET", await State(fixture, _app, filed.Id));
            Assert.Equal("DA_GUI_BAO_CAO_TONG_HOP", await State(fixture, _app, plain.Id));
        }
    }
}
