namespace GALREVAN.ZalroLio.Entities
{
    public class TransactionEntity
    {
    }
}
