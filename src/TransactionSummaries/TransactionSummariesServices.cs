/*
 * Turns a month's transaction summaries into customer orders and then sets report workflow states
 * on those orders. CreateOrdersAsync runs the ETL, clears that month's orders through the client,
 * and feeds summary pages row by row into ProcessOrderGroupAsync. That method folds consecutive
 * rows with the same MAKT into one OrderGroup and consecutive rows with the same NHOM label into
 * one line item, so grouping depends on the repository's row order. Finished groups are saved 250
 * at a time by CreateOrderJobAsync, then GenerateReportJobAsync is queued on Hangfire.
 * GenerateReportAsync and GenerateReportByOrderAsync rerun that job for orders that already exist,
 * skipping reports whose file codes are found.
 */
using Hangfire;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Client;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.ZalroLio.Business.BillingReport;
using GALREVAN.ZalroLio.Business.OrderReconciliation;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System.Text.RegularExpressions;

namespace GALREVAN.ZalroLio.Business.TransactionSummaries;

public sealed class TransactionSummariesServices : ITransactionSummariesServices
{
    private readonly ITransactionSummariesRepository _repository;
    private readonly IBillingReportExecutionServices _billingReportExecutionServices;
    private readonly IOrderServiceClient _orderServiceClient;
    private readonly IOrderReconciliationRepository _orderReconciliationRepository;
    private readonly IFileService _fileService;
    private readonly OrderService.Business.IOrderService _orderService;

    public TransactionSummariesServices(ITransactionSummariesRepository repository,
        OrderService.Business.IOrderService orderService,
        IOrderServiceClient orderServiceClient,
        IBillingReportExecutionServices billingReportExecutionServices,
        IFileService fileService,
        IOrderReconciliationRepository orderReconciliationRepository)
    {
        _repository = repository;
        _orderService = orderService;
        _orderServiceClient = orderServiceClient;
        _billingReportExecutionServices = billingReportExecutionServices;
        _fileService = fileService;
        _orderReconciliationRepository = orderReconciliationRepository;
    }

    /// <summary>
    /// Maps each NHOM value to the Vietnamese label used in line item names. Unlisted values fall
    /// back to "NONE". Item names also decide merging, so values sharing a label merge into one
    /// item.
    /// </summary>
    private string GetNameOfNHOMEnum(NHOMEnum item)
    {
        return item switch
        {
            NHOMEnum.NONE => "NONE",
            NHOMEnum.Inmarsat => "Dịch vụ Inmarsat tháng",
            NHOMEnum.VSAT => "Dịch vụ VSAT tháng",
            NHOMEnum.MobilePhone => "Dịch vụ Điện thoại tàu bờ tháng",
            NHOMEnum.UMC => "Dịch vụ Quản lý tàu tháng",
            NHOMEnum.PayForVTQT => "Dịch vụ thanh toán cước VTQT",
            NHOMEnum.GTGT => "Dịch vụ GTGT tháng",
            NHOMEnum.ViVutBiem => "Dịch vụ viễn thông quốc tế",
            _ => "NONE"
        };
    }

    /// <summary>
    /// Works through Orders in slices of 250. For 600 orders the slices start at 0, 250 and 500,
    /// with sizes 250, 250 and 100. Each slice is saved through the order service, then created
    /// through the client, then written as reconciliation rows, in that order.
    /// </summary>
    public async Task CreateOrderJobAsync(Guid applicationId, OrderSaveModel model, Guid actorId)
    {
        var i = 0;
        while (i < model.Orders.Count)
        {
            var batch = model.Orders.Skip(i).Take(250).ToList();

            // Select is deferred, so these entities are built only when SaveAsync enumerates them.
            // Address is the Line1 of the address whose OrderAddressId string equals
            // CustomerAddressId, or null if none matches. OrderFormsTotal.Value throws when the
            // total is null. Code is OrderDate as yyyyMMdd, a dash, then the tracking number.
            var batchOrderReconciliationEntity = batch.Select(x => new OrderReconciliationEntity
            {
                Id = x.Id,
                OrderId = x.Id,
                CustomerId = x.CustomerId,
                TrackingNumber = x.TrackingNumber,
                CustomerName = x.CustomerName,
                Address = x.Addresses.FirstOrDefault(y => y.OrderAddressId.ToString() == x.CustomerAddressId)?.Line1,
                OrderDate = x.OrderDate,
                OrderNumber = x.OrderNumber,
                Name = x.CustomerName,
                OrderFormTotal = (double)x.OrderFormsTotal.Value,
                Code = $"{x.OrderDate:yyyyMMdd}-{x.TrackingNumber}"
            });

            await _orderService.SaveOrderDetailAsync(applicationId, batch, new RequestUser
            {
                UserId = actorId
            });

            await _orderServiceClient.CreateOrdersAsync(applicationId, batch);

            Console.WriteLine("Tạo đơn hàng thành công: " + batch.FirstOrDefault()?.OrderNumber);

            await _orderReconciliationRepository.SaveAsync(applicationId, batchOrderReconciliationEntity, actorId);

            i += 250;
        }
    }

