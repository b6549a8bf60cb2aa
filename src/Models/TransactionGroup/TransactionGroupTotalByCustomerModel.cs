/*
 * Pairs a MATB string with a decimal TongThanhTien value.
 */
namespace GALREVAN.ZalroLio.Models
{
    public class TransactionGroupTotalByCustomerModel
    {
        public string MATB { get; set; }
        public decimal TongThanhTien { get; set; }
    }
}
