/*
 * Maps a row of OrderReconciliation. It pairs an order's id, number, date, total and customer with
 * the matching invoice's date, codes, number, id, total, address, customer name and description,
 * and keeps a nullable IsVerified flag.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// An order of a billing month beside the invoice issued for it; IsVerified tells whether the
    /// two agree.
    /// </summary>
    [Table("OrderReconciliation")]
    public class OrderReconciliationEntity : BaseEntity
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid? OrderId { get; set; }
        public string OrderNumber { get; set; }
        public DateTime? OrderDate { get; set; }
        /// <summary>
        /// OrderFormTotal and InvoiceTotal are non-nullable doubles, so an absent value reads as 0.
        /// </summary>
        public double OrderFormTotal { get; set; }
        /// <summary>
        /// CustomerId and InvoiceId are strings here, while OrderId is a Guid?.
        /// </summary>
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string TrackingNumber { get; set; }
        public string Address { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public string InvoiceCode { get; set; }
        public string InvoiceSubCode { get; set; }
        public string InvoiceNumber { get; set; }
        public string InvoiceId { get; set; }
        public double InvoiceTotal { get; set; }
        public string InvoiceAddress { get; set; }
        public string InvoiceCustomerName { get; set; }
        public string InvoiceDescription { get; set; }
        /// <summary>
        /// Nullable, so null is a third state beside agreed and not agreed.
        /// </summary>
        public bool? IsVerified { get; set; }
    }
}