    /// <summary>
    /// For each order, derives two file Guids from the order Id plus a report suffix. It then
    /// decides which workflow state to patch onto the order.
    /// </summary>
    public async Task GenerateReportJobAsync(Guid applicationId, OrderSaveModel model, Guid actorId)
    {
        var i = 0;
        while (i < model.Orders.Count)
        {
            var item = model.Orders[i];
            var generateReport1 = true;
            var generateReport2 = true;
            var fileId1 = GuidUtils.GenerateGuidFromString(item.Id.ToString() + "_BAO_CAO_CHI_TIET");
            var fileId2 = GuidUtils.GenerateGuidFromString(item.Id.ToString() + "_BAO_CAO_TONG_HOP");
            // When CheckExist is false, as on the CreateOrdersAsync path, no lookup happens and
            // both reports count as due.
            if (model.CheckExist)
            {
                var files = await _fileService.ListFilesByRelatedObjectAsync(applicationId, item.Id, new FileQueryModel
                {
                    RelatedObjectId = item.Id
                });
                // A report is skipped only when a listed file's Code equals that Guid's string. If
                // the list is null, both reports stay due.
                if (files?.FirstOrDefault(x => x.Code == fileId1.ToString()) != null)
                {
                    generateReport1 = false;
                }
                if (files?.FirstOrDefault(x => x.Code == fileId2.ToString()) != null)
                {
                    generateReport2 = false;
                }
            }

            // TrackingNumber is reloaded from the MAKT metadata. Orders without that metadata get
            // no patch at all.
            item.TrackingNumber = item.MetadataObjs.FirstOrDefault(x => x.FieldName == "MAKT")?.FieldValues;
            if (item.TrackingNumber != null)
            {
                // If both reports are due, this state is overwritten just below, so the order ends
                // in DA_GUI_BAO_CAO_TONG_HOP.
                if (generateReport1)
                {
                    Console.WriteLine($"Begin generate report BangKe_ChiTiet_AAIC");
                    Dictionary<string, string> criteria = new Dictionary<string, string>();
                    criteria.Add("THANG", $"{model.InvoiceDate:yyyy-MM-dd}");
                    criteria.Add("TENKH", $"0000115.1");
                    item.WorkflowState = OderWorkflowStateEnum.DA_GUI_BAO_CHI_TIET.ToString();
                }

                if (generateReport2)
                {
                    item.WorkflowState = OderWorkflowStateEnum.DA_GUI_BAO_CAO_TONG_HOP.ToString();
                }

                // If neither report is due, the order's existing WorkflowState is sent back
                // unchanged along with its metadata.
                await _orderService.PatchUpdateAsync(applicationId, new OrderPatchRequestModel { Id = item.Id, WorkflowState = item.WorkflowState, MetadataObjs = item.MetadataObjs }, new RequestUser
                {
                    UserId = actorId
                });
            }

            i++;
        }
    }

