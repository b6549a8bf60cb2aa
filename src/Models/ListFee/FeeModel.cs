using System.Collections.Generic;
using GALREVAN.ZalroLio.Entities.Fee;

namespace GALREVAN.ZalroLio.Models.ListFee
{
    /// <summary>
    /// A price list with its detail lines.
    /// </summary>
    public class FeeModel
    {
        public ListFeeEntity FeeEntity { get; set; }
        public List<ListFeeDetail> ListFeeDetail { get; set; } = new List<ListFeeDetail>();
    }
}
