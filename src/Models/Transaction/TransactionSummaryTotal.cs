namespace GALREVAN.ZalroLio.Models
{
    public class TransactionSummaryTotal
    {
    }
}
