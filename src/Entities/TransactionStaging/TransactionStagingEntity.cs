namespace GALREVAN.ZalroLio.Entities
{
    public class TransactionStagingEntity
    {
    }
}
