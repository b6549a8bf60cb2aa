namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// Transactions grouped by promotion and product; NAME is the product's name from the catalogue.
    /// </summary>
    public class TransactionGroupPromotionModel
    {
        public string MACS_KM { get; set; }
        public string MASP { get; set; }
        public string NAME { get; set; }
    }
}
