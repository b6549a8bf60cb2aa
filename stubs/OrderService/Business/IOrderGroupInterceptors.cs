// Stand-in for the order module (GALREVAN.OrderService.Business): the hooks it runs, in ascending
// Order, after it saves or deletes an order group.
using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Entities;

namespace GALREVAN.OrderService.Business
{
    public interface IOrderGroupAfterSavedInterceptor
    {
        int Order { get; }
        Task Intercept(BaseOrderEntity order, RequestUser actor);
    }

    public interface IOrderGroupAfterDeletedInterceptor
    {
        int Order { get; }
        Task Intercept(BaseOrderEntity order, RequestUser actor);
    }
}
