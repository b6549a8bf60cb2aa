/*
 * Maps a row of CustomerProfiles: a profile's code and name, a nullable customer link with copied
 * customer strings, the IsDefault and IsDivided flags, and the MaKt and MaCu codes.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities.CustomerProfile
{
    /// <summary>
    /// A billing profile of a customer; one profile per customer is the default.
    /// </summary>
    [Table("CustomerProfiles")]
    public class CustomerProfileEntity : BaseEntity
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public Guid? CustomerId { get; set; }
        public string Customer { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerName { get; set; }
        /// <summary>
        /// Nullable, so null is a third state beside true and false; this class itself does not
        /// limit how many profiles are marked default.
        /// </summary>
        public bool? IsDefault { get; set; }
        public bool? IsDivided { get; set; }
        public string MaKt { get; set; }
        public string MaCu { get; set; }
        public string Description { get; set; }
    }
}
