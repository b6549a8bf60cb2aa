/*
 * Memberless interface that binds the framework's after-saved interceptor to the unlock ledger
 * entity.
 */
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.ZalroLio.Entities.UnlockLedger;

namespace GALREVAN.ZalroLio.Business.Interceptors.UnlockLedger
{
    public interface IUnlockLedgerAftersaveIntercepter : IAfterSavedInterceptor<UnlockLedgerEntitty>
    {
    }
}
