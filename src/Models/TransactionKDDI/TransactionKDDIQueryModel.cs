namespace GALREVAN.ZalroLio.Models
{
    public class TransactionKDDIQueryModel : TransactionQueryModel
    {
    }
}
