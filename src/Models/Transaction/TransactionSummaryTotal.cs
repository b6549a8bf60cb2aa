/*
 * Holds an int Amount alongside decimal Total and ToTalVolumn values.
 */
namespace GALREVAN.ZalroLio.Models
{
    public class TransactionSummaryTotal
    {
        public int Amount { get; set; }
        public decimal Total { get; set; }
        public decimal ToTalVolumn { get; set; }
    }
}
