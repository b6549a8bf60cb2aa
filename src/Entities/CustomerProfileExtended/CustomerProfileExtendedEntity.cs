/*
 * Maps a row of CustomerProfileExtended. It holds a partner's code, name and address, then the
 * customer codes (MaKh, MaDv, MaCu, MaKt and others), names, contact, invoice address, tax and
 * bank fields, a contact person, an invoice flag, a state, a note and the last update's user and
 * date. Every field except TachHd and NgayCn is a string, so codes and phone numbers keep their
 * leading zeros and formatting.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities.CustomerProfileExtended
{
    /// <summary>
    /// The accounting record of a customer (partner), with its invoice, bank and contact details.
    /// </summary>
    [Table("CustomerProfileExtended")]
    public class CustomerProfileExtendedEntity : BaseEntity
    {
        public string RespartnerCode { get; set; }
        public string RespartnerName { get; set; }
        public string RespartnerAddress { get; set; }
        public string MaKh { get; set; }
        public string MaDv { get; set; }
        public string MaCu { get; set; }
        public string Kihieu { get; set; }
        public string TenKh { get; set; }
        public string LoaiKh { get; set; }
        public string Srkey { get; set; }
        public string MaKt { get; set; }
        public string QuocTe { get; set; }
        public string TenQG { get; set; }
        public string Tengdqt { get; set; }
        public string DiaChi { get; set; }
        public string DienThoai { get; set; }
        public string MaTinh { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public string Dchoadon { get; set; }
        public string Mst { get; set; }
        public string SoTk { get; set; }
        public string NganHang { get; set; }
        public string Lh_ten { get; set; }
        public string Lh_DienThoai { get; set; }
        public string Lh_Email { get; set; }
        /// <summary>
        /// Nullable, so it can be unset as well as true or false.
        /// </summary>
        public bool? TachHd { get; set; }
        /// <summary>
        /// Free text rather than an enum, so any value can be stored.
        /// </summary>
        public string TrangThai { get; set; }
        public string GhiChu { get; set; }
        public string NguoiCn { get; set; }
        /// <summary>
        /// NgayCn and NguoiCn are separate from the inherited LastModifiedOnDate and
        /// LastModifiedByUserId; this class does not sync them.
        /// </summary>
        public DateTime? NgayCn { get; set; }
        public string ThiTruong { get; set; }
    }
}
