namespace GALREVAN.ZalroLio.Entities
{
    public class TransactionKDDIEntity
    {
    }
}
