// Stand-in for the order module's order model (GALREVAN.OrderService.Business): an order group
// with its addresses and its forms of line items, as the billing side builds it. Only the order
// header and its metadata are stored; addresses and forms travel with the object.
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.OrderService.Business
{
    public class OrderGroup : BaseOrderEntity
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public bool IsSync { get; set; }
        public string BillingCurrency { get; set; }
        public OrderStatusEnum StatusEnumObj { get; set; }
        public string AddressId { get; set; }
        public string CustomerAddressId { get; set; }
        public string SupplierAddressId { get; set; }

        [NotMapped]
        public List<OrderAddress> AddressEntities { get; set; } = new();

        /// <summary>
        /// The same addresses, under the name the order's readers use.
        /// </summary>
        [NotMapped]
        public List<OrderAddress> Addresses => AddressEntities;

        [NotMapped]
        public List<OrderForm> OrderFormEntities { get; set; } = new();
    }

    public class OrderAddress
    {
        public Guid OrderAddressId { get; set; }
        public bool IsSync { get; set; }
        public string Name { get; set; }
        public string Line1 { get; set; }
        public string Email { get; set; }
        public string Organization { get; set; }
        public string TaxNo { get; set; }
    }

    public class OrderForm
    {
        public Guid OrderId { get; set; }
        public string OrderNumber { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string BillingAddressId { get; set; }
        public bool IsSync { get; set; }
        public OrderStatusEnum StatusObj { get; set; }
        public List<OrderLineItem> LineItemEntities { get; set; } = new();
    }

    public class OrderLineItem
    {
        public string ItemId { get; set; }
        public string ItemName { get; set; }
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string Unit { get; set; }
        public double Quantity { get; set; }
        public double ListPrice { get; set; }
        public double PlacedPrice { get; set; }
        public double ExtendPrice { get; set; }
        public double SaleTax { get; set; }
        public double OrderLevelDiscountAmount { get; set; }
        public bool IsSync { get; set; }
        public OrderStatusEnum OrderStatusObj { get; set; }
    }
}
