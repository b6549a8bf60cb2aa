namespace GALREVAN.ZalroLio.Entities
{
    public class TransactionSingtelEntity
    {
    }
}
