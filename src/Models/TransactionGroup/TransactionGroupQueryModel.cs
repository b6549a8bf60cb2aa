/*
 * Holds optional Month, MaKT, MAKH and MATB criteria, plus paging that defaults to page 1 of size
 * 20 and sort text.
 */
using System;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionGroupQueryModel
    {
        public DateTime? Month { get; set; }
        public string MaKT { get; set; }
        public string MAKH { get; set; }
        public string MATB { get; set; }
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
        public string Sort { get; set; }
    }
}
