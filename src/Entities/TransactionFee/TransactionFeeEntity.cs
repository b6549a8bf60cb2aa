namespace GALREVAN.ZalroLio.Entities
{
    public class TransactionFeeEntity
    {
    }
}
