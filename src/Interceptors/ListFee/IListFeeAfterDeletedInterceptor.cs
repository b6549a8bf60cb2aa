/*
 * Memberless interface that binds the framework's after-deleted interceptor to ListFeeEntity.
 */
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.ZalroLio.Entities.Fee;

namespace GALREVAN.ZalroLio.Business.Interceptors.ListFee
{
    public interface IListFeeAfterDeletedInterceptor : IAfterDeletedInterceptor<ListFeeEntity>
    {
    }
}
