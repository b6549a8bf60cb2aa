/*
 * Records a Delete audit event when a billing promotion is removed. Intercept hands straight to
 * Interceptor. Interceptor builds the message from the promotion's Name, serializes the whole
 * model as the old value and sends it, keyed by Code, under the "BillingPromotion" object type.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.Interceptors.Promotion
{
    public class BillingPromotionLoggingAfterDeletedInterceptor : IBillingPromotionAfterDeletedInterceptor
    {
        private readonly ILoggingService _loggingService;
        public int Order { get; set; }

        public BillingPromotionLoggingAfterDeletedInterceptor(ILoggingService loggingService)
        {
            _loggingService = loggingService;
        }

        /// <summary>
        /// Returns Interceptor's task without awaiting it, so the caller sees its completion and
        /// any exception through that task.
        /// </summary>
        public Task Intercept(Guid applicationId, BillingPromotionModel deleted, RequestUser actor)
        {
            return Interceptor(applicationId, deleted, actor);
        }

        public async Task Interceptor(Guid applicationId, BillingPromotionModel deleted, RequestUser actor)
        {
            // deleted must be non-null, because Name is read before anything checks it.
            string message = "Xóa [" + deleted.Name + "]";
            string action = "Quản lý CTKM";
            string oldValue = System.Text.Json.JsonSerializer.Serialize(deleted);
            await _loggingService.TrackEventAsync(
                applicationId,
                actor,
                action,
                ActionEvent.Delete,
                "BillingPromotion",
                deleted.Code.ToString(),
                message.ToString(),
                oldValue
            );
        }
    }
}
