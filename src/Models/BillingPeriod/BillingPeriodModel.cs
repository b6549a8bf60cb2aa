using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// A billing period with its amounts in the ledger month's exchange rate.
    /// </summary>
    public class BillingPeriodModel : BillingPeriodEntity
    {
        public double Amount_Exchange { get; set; }
        public double Amount_Exchange_Calculate { get; set; }
    }
}
