/*
 * Records an Insert or Update audit event after a subscription is saved. Interceptor first treats
 * an old model with an empty Id as absent. It then builds the message through the overridable
 * BuildLoggingMsg, serializes whichever models remain and sends them, keyed by the new model's
 * Code, under the "Subscription" object type.
 */
using Newtonsoft.Json;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models.Subscription;
using System;
using System.Text;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.Interceptors.Subscription
{
    /// <summary>
    /// Writes an audit entry for each subscription save. An update is recognised by an old entity
    /// with an Id; the service hands a new subscription a blank one.
    /// </summary>
    public class SubscriptionLoggingAfterSavedInterceptor : ISubscriptionAfterSavedInterceptor
    {
        private readonly ILoggingService _loggingService;
        public int Order { get; set; }

        public SubscriptionLoggingAfterSavedInterceptor(ILoggingService loggingService)
        {
            _loggingService = loggingService;
        }

        public Task Intercept(Guid applicationId, SubscriptionBaseModel oldEntity, SubscriptionBaseModel updateEntity, RequestUser actor)
        {
            return Interceptor(applicationId, oldEntity, updateEntity, actor);
        }

        public async Task Interceptor(Guid applicationId, SubscriptionBaseModel oldEntity, SubscriptionBaseModel updateEntity, RequestUser actor)
        {
            // A null old model stays null, since null?.Id does not equal Guid.Empty. A blank old
            // model whose Id is Guid.Empty becomes null, so the event is an Insert and the old
            // value stays an empty string.
            if (oldEntity?.Id == Guid.Empty)
                oldEntity = null;
            var newValue = string.Empty;
            var oldValue = string.Empty;
            // The message is built after the blank-model check, so its wording matches the Insert
            // or Update action chosen below.
            var description = BuildLoggingMsg(oldEntity, updateEntity);
            var action = "Quản lý thuê bao";
            if (updateEntity != null)
                newValue = System.Text.Json.JsonSerializer.Serialize(updateEntity);
            if (oldEntity != null)
                oldValue = System.Text.Json.JsonSerializer.Serialize(oldEntity);
            await _loggingService.TrackEventAsync(
                applicationId,
                actor,
                action,
                oldEntity != null ? ActionEvent.Update : ActionEvent.Insert,
               "Subscription",
                updateEntity?.Code.ToString(),
                description.ToString(),
                newValue,
                oldValue
            );
        }

        /// <summary>
        /// Virtual, so a subclass can change the wording. The default picks "Thêm mới" or "Cập
        /// nhật" from oldEntity alone and puts newEntity's Name in brackets.
        /// </summary>
        protected virtual string BuildLoggingMsg(SubscriptionBaseModel oldEntity, SubscriptionBaseModel newEntity)
        {
            var message = new StringBuilder();
            if (oldEntity == null)
            {
                message.Append($"Thêm mới [{newEntity?.Name}]");
            }
            else
            {
                message.Append($"Cập nhật [{newEntity?.Name}]");
            }
            return message.ToString();
        }
    }
}
