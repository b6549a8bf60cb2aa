/*
 * Holds three non-nullable decimal values: TotalAmount, TotalLeft and ToTal.
 */
namespace GALREVAN.ZalroLio.Models
{
    public class SummaryTransactionGroupModel
    {
        public decimal TotalAmount { get; set; }
        public decimal TotalLeft { get; set; }
        public decimal ToTal { get; set; }
    }
}
