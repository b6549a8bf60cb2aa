namespace GALREVAN.ZalroLio.Entities
{
    public class TransactionVizadaEntity
    {
    }
}
