namespace GALREVAN.ZalroLio.Entities
{
    public class TransactionVTDTBEntity
    {
    }
}
