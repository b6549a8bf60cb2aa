namespace GALREVAN.ZalroLio.Entities
{
    public class TransactionInmQLTEntity
    {
    }
}