    /// <summary>
    /// Runs the ETL and deletes the month's orders through the client before rebuilding. It then
    /// pages the summaries into order groups, saves them, and queues the report job. A failure
    /// after the delete does not restore what was deleted.
    /// </summary>
    public async Task<BillingPeriodPatchModel> CreateOrdersAsync(Guid applicationId, DateTime invoiceDate, Guid actorId)
    {
        System.Diagnostics.Stopwatch st = new System.Diagnostics.Stopwatch();

        Console.WriteLine("Bắt đầu tính toán: " + invoiceDate.ToString("yyyy-MM-dd"));

        //thực thi ETL
        await _repository.CalculateAsync(invoiceDate, applicationId, actorId);

        await _orderServiceClient.DeleteOrdersAsync(applicationId, invoiceDate);

        // Returned with AMOUNT 0 as set here.
        var billingPeriodPatchModel = new BillingPeriodPatchModel()
        {
            AMOUNT = 0,
        };

        st.Start();
        var page = 1;
        bool hasMoreData = true;
        var currentOrderGroups = new List<OrderGroup>();
        // A null TrackingNumber tells ProcessOrderGroupAsync that no group is open yet, so the
        // first row reuses this object.
        var currentOrderGroup = new OrderGroup
        {
            IsSync = true,
            CustomerId = null,
            OrderNumber = null,
            BillingCurrency = "VND",
            CreatedChannel = "Billing",
            Type = "Order",
            WorkflowState = OderWorkflowStateEnum.DA_TAO.ToString(),
            StatusEnumObj = OrderStatusEnum.OrderCreated
        };

        var currentLineItems = new List<OrderLineItem>();
        var currentLineItem = new OrderLineItem();

        while (hasMoreData)
        {
            try
            {
                // Each page holds 500 rows. The repository's month filter and MaHS/NHOM ordering
                // decide which rows come next to each other.
                var transactionPage = await _repository.GetPageAsync(applicationId, new TransactionSummariesQueryModel
                {
                    CurrentPage = page,
                    PageSize = 500,
                    InvoiceDate = invoiceDate
                });

                foreach (var transaction in transactionPage.Content)
                {
                    (currentOrderGroup, currentLineItems, currentLineItem) = await ProcessOrderGroupAsync(
                        applicationId,
                        invoiceDate,
                        transaction,
                        currentOrderGroup,
                        currentLineItems,
                        currentLineItem,
                        currentOrderGroups);
                }

                // Paging stops once the current page reaches TotalPages. For example, 1,200 rows
                // give pages of 500, 500 and 200, and the loop ends after page 3.
                hasMoreData = transactionPage.CurrentPage < transactionPage.TotalPages;
                page++;
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so no orders are saved or queued for this
                // run.
                Console.WriteLine("Tính toán lỗi: " + ex.Message);
                throw;
            }
        }

        // Thêm nốt nhóm đang xử lý nếu chưa trong danh sách
        if (currentOrderGroup.TrackingNumber != null)
        {
            // Closes the last open group the same way ProcessOrderGroupAsync closes one when MAKT
            // changes. The open item is added only if no item with its name is already listed.
            if (!currentLineItems.Any(x => x.ItemName == currentLineItem.ItemName))
            {
                currentLineItems.Add(currentLineItem);
            }

            currentOrderGroup.OrderFormEntities = new List<OrderForm>
            {
                new OrderForm
                {
                    Name = "Default",
                    OrderId = currentOrderGroup.Id,
                    BillingAddressId = "BillingAddress",
                    Type = "Default",
                    StatusObj = OrderStatusEnum.OrderCreated,
                    IsSync = true,
                    LineItemEntities = currentLineItems
                }
            };
            // The order total is the sum of item PlacedPrice values: items of 1,000 and 2,500 give
            // 3,500.
            currentOrderGroup.OrderFormsTotal = (decimal)currentLineItems.Sum(x => x.PlacedPrice);
            currentOrderGroups.Add(currentOrderGroup);
        }

        // Every group of the month is held in memory until this point, then saved in 250-order
        // slices.
        await CreateOrderJobAsync(applicationId, new OrderSaveModel
        {
            Orders = currentOrderGroups,
            InvoiceDate = invoiceDate
        }, actorId);

        // Hangfire serializes these arguments into the job, so the job works from that copy with
        // CheckExist false.
        BackgroundJob.Enqueue(() => GenerateReportJobAsync(applicationId, new OrderSaveModel
        {
            Orders = currentOrderGroups.ToList(),
            InvoiceDate = invoiceDate
        }, actorId));

        // The elapsed time starts after the ETL and delete, so it covers only grouping, saving and
        // queuing.
        Console.WriteLine("Hoàn thành tính toán: " + st.ElapsedMilliseconds + "ms");

        st.Stop();

        return billingPeriodPatchModel;
    }

