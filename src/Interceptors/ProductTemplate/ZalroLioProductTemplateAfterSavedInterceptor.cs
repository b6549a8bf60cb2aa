/*
 * Records an Insert or Update audit event after a product template is saved. Intercept gets the
 * message from BuildLoggingMsg and serializes each entity that is present with System.Text.Json.
 * It sends both snapshots, keyed by the new template's DefaultCode, under the "Product" object
 * type. The action is Update only when an old template is supplied.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.PIM.Business.ProductTemplates.Interceptors;
using GALREVAN.PIM.Entities;
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.Interceptors.ProductTemplate
{
    public class ZalroLioProductTemplateAfterSavedInterceptor : IProductTemplateAfterSavedInterceptor
    {
        private readonly ILoggingService _loggingService;
        public int Order { get; set; }

        public ZalroLioProductTemplateAfterSavedInterceptor(ILoggingService loggingService)
        {
            _loggingService = loggingService;
        }

        public async Task Intercept(Guid applicationId, GALREVAN.PIM.Entities.ProductTemplate oldNodeEntity, GALREVAN.PIM.Entities.ProductTemplate updatedNodeEntity, RequestUser actor)
        {
            // A missing side is logged as an empty string, not as the JSON text null.
            var newValue = string.Empty;
            var oldValue = string.Empty;
            var description = BuildLoggingMsg(oldNodeEntity, updatedNodeEntity);
            var action = "Quản lý sản phẩm dịch vụ";
            if (updatedNodeEntity != null)
                newValue = System.Text.Json.JsonSerializer.Serialize(updatedNodeEntity);
            if (oldNodeEntity != null)
                oldValue = System.Text.Json.JsonSerializer.Serialize(oldNodeEntity);
            // The new snapshot is passed before the old one, in the same order as the fee-list
            // save interceptor. A null updated template gives a null record key.
            await _loggingService.TrackEventAsync(
                applicationId,
                actor,
                action,
                oldNodeEntity != null ? ActionEvent.Update : ActionEvent.Insert,
               "Product",
                updatedNodeEntity?.DefaultCode.ToString(),
                description.ToString(),
                newValue,
                oldValue
            );
        }

        /// <summary>
        /// The wording depends only on whether the old template is null, and the new template's
        /// Name fills the brackets. For example, an update of "Gói 1" gives "Cập nhật [Gói 1]".
        /// </summary>
        public string BuildLoggingMsg(GALREVAN.PIM.Entities.ProductTemplate oldNodeEntity, GALREVAN.PIM.Entities.ProductTemplate updatedNodeEntity)
        {
            var message = new StringBuilder();
            if (oldNodeEntity == null)
            {
                message.Append($"Thêm mới [{updatedNodeEntity?.Name}]");
            }
            else
            {
                message.Append($"Cập nhật [{updatedNodeEntity?.Name}]");
            }
            return message.ToString();
        }
    }
}
