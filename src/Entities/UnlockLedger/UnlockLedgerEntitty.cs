namespace GALREVAN.ZalroLio.Entities.UnlockLedger
{
    public class UnlockLedgerEntitty
    {
    }
}
