/*
 * Maps a row of the MMSI table: a ship's registration and technical details, its lessee, its
 * emergency contact and its customer. Most lookups are kept as a nullable Guid beside a name
 * string (ship type, registration agency, registration fee, purpose, body and cabin colour, check
 * agency). The customer is stored as CustomerId plus copied code, name, address and province
 * strings. Every field is settable, and the class derives no field from another.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities.ContractCategory
{
    /// <summary>
    /// A ship registered under an MMSI number, with its lessee, emergency contact and customer.
    /// </summary>
    [Table("MMSI")]
    public class MmsiEntity : BaseEntity
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Non-nullable, so it reads 0 unless it is set.
        /// </summary>
        public int Order { get; set; }
        /// <summary>
        /// IsInternal is the only non-nullable flag, so it reads false when unset. IsActive and
        /// StatusObj are nullable and can both hold values, with no rule here relating them.
        /// </summary>
        public bool IsInternal { get; set; }
        public bool? IsActive { get; set; }
        public StatusEnum? StatusObj { get; set; }
        public DateTime? ShipDateIssue { get; set; }
        public string ShipSign { get; set; }
        public Guid? ShipTypeId { get; set; }
        public string ShipTypeName { get; set; }
        /// <summary>
        /// ShipTotalWeight and ShipLength are decimal? and ShipNumberOfPeople is int?, so null
        /// means a value was not given, which differs from 0.
        /// </summary>
        public decimal? ShipTotalWeight { get; set; }
        public int? ShipNumberOfPeople { get; set; }
        public Guid? ShipRegistrationAgencyId { get; set; }
        public string ShipRegistrationAgencyName { get; set; }
        public string ShipIMONumber { get; set; }
        /// <summary>
        /// Stored apart from Code; nothing in this class keeps the two equal.
        /// </summary>
        public string ShipMMSI { get; set; }
        public Guid? LesseeRegistrationFeeId { get; set; }
        public string LesseeRegistrationFeeText { get; set; }
        public string LesseeName { get; set; }
        public string LesseeAddress { get; set; }
        /// <summary>
        /// The lessee and emergency addresses each keep a province code beside the province name,
        /// plus a country string.
        /// </summary>
        public string LesseeProvinceCode { get; set; }
        public string LesseeProvinceName { get; set; }
        public string LesseeCountry { get; set; }
        public string EmergencyAddress { get; set; }
        public string EmergencyProvinceCode { get; set; }
        public string EmergencyProvinceName { get; set; }
        public string EmergencyCountry { get; set; }
        public string EmergencyPhoneNumber { get; set; }
        public string EmergencyFax { get; set; }
        public string EmergencyEmail { get; set; }
        public string ShipDescription { get; set; }
        public string ShipNotiProvideCode { get; set; }
        public Guid? ShipPurposeId { get; set; }
        public string ShipPurposeName { get; set; }
        public decimal? ShipLength { get; set; }
        public Guid? ShipBodyColorId { get; set; }
        public string ShipBodyColorName { get; set; }
        public Guid? ShipCabinColorId { get; set; }
        public string ShipCabinColorName { get; set; }
        public Guid? ShipCheckAgencyId { get; set; }
        public string ShipCheckAgencyName { get; set; }
        public DateTime? ShipCertificationDate { get; set; }
        public string ShipLifeRescue { get; set; }
        public Guid? CustomerId { get; set; }
        /// <summary>
        /// A string separate from CustomerName; the class sets no relation between the two.
        /// </summary>
        public string Customer { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerName { get; set; }
        public string CustomerAddress { get; set; }
        public string CustomerTransactionName { get; set; }
        public string CustomerProvince { get; set; }
    }
}
