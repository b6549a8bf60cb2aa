/*
 * Records an audit event after a billing promotion is saved. It classifies the save as an insert
 * or an update from the old entity, builds a short prefixed message with the promotion name, and
 * serializes both entity states to JSON. It then passes these to the logging service, keyed by the
 * promotion code.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.Framework.Logging.Models;
using GALREVAN.Framework.Logging;
using GALREVAN.ZalroLio.Models;
using System.Text;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using GALREVAN.Framework.Logging.Models.Enums;

namespace GALREVAN.ZalroLio.Business.Interceptors.Promotion
{
    /// <summary>
    /// Writes one audit entry per save. The action is Update when an old entity with an Id exists and
    /// Insert otherwise; the service hands a create a blank oldEntity.
    /// </summary>
    public class BillingPromotionLoggingAfterSavedInterceptor : IBillingPromotionAfterSavedInterceptor
    {
        private readonly ILoggingService _loggingService;
        public int Order { get; set; }

        public BillingPromotionLoggingAfterSavedInterceptor(ILoggingService loggingService)
        {
            _loggingService = loggingService;
        }

        public Task Intercept(Guid applicationId, BillingPromotionModel oldEntity, BillingPromotionModel updateEntity, RequestUser actor)
        {
            return Interceptor(applicationId, oldEntity, updateEntity, actor);
        }

        public async Task Interceptor(Guid applicationId, BillingPromotionModel oldEntity, BillingPromotionModel updateEntity, RequestUser actor)
        {
            // A blank old entity (empty Id) becomes null so the save is logged as an insert; a
            // null old entity stays null because null?.Id never equals Guid.Empty. The message,
            // the action and oldInfo all test this one null, so they stay consistent.
            if (oldEntity?.Id == Guid.Empty)
                oldEntity = null;
            // Both snapshots default to an empty string, so an insert sends an empty oldInfo
            // rather than null.
            var updateInfo = string.Empty;
            var oldInfo = string.Empty;
            var description = BuildLoggingMsg(oldEntity, updateEntity);
            var label = "Quản lý CTKM";
            if (updateEntity != null)
            {
                updateInfo = JsonSerializer.Serialize(updateEntity);
            }

            if (oldEntity != null)
            {
                oldInfo = JsonSerializer.Serialize(oldEntity);
            }

            await _loggingService.TrackEventAsync(applicationId,
                actor,
                label,
                oldEntity != null ? ActionEvent.Update : ActionEvent.Insert,
                "BillingPromotion",
                updateEntity?.Code.ToString(),
                value: description.ToString(),
                updateInfo: updateInfo,
                oldInfo: oldInfo);

        }
        /// <summary>
        /// Virtual so a subclass can change the wording. The prefix uses the same null test as the
        /// logged action, and a null new entity leaves the brackets empty.
        /// </summary>
        protected virtual string BuildLoggingMsg(BillingPromotionModel oldEntity, BillingPromotionModel newEntity)
        {
            var sb = new StringBuilder();

            if (oldEntity == null)
            {
                sb.Append($"Thêm mới [{newEntity?.Name}]");
            }
            else
            {
                sb.Append($"Cập nhật [{newEntity?.Name}]");
            }

            return sb.ToString();
        }
    }
}
