namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// Transactions grouped by subscriber (Code), with their totals.
    /// </summary>
    public class TransactionGroupSubscriptionModel
    {
        public string Code { get; set; }
        public decimal? TotalAmount { get; set; }
        public decimal? TotalLeft { get; set; }
        public decimal? Total { get; set; }
    }
}
