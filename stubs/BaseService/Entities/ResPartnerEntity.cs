// Stand-in for the base service module (GALREVAN.BaseService.Entities.ResPartnerEntity): a partner
// (customer, supplier, employee) with its address, flags and metadata.
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities;

namespace GALREVAN.BaseService.Entities
{
    [Table("ResPartner")]
    public class ResPartnerEntity : BaseIdEntity
    {
        public Guid? ParentId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public string Vat { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string Mobile { get; set; }
        public string Street { get; set; }
        public string Province { get; set; }
        public string District { get; set; }
        public string Ward { get; set; }
        public DateTime? Date { get; set; }
        public bool Active { get; set; }
        public bool Customer { get; set; }
        public bool Supplier { get; set; }
        public bool Employee { get; set; }
        public bool IsSmallStreet { get; set; }
        public bool IsSynchronized { get; set; }
        public int? CheckInStatus { get; set; }
        public Guid? UserId { get; set; }
        public string UserInfoJson { get; set; }
        public string MetadataContent { get; set; }
        public bool IsDeleted { get; set; }
    }
}
