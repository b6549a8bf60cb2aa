/*
 * Maps a row of ListFeeDetail, one product line of a price list. It links to the list by nullable
 * ListFeeId and PackageFeeId and holds the product code and name, Fee and NewFee as nullable
 * decimals, the validity dates, units with a conversion value, VAT and currency, plus
 * BaseMetadataEntity's JSON metadata.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities.Fee
{
    /// <summary>
    /// One product line of a price list, with its current fee and the fee of a scheduled change.
    /// </summary>
    [Table("ListFeeDetail")]
    public class ListFeeDetail : BaseMetadataEntity
    {
        public Guid? ListFeeId { get; set; }
        public string ListFeeName { get; set; }
        public Guid? PackageFeeId { get; set; }
        public Guid? ProductId { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public decimal? Fee { get; set; }
        public decimal? NewFee { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string UomName { get; set; }
        public string UomPoName { get; set; }
        public decimal? ConvertValue { get; set; }
        /// <summary>
        /// HasVAT is a plain bool while VAT is nullable, so the flag and the rate are stored
        /// independently.
        /// </summary>
        public bool HasVAT { get; set; }
        public decimal? VAT { get; set; }
        public string Currency { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Nullable here, unlike the non-nullable IsActive of ListFeeEntity.
        /// </summary>
        public bool? IsActive { get; set; }
    }
}
