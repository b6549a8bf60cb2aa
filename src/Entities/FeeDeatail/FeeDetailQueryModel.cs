/*
 * Carries the filters and paging of a fee-detail query; every filter is optional, and paging
 * defaults to page 1 with 20 items.
 */
using System;

namespace GALREVAN.ZalroLio.Entities.FeeDeatail
{
    public class FeeDetailQueryModel
    {
        public string Type { get; set; }
        public Guid? ListFeeId { get; set; }
        public Guid? PackageFeeId { get; set; }
        public Guid? ProductId { get; set; }
        public bool? IsActive { get; set; }
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
        public string Sort { get; set; }
    }
}
