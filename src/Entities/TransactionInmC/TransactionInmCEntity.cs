namespace GALREVAN.ZalroLio.Entities
{
    public class TransactionInmCEntity
    {
    }
}
