/*
 * Keeps a versioned history of subscription fee snapshots. Intercept queues InterceptJob as a
 * Hangfire background job and returns at once. The job copies the saved fee's fields into a new
 * log model, versions it one above the highest version logged for that fee, and saves it through
 * the fee log service.
 */
using Hangfire;
using GALREVAN.Framework.Business;
using GALREVAN.ZalroLio.Business.SubscriptionFeeLog;
using GALREVAN.ZalroLio.Entities.Model.Logs;
using GALREVAN.ZalroLio.Entities.Subscriptions;
using GALREVAN.ZalroLio.Models.Subscription;
using System;
using System.Linq;
using System.Threading.Tasks;
namespace GALREVAN.ZalroLio.Business.Interceptors.SubscriptionFee
{
    public class SubscriptionFeeChangeLogAfterSavedInterceptor : ISubscriptionFeeAfterSavedInterceptor
    {
        private readonly ISubscriptionFeeLogsService _subscriptionFeeLogsService;

        public int Order { get; set; } = 100;
        public SubscriptionFeeChangeLogAfterSavedInterceptor(ISubscriptionFeeLogsService subscriptionFeeLogsService)
        {
            _subscriptionFeeLogsService = subscriptionFeeLogsService;
        }

        public Task Intercept(Guid applicationId, SubscriptionFeeBaseModel oldNodeEntity, SubscriptionFeeBaseModel updatedNodeEntity, RequestUser actor)
        {
            // The call and its arguments are serialized into the job, so InterceptJob must stay
            // public and works on the entity values captured when the job is queued.
            BackgroundJob.Enqueue(() => InterceptJob(applicationId, oldNodeEntity, updatedNodeEntity, actor));
            return Task.CompletedTask;
        }

        public async Task InterceptJob(Guid applicationId, SubscriptionFeeBaseModel oldNodeEntity, SubscriptionFeeBaseModel updatedNodeEntity, RequestUser actor)
        {
            if (updatedNodeEntity == null)
            {
                return; // Không thể log nếu không có dữ liệu mới
            }

            // An insert (null old fee) always gets version 1 without querying the log. An update
            // queries all log rows for this fee's Id.
            int newVersion = 1;
            if (oldNodeEntity != null)
            {
                var getOldNodeEntityLog = await _subscriptionFeeLogsService.ListAllAsync(applicationId, new SubscriptionFeeLogsQueryModel { SubscriptionFeeId = updatedNodeEntity.Id });
                if (getOldNodeEntityLog != null && getOldNodeEntityLog.Any())
                {
                    // Null versions count as 0. For example, rows with versions 2 and 5 give 6,
                    // and rows whose Version values are all null give 1.
                    newVersion = getOldNodeEntityLog.Max(x => x.Version ?? 0) + 1;
                }

            }


            // Only the listed fields are copied from the saved fee, and Version is the value
            // worked out above.
            SubscriptionFeeLogsModel subscriptionBaseModel = new SubscriptionFeeLogsModel
            {
                SubscriptionFeeId = updatedNodeEntity.Id,
                Code = updatedNodeEntity.Code,
                Name = updatedNodeEntity.Name,
                StartDate = updatedNodeEntity.StartDate,
                EndDate = updatedNodeEntity.EndDate,
                CycleTypeId = updatedNodeEntity.CycleTypeId,
                CycleTypeName = updatedNodeEntity.CycleTypeName,
                NumOfTimes = updatedNodeEntity.NumOfTimes,
                LastCalDate = updatedNodeEntity.LastCalDate,
                SubscriptionId = updatedNodeEntity.SubscriptionId,
                SubscriptionName = updatedNodeEntity.SubscriptionName,
                ExpiryDate = updatedNodeEntity.ExpiryDate,
                Status = updatedNodeEntity.Status,
                ActivationStatus = updatedNodeEntity.ActivationStatus,
                Version = newVersion,
            };

            // actor.UserId is passed as the saving user, so actor must be non-null when the job
            // runs.
            await _subscriptionFeeLogsService.SaveAsync(applicationId, subscriptionBaseModel, actor.UserId);
        }
    }
}