    /// <summary>
    /// Advances a small state machine by one summary row and returns the updated group, item list
    /// and open item, since reassigning the parameters would not reach the caller. Rows (A.1,
    /// Inmarsat, 100), (A.1, Inmarsat, -40), (A.1, VSAT, 50), then B.2 give group A.1 two items:
    /// Inmarsat at 140 and VSAT at 50. Group A.1 is closed when B.2 arrives.
    /// </summary>
    private async Task<(OrderGroup currentOrderGroup, List<OrderLineItem> currentLineItems, OrderLineItem currentLineItem)> ProcessOrderGroupAsync(
        Guid applicationId,
        DateTime invoiceDate,
        TransactionSummariesEntity transaction,
        OrderGroup currentOrderGroup,
        List<OrderLineItem> currentLineItems,
        OrderLineItem currentLineItem,
        List<OrderGroup> currentOrderGroups)
    {
        // Nếu mã khách hàng khác với nhóm hiện tại thì kết thúc nhóm hiện tại và tạo nhóm mới
        if (currentOrderGroup.TrackingNumber != transaction.MAKT)
        {
            // A null TrackingNumber means this is the first row, so there is nothing to close and
            // the initial object is filled in instead.
            if (currentOrderGroup.TrackingNumber != null)
            {
                // Thêm các dòng đơn hàng cuối cùng
                if (!currentLineItems.Any(x => x.ItemName == currentLineItem.ItemName))
                {
                    currentLineItems.Add(currentLineItem);
                }

                currentOrderGroup.OrderFormEntities = new List<OrderForm>
                {
                    new OrderForm
                    {
                        Name = "Default",
                        OrderId = currentOrderGroup.Id,
                        BillingAddressId = "BillingAddress",
                        Type = "Default",
                        IsSync = true,
                        StatusObj = OrderStatusEnum.OrderCreated,
                        LineItemEntities = currentLineItems,
                        OrderNumber = currentOrderGroup.OrderNumber
                    }
                };
                // Closing fixes the total from PlacedPrice and stores the group. The caller's list
                // is mutated directly.
                currentOrderGroup.OrderFormsTotal = (decimal)currentLineItems.Sum(x => x.PlacedPrice);
                currentOrderGroups.Add(currentOrderGroup);

                // Chuẩn bị để tạo nhóm mới
                currentOrderGroup = new OrderGroup
                {
                    IsSync = true,
                    CustomerId = null,
                    TrackingNumber = null,
                    OrderNumber = null,
                    BillingCurrency = "VND",
                    CreatedChannel = "Billing",
                    Type = "Order",
                    WorkflowState = OderWorkflowStateEnum.DA_TAO.ToString(),
                    StatusEnumObj = OrderStatusEnum.OrderCreated
                };
            }

            // The order number is fetched while the new group holds only defaults, and the group's
            // Id is then derived from that number.
            currentOrderGroup.OrderNumber = await _orderService.GetOrCreateOrderNumber(applicationId, currentOrderGroup);
            currentOrderGroup.Id = GuidUtils.GenerateGuidFromString(currentOrderGroup.OrderNumber);

            // The trailing dot and digits are stripped from MAKT: "0000115.1" gives CustomerId
            // "0000115", while TrackingNumber keeps the full value.
            currentOrderGroup.CustomerId = Regex.Replace(transaction.MAKT, @"\.\d+$", "");
            currentOrderGroup.TrackingNumber = transaction.MAKT;
            currentOrderGroup.MetadataObjs = new List<GALREVAN.Framework.Entities.Metadata.MetadataValue>
            {
                new GALREVAN.Framework.Entities.Metadata.MetadataValue
                {
                    FieldName = "MAKT",
                    FieldValues = currentOrderGroup.TrackingNumber,
                }
            };
            currentOrderGroup.CustomerName = transaction.TenKH;
            currentOrderGroup.Description = transaction.TenKH;
            // Names longer than 100 characters get a DisplayName of their first 99 characters.
            // Shorter names leave DisplayName unset.
            if (currentOrderGroup.CustomerName.Length > 100)
            {
                currentOrderGroup.DisplayName = currentOrderGroup.CustomerName.Substring(0, 99);
            }

            // Each group gets fresh random address ids. CustomerAddressId equals AddressId, which
            // CreateOrderJobAsync matches to pick the customer Line1.
            currentOrderGroup.SupplierAddressId = Guid.NewGuid().ToString();
            currentOrderGroup.AddressId = Guid.NewGuid().ToString();
            currentOrderGroup.CustomerAddressId = currentOrderGroup.AddressId;
            currentOrderGroup.Type = "Order";
            currentOrderGroup.Name = $"Đơn hàng của {transaction.TenKH} kỳ tính cước {invoiceDate:MM/yyyy}";
            currentOrderGroup.OrderDate = invoiceDate;
            // The first address carries the customer's name and DIACHI. The second carries fixed
            // supplier details.
            currentOrderGroup.AddressEntities = new List<OrderAddress>
            {
                new OrderAddress
                {
                    OrderAddressId = new Guid(currentOrderGroup.AddressId),
                    IsSync = true,
                    Name = transaction.TenKH,
                    Line1 = transaction.DIACHI
                },
                new OrderAddress
                {
                    OrderAddressId = new Guid(currentOrderGroup.SupplierAddressId),
                    IsSync = true,
                    Email = "billing@supplier.example",
                    Organization = "EXAMPLE SUPPLIER LTD.",
                    TaxNo = "0000000000",
                    Name = "EXAMPLE SUPPLIER LTD.",
                    Line1 = "1 Example Street, Example City"
                }
            };

            // Each group starts with an empty item list and one open item at zero amounts, named
            // by label and MM/yyyy.
            currentLineItems = new List<OrderLineItem>();

            currentLineItem = new OrderLineItem
            {
                CustomerName = transaction.TenKH,
                CustomerId = Regex.Replace(transaction.MAKT, @"\.\d+$", ""),
                ExtendPrice = 0,
                ListPrice = 0,
                OrderLevelDiscountAmount = 0,
                PlacedPrice = 0,
                Quantity = 1,
                SaleTax = 0,
                OrderStatusObj = OrderStatusEnum.OrderCreated,
                IsSync = true,
                Unit = "tháng",
                ItemId = Guid.NewGuid().ToString(),
                ItemName = $"{GetNameOfNHOMEnum(transaction.NHOM)} {invoiceDate:MM/yyyy}"
            };
        }

        // Nếu tên dòng đơn hàng thay đổi thì lưu dòng cũ và tạo dòng mới
        if (currentLineItem.ItemName != $"{GetNameOfNHOMEnum(transaction.NHOM)} {invoiceDate:MM/yyyy}")
        {
            // When the label changes inside a group, the open item is stored unless an item with
            // the same name is already in the list, and a new zeroed item starts.
            if (!currentLineItems.Any(x => x.ItemName == currentLineItem.ItemName))
            {
                currentLineItems.Add(currentLineItem);
            }
            currentLineItem = new OrderLineItem
            {
                CustomerName = transaction.TenKH,
                CustomerId = Regex.Replace(transaction.MAKT, @"\.\d+$", ""),
                ExtendPrice = 0,
                ListPrice = 0,
                OrderLevelDiscountAmount = 0,
                PlacedPrice = 0,
                Quantity = 1,
                SaleTax = 0,
                OrderStatusObj = OrderStatusEnum.OrderCreated,
                IsSync = true,
                Unit = "tháng",
                ItemId = Guid.NewGuid().ToString(),
                ItemName = $"{GetNameOfNHOMEnum(transaction.NHOM)} {invoiceDate:MM/yyyy}"
            };
        }

        // Cập nhật số lượng và giá
        currentLineItem.ExtendPrice += Math.Abs((double)transaction.THANHTIENVND.Value);
        // ExtendPrice, ListPrice and PlacedPrice each grow by the absolute amount, so -40 adds 40.
        // THANHTIENVND.Value throws if the amount is null.
        currentLineItem.ListPrice += Math.Abs((double)transaction.THANHTIENVND.Value);
        currentLineItem.PlacedPrice += Math.Abs((double)transaction.THANHTIENVND.Value);

        return (currentOrderGroup, currentLineItems, currentLineItem);
    }

