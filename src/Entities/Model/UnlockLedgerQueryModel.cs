namespace GALREVAN.ZalroLio.Entities.Model
{
    public class UnlockLedgerQueryModel
    {
    }
}
