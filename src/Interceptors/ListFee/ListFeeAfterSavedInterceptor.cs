/*
 * Records an audit event after a fee-list entry is inserted or updated. Intercept gets the message
 * from BuildLoggingMsg, serializes whichever of the old and new entities are present, and sends
 * both to the logging service. A null old entity marks the save as an insert.
 */
using Newtonsoft.Json;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.ZalroLio.Entities.Fee;
using System;
using System.Text;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.Interceptors.ListFee
{
    public class ListFeeAfterSavedInterceptor : IListFeeAfterSavedInterceptor
    {
        private readonly ILoggingService _loggingService;
        public int Order { get; set; } = 1;

        public ListFeeAfterSavedInterceptor(ILoggingService loggingService)
        {
            _loggingService = loggingService;
        }

        public async Task Intercept(Guid applicationId, ListFeeEntity oldNodeEntity, ListFeeEntity updatedNodeEntity, RequestUser actor)
        {
            // A missing entity is logged as an empty string, not as the JSON text null.
            var newValue = string.Empty;
            var oldValue = string.Empty;
            var description = BuildLoggingMsg(oldNodeEntity, updatedNodeEntity);
            var action = "Quản lý giá cước";
            if (updatedNodeEntity != null)
                newValue = System.Text.Json.JsonSerializer.Serialize(updatedNodeEntity);
            if (oldNodeEntity != null)
                oldValue = System.Text.Json.JsonSerializer.Serialize(oldNodeEntity);
            // A null updatedNodeEntity gives a null record key, since ?. skips the Code.ToString()
            // call; the new snapshot is passed before the old one.
            await _loggingService.TrackEventAsync(
                applicationId,
                actor,
                action,
                oldNodeEntity != null ? ActionEvent.Update : ActionEvent.Insert,
               "ListFee",
                updatedNodeEntity?.Code.ToString(),
                description.ToString(),
                newValue,
                oldValue
            );
        }

        /// <summary>
        /// The insert or update wording depends on oldEntity alone. For example, a null old entity
        /// and a new Name "A" give "Thêm mới [A]", and a null newEntity leaves the brackets empty.
        /// </summary>
        public string BuildLoggingMsg(ListFeeEntity oldEntity, ListFeeEntity newEntity)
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
