/*
 * Memberless interface that binds the framework's after-saved interceptor to ListFeeEntity.
 */
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.ZalroLio.Entities.Fee;

namespace GALREVAN.ZalroLio.Business.Interceptors.ListFee
{
    public interface IListFeeAfterSavedInterceptor : IAfterSavedInterceptor<ListFeeEntity>
    {
    }
}
