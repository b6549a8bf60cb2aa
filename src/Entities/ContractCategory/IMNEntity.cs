/*
 * Maps a row of the IMN table. It holds identity and display fields, a status, device and
 * classification references each paired with a text field, service dates, the services as one JSON
 * string and a customer link with copied customer fields.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities.ContractCategory
{
    /// <summary>
    /// A satellite terminal registered under an IMN number, with its device, services (as JSON)
    /// and customer.
    /// </summary>
    [Table("IMN")]
    public class IMNEntity : BaseEntity
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public int Order { get; set; }
        /// <summary>
        /// Not nullable, so a new record holds the enum's default value (0) unless it is set;
        /// IMNPatchModel carries this field as nullable.
        /// </summary>
        public StatusEnum StatusObj { get; set; }
        public bool? GMDSS { get; set; }
        /// <summary>
        /// Each Guid? reference here (AAISP, DeviceType, DeviceCategory, Classify) has a matching
        /// Text string beside it, and the class keeps no rule tying the two together.
        /// </summary>
        public Guid? AAISP { get; set; }
        public string AAISPText { get; set; }
        public Guid? DeviceType { get; set; }
        public string DeviceTypeText { get; set; }
        public Guid? DeviceCategory { get; set; }
        public string DeviceCategoryText { get; set; }
        public string Serial { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string MarketName { get; set; }
        public string CodeIssuance { get; set; }
        public string ChargeTypeName { get; set; }
        public Guid? Classify { get; set; }
        public string ClassifyText { get; set; }
        /// <summary>
        /// Kept as a raw string; unlike BaseMetadataEntity, this class has no typed property that
        /// parses it.
        /// </summary>
        public string ImnServiceJson { get; set; }
        /// <summary>
        /// The customer's code, name, address and province are plain stored strings rather than a
        /// navigation, so they change only when they are set here.
        /// </summary>
        public Guid? CustomerId { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerName { get; set; }
        public string CustomerAddress { get; set; }
        public string CustomerTransactionName { get; set; }
        public string CustomerProvince { get; set; }
    }
}
