/*
 * Records one Delete audit event for each product template in a deleted batch. Each event carries
 * the template's Name in the message, its DefaultCode as the record key and the "Product" object
 * type. The events are awaited one after another, so they are sent in list order.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.PIM.Business.ProductTemplates.Interceptors;
using GALREVAN.PIM.Entities;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.Interceptors.ProductTemplate
{
    public class DrarorixBillingProductTemplateAfterDeletedInterceptor : IProductTemplateAfterDeletedInterceptor
    {
        private readonly ILoggingService _loggingService;
        public int Order { get; set; }

        public DrarorixBillingProductTemplateAfterDeletedInterceptor(ILoggingService loggingService)
        {
            _loggingService = loggingService;
        }

        /// <summary>
        /// deletedNode must be a non-null list, and an empty list sends no event. If a
        /// TrackEventAsync call throws, the templates later in the list get no event.
        /// </summary>
        public async Task Intercept(Guid applicationId, List<GALREVAN.PIM.Entities.ProductTemplate> deletedNode, RequestUser actor)
        {
            foreach (var item in deletedNode)
            {
                string message = "Xóa [" + item.Name + "]";
                string action = "Quản lý sản phẩm dịch vụ";
                string oldValue = System.Text.Json.JsonSerializer.Serialize(deletedNode);
                await _loggingService.TrackEventAsync(
                    applicationId,
                    actor,
                    action,
                    ActionEvent.Delete,
                    "Product",
                    item.DefaultCode,
                    message.ToString(),
                    oldValue
                );
            }
        }
    }
}