    /// <summary>
    /// Loads the Billing-channel orders for the date and queues the report job with CheckExist set,
    /// so existing report files are skipped. It returns the Hangfire job id.
    /// </summary>
    public async Task<string> GenerateReportAsync(Guid applicationId, DateTime invoiceDate, Guid actorId)
    {
        var orders = await _orderService.GetAllAsync(applicationId, new BaseOrderQueryModel
        {
            CreatedChannel = "Billing",
            OrderDate = invoiceDate
        });

        var currentOrderGroups = orders.Content.Select(x => (OrderGroup)x).ToList();

        return BackgroundJob.Enqueue(() => GenerateReportJobAsync(applicationId, new OrderSaveModel
        {
            Orders = currentOrderGroups,
            InvoiceDate = invoiceDate,
            CheckExist = true
        }, actorId));
    }

    /// <summary>
    /// Runs the report job inline for one order, using the order's OrderDate as the invoice date.
    /// It returns true whenever no exception is thrown.
    /// </summary>
    public async Task<bool> GenerateReportByOrderAsync(Guid applicationId, Guid orderId, Guid actorId)
    {
        var item = await _orderService.FindAsync(orderId, (OrderId)applicationId);
        var currentOrderGroups = new List<OrderGroup>
            {
                (OrderGroup)item
            };

        await GenerateReportJobAsync(applicationId, new OrderSaveModel
        {
            Orders = currentOrderGroups,
            InvoiceDate = item.OrderDate.Value,
            CheckExist = true
        }, actorId);

        return true;
    }
}

/// <summary>
/// Carries orders between the order and report jobs. CheckExist switches on the existing-file
/// lookup, and InvoiceDate supplies the month used in report criteria.
/// </summary>
public class OrderSaveModel
{
    public bool CheckExist { get; set; }
    public List<OrderGroup> Orders { get; set; }
    public DateTime BillingDate { get; set; }
    public DateTime InvoiceDate { get; set; }
}
