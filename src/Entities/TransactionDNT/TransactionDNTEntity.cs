namespace GALREVAN.ZalroLio.Entities
{
    public class TransactionDNTEntity
    {
    }
}
