/*
 * Records a Delete audit event when a subscription is removed. Intercept returns Interceptor's
 * task. Interceptor serializes the whole deleted model as the old value and sends it, with the
 * subscription's Code and a message built from its Name, under the "Subscription" object type.
 */
using Newtonsoft.Json;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models.Subscription;
using System;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.Interceptors.Subscription
{
    public class SubscriptionLoggingAfterDeletedInterceptor : ISubscriptionAfterDeletedInterceptor
    {
        private readonly ILoggingService _loggingService;
        public int Order { get; set; }

        public SubscriptionLoggingAfterDeletedInterceptor(ILoggingService loggingService)
        {
            _loggingService = loggingService;
        }

        /// <summary>
        /// Returns the task directly instead of awaiting it, so any failure surfaces when the
        /// caller awaits.
        /// </summary>
        public Task Intercept(Guid applicationId, SubscriptionBaseModel deleted, RequestUser actor)
        {
            return Interceptor(applicationId, deleted, actor);
        }

        public async Task Interceptor(Guid applicationId, SubscriptionBaseModel deleted, RequestUser actor)
        {
            // deleted must be non-null, because Name is read before anything checks it.
            string message = "Xóa [" + deleted.Name + "]";
            string action = "Quản lý thuê bao";
            string oldValue = System.Text.Json.JsonSerializer.Serialize(deleted);
            await _loggingService.TrackEventAsync(
                applicationId,
                actor,
                action,
                ActionEvent.Delete,
                "Subscription",
                deleted.Code.ToString(),
                message.ToString(),
                oldValue
            );
        }
    }
}
