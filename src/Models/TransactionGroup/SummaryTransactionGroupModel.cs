namespace GALREVAN.ZalroLio.Models
{
    public class SummaryTransactionGroupModel
    {
    }
}
