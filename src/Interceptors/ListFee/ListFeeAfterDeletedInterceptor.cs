/*
 * Records an audit event when a fee-list entry is deleted. Intercept builds a Vietnamese message
 * from the entry's Name and serializes the whole entity with System.Text.Json as the old value. It
 * sends both, with the entry's Code as the record key, to the logging service under the "ListFee"
 * object type and the Delete action.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.ZalroLio.Entities.Fee;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.Interceptors.ListFee
{
    public class ListFeeAfterDeletedInterceptor : IListFeeAfterDeletedInterceptor
    {
        private readonly ILoggingService _loggingService;
        public int Order { get; set; } = 1;

        public ListFeeAfterDeletedInterceptor(ILoggingService loggingService)
        {
            _loggingService = loggingService;
        }

        /// <summary>
        /// deletedNode must be non-null, because its Name is read before anything checks it.
        /// </summary>
        public async Task Intercept(Guid applicationId, ListFeeEntity deletedNode, RequestUser actor)
        {
            string message = "Xóa [" + deletedNode.Name + "]";
            string action = "Quản lý giá cước";
            string oldValue = JsonSerializer.Serialize(deletedNode);
            await _loggingService.TrackEventAsync(
                applicationId,
                actor,
                action,
                ActionEvent.Delete,
                "ListFee",
                deletedNode.Code.ToString(),
                message.ToString(),
                oldValue
            );
        }
    }
}
