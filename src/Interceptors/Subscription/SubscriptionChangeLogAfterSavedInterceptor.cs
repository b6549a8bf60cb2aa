/*
 * Keeps a versioned history of subscription snapshots. Intercept only queues InterceptJob as a
 * Hangfire background job, so the save returns before anything is written. The job later copies
 * the saved subscription's fields into a new log record, numbers it one above the highest version
 * already logged for that subscription, and saves it through the subscription log service.
 */
using Hangfire;
using GALREVAN.Framework.Business;
using GALREVAN.ZalroLio.Business.SubscriptionLog;
using GALREVAN.ZalroLio.Entities.Logs;
using GALREVAN.ZalroLio.Entities.Model.Logs;
using GALREVAN.ZalroLio.Models.Subscription;
using System;
using System.Linq;
using System.Threading.Tasks;
namespace GALREVAN.ZalroLio.Business.Interceptors.Subscription
{
    public class SubscriptionChangeLogAfterSavedInterceptor : ISubscriptionAfterSavedInterceptor
    {
        private readonly ISubscriptionLogsService _subscriptionLogsService;

        /// <summary>
        /// Order is set to 100, while the other subscription save interceptors leave it at 0.
        /// </summary>
        public int Order { get; set; } = 100;
        public SubscriptionChangeLogAfterSavedInterceptor(ISubscriptionLogsService subscriptionLogsService)
        {
            _subscriptionLogsService = subscriptionLogsService;
        }

        public Task Intercept(Guid applicationId, SubscriptionBaseModel oldNodeEntity, SubscriptionBaseModel updatedNodeEntity, RequestUser actor)
        {
            // Hangfire serializes the method call and its arguments into the job. InterceptJob
            // must therefore stay public, and the job works on deserialized copies of the entities
            // as they were when queued.
            BackgroundJob.Enqueue(() => InterceptJob(applicationId, oldNodeEntity, updatedNodeEntity, actor));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs on a Hangfire worker, and a null new entity ends the job without writing anything.
        /// SubgroupCode is parsed to an int: "12" becomes 12, while null, empty or non-numeric text
        /// such as "A1" becomes null.
        /// </summary>
        public async Task InterceptJob(Guid applicationId, SubscriptionBaseModel oldNodeEntity, SubscriptionBaseModel updatedNodeEntity, RequestUser actor)
        {
            if (updatedNodeEntity == null)
            {
                return; // Không thể log nếu không có dữ liệu mới
            }

            // An insert (no old entity) is always version 1 and skips the log query, even if log
            // rows already exist for that Id.
            int newVersion = 1;
            if (oldNodeEntity != null)
            {
               
                var getOldNodeEntityLog= await _subscriptionLogsService.ListAllAsync(applicationId, new SubscriptionLogsQueryModel { SubscriptionId = updatedNodeEntity.Id });
                if(getOldNodeEntityLog !=null && getOldNodeEntityLog.Any())
                {
                    // Rows with a null Version count as 0. For example, logged versions 1, 3 and
                    // null give a maximum of 3 and a new version of 4.
                    newVersion = getOldNodeEntityLog.Max(x =>x.Version??0)+1;
                }    
                
            }
          

            // Each snapshot gets a new random Id.
            SubscriptionLogsModel subscriptionBaseModel = new SubscriptionLogsModel
            {
                Id = Guid.NewGuid(),
                SubscriptionId = updatedNodeEntity.Id,
                Code = updatedNodeEntity.Code,
                Name = updatedNodeEntity.Name,
                Number = updatedNodeEntity.Number,
                SubgroupId = updatedNodeEntity.SubgroupId,
                SubgroupCode = int.TryParse(updatedNodeEntity.SubgroupCode, out var parsedSubgroupCode) ? parsedSubgroupCode : null,
                SubgroupName = updatedNodeEntity.SubgroupName,
                Classify = updatedNodeEntity.Classify,
                CustomerId = updatedNodeEntity.CustomerId,
                CustomerCode = updatedNodeEntity.CustomerCode,
                CustomerName = updatedNodeEntity.CustomerName,
                StartDate = updatedNodeEntity.StartDate,
                EndDate = updatedNodeEntity.EndDate,
                ChargeTypeId = updatedNodeEntity.ChargeTypeId,
                ChargeTypeCode = updatedNodeEntity.ChargeTypeCode,
                ChargeTypeName = updatedNodeEntity.ChargeTypeName,
                RecordId = updatedNodeEntity.RecordId,
                RecordCode = updatedNodeEntity.RecordCode,
                RecordName = updatedNodeEntity.RecordName,
                ExpiryDate = updatedNodeEntity.ExpiryDate,
                Device = updatedNodeEntity.Device,
                Serial = updatedNodeEntity.Serial,
                ImsiCode = updatedNodeEntity.ImsiCode,
                MarketId = updatedNodeEntity.MarketId,
                MarketName = updatedNodeEntity.MarketName,
                CreatedOnDate = updatedNodeEntity.CreatedOnDate,
                SubscriptionFees = updatedNodeEntity.SubscriptionFees,
                MetadataObj = updatedNodeEntity.MetadataObj,
                Description = updatedNodeEntity.Description,
                MaKT = updatedNodeEntity.MaKT,
                Version = newVersion,
            };

            // The actor's UserId is passed as the saving user, so actor must be non-null when the
            // job runs.
            await _subscriptionLogsService.SaveAsync(applicationId, subscriptionBaseModel,actor.UserId);
        }
    }
}
