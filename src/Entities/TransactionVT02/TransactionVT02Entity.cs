namespace GALREVAN.ZalroLio.Entities
{
    public class TransactionVT02Entity
    {
    }
}
