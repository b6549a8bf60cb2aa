// Stand-in for the contacts module (GALREVAN.ResContacts.Models.ResPartnerQueryModel): the filter
// and paging of a partner listing.
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.ResContacts.Models
{
    public class ResPartnerQueryModel
    {
        public int? CurrentPage { get; set; }
        public int? PageSize { get; set; }
        public string Sort { get; set; }
        public string FullTextSearch { get; set; }
        public IEnumerable<string> ListTextSearch { get; set; }
        public IEnumerable<Guid> ListId { get; set; }
        public IEnumerable<string> Codes { get; set; }
        public string Name { get; set; }
        public string NameAndVat { get; set; }
        public string CodeOrName { get; set; }
        public string Type { get; set; }
        public string Vat { get; set; }
        public bool? IsActive { get; set; }
        public bool? IsCustomer { get; set; }
        public bool? IsEmployee { get; set; }
        public bool? IsSupplier { get; set; }
        public bool? IsSmallStreet { get; set; }
        public bool? IsSynchronized { get; set; }
        public int? CheckInStatus { get; set; }
        public Guid? UserId { get; set; }
        public string UserInfo { get; set; }
        public Guid? ParentId { get; set; }
        public string Province { get; set; }
        public string District { get; set; }
        public string Ward { get; set; }
        public IEnumerable<string> ListProvince { get; set; }
        public IEnumerable<string> ListDistrict { get; set; }
        public IEnumerable<string> ListWard { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public IEnumerable<MetadataValue> MetaDataQueries { get; set; }
    }
}
