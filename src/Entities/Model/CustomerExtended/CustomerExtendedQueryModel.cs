/*
 * Carries the filters of a search over CustomerProfileExtended: one string for each searched
 * column, a list of MaCu values and a free-text string. Unlike the other query models in the
 * entities, it has no paging or sort fields.
 */
using System.Collections.Generic;

namespace GALREVAN.ZalroLio.Entities.Model.CustomerExtended
{
    public class CustomerExtendedQueryModel
    {
        public string RespartnerCode { get; set; }
        public string RespartnerName { get; set; }
        /// <summary>
        /// A list, so several MaCu codes can be passed at once instead of a single value.
        /// </summary>
        public List<string> ListMacu { get; set; }
        public string MaKt { get; set; }
        public string MaDv { get; set; }
        public string Kihieu { get; set; }
        public string TenKh { get; set; }
        public string LoaiKh { get; set; }
        public string Srkey { get; set; }
        public string QuocTe { get; set; }
        public string Tengdqt { get; set; }
        public string DiaChi { get; set; }
        public string DienThoai { get; set; }
        public string Email { get; set; }
        public string Fax { get; set; }
        public string MaTinh { get; set; }
        public string Dchoadon { get; set; }
        public string Mst { get; set; }
        public string SoTk { get; set; }
        public string NganHang { get; set; }
        public string FullTextSearch { get; set; }
    }
}
