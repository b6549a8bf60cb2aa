using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities.Fee
{
    /// <summary>
    /// A price list of a package fee, active from StartDate; NewStartDate holds a scheduled price change.
    /// </summary>
    [Table("ListFee")]
    public class ListFeeEntity : BaseMetadataEntity
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public Guid PackageFeeId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? NewStartDate { get; set; }
        public string Currency { get; set; }
        public bool HasVAT { get; set; }
        public bool IsActive { get; set; }
    }
}
