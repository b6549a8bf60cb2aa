/*
 * Handles the after-deleted step for an order group by finishing at once without acting on the
 * order or actor. It reports an Order of 99 and keeps the injected logging service in a field.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.Framework.Entities;

namespace GALREVAN.ZalroLio.Business
{
    /// <summary>
    /// A sample interceptor, not meant to be used in production
    /// </summary>
    public class CustomLogOrderGroupAfterDeletedInterceptor : IOrderGroupAfterDeletedInterceptor
    {
        private readonly ILoggingService _loggingService;
        public int Order { get; } = 99;

        public CustomLogOrderGroupAfterDeletedInterceptor(ILoggingService loggingService)
        {
            _loggingService = loggingService;
        }
        /// <summary>
        /// Being virtual, a subclass can override this; as written it returns a completed task
        /// straight away.
        /// </summary>
        public virtual async Task Intercept(BaseOrderEntity order,RequestUser actor)
        {
            return;
        }
    }
}
