/*
 * Manages fee lists, each made of a list entity and its fee detail rows, wrapped together in
 * FeeModel. SaveAsync is the shared write path: it runs the before-save interceptors, saves the
 * entity, runs the after-save interceptors, then saves each detail with EndDate set to the
 * entity's NewStartDate. SaveHistoryAsync handles a price change with a start date: it saves the
 * current list, builds a new list starting on NewStartDate that uses each NewFee as its Fee, and
 * either applies it at once or schedules a Hangfire job that calls UpdateHistoryAsync on that
 * date. Later changes find pending jobs through the Hangfire monitoring API by their
 * UpdateHistoryParams argument, then cancel or replace them.
 */
using Hangfire;
using Hangfire.Common;
using Hangfire.Storage;
using Hangfire.Storage.Monitoring;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Business.Base;
using GALREVAN.ZalroLio.Business.FeeDetail;
using GALREVAN.ZalroLio.Business.Interceptors.ListFee;
using GALREVAN.ZalroLio.Entities.Fee;
using GALREVAN.ZalroLio.Entities.FeeDeatail;
using GALREVAN.ZalroLio.Models.ListFee;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.ListFee
{
    public class ListFeeServices : IListFeeServices
    {
        private readonly IListFeeRepository _listFeeRepository;
        private readonly IFeeDetailRepository _feeDetailRepository;
        /// <summary>
        /// The interceptors in each of these three sets run in ascending Order, each awaited before
        /// the next, and an empty set is skipped.
        /// </summary>
        private readonly IEnumerable<IListFeeBeforeSavedInterceptor> _listFeeBeforeSavedInterceptor;
        private readonly IEnumerable<IListFeeAfterSavedInterceptor> _listFeeAfterSavedInterceptor;
        private readonly IEnumerable<IListFeeAfterDeletedInterceptor> _listFeeAfterDeletedInterceptors;

        public ListFeeServices(
            IListFeeRepository listFeeRepository, 
            IFeeDetailRepository feeDetailRepository,
            IEnumerable<IListFeeBeforeSavedInterceptor> listFeeBeforeSavedInterceptor,
            IEnumerable<IListFeeAfterSavedInterceptor> listFeeAfterSavedInterceptor,
            IEnumerable<IListFeeAfterDeletedInterceptor> listFeeAfterDeletedInterceptors
            )
        {
            _listFeeRepository = listFeeRepository;
            _feeDetailRepository = feeDetailRepository;
            _listFeeBeforeSavedInterceptor = listFeeBeforeSavedInterceptor;
            _listFeeAfterSavedInterceptor = listFeeAfterSavedInterceptor;
            _listFeeAfterDeletedInterceptors = listFeeAfterDeletedInterceptors;
        }

        /// <inheritdoc/>
        public virtual async Task<bool> IsPackageFeeIdAvailability(Guid applicationId, Guid packageFeeId, string type, Guid? userId)
        {
            // An empty id is never available. Any other id is available when the repository
            // returns null for it and this type, or when none of the returned lists is active.
            if (packageFeeId == Guid.Empty)
            {
                return false;
            }

            var existingList = await _listFeeRepository.ListByPackageFeeId(applicationId, packageFeeId,type);
            if (existingList == null || !existingList.Any(x => x.IsActive))
            {
                return true;
            }

            return false;
        }

        public async Task<Pagination<ListFeeEntity>> GetAllAsync(Guid applicationId, ListFeeQueryModel queryModel)
        {
            return await _listFeeRepository.GetAllAsync(applicationId, queryModel);
          
        }
        public async Task<Pagination<FeeModel>> GetAllHistoryAsync(Guid applicationId, ListFeeQueryModel queryModel)
        {
            return await _listFeeRepository.GetAllHistoryAsync(applicationId, queryModel);
          
        }

        public async Task<Pagination<ListFeeDetail>> GetAllHistoryProductAsync(Guid applicationId, FeeDetailQueryModel queryModel)
        {
            return await _feeDetailRepository.GetAllAsync(applicationId, queryModel);

        }

        /// <inheritdoc/>
        public async Task<FeeModel> FindAsync(Guid applicationId, string type, Guid id)
        {
            return await FindAsync(applicationId,type, id, null);
        }

        /// <summary>
        /// Loads the entity by id alone and the details by list id and type, with Isactive passed
        /// as a detail filter. The shorter overload passes null for Isactive.
        /// </summary>
        public async Task<FeeModel> FindAsync(Guid applicationId,string type, Guid id,bool? Isactive)
        {
            FeeModel response =new FeeModel();
            var feeEntity = await _listFeeRepository.FindAsync(applicationId, id);
            response.FeeEntity = feeEntity;
            var feeDetail = await _feeDetailRepository.ListAllAsync(applicationId, 
                new FeeDetailQueryModel()
                { 
                    ListFeeId=id,
                    Type= type,
                    IsActive= Isactive,
                });
            response.ListFeeDetail = feeDetail;
            return response;

        }
        public async Task<FeeModel> SaveAsync(Guid applicationId, FeeModel model, RequestUser actor)
        {
            FeeModel response = new FeeModel();
            // Loaded before any interceptor runs, so both the before-save and the after-save
            // interceptors receive the stored state from before this save.
            var oldListFee = await _listFeeRepository.FindAsync(applicationId, model.FeeEntity.Id);

            // Interceptor before save client
            if (_listFeeBeforeSavedInterceptor.Any())
            {
                foreach (var interceptor in _listFeeBeforeSavedInterceptor.OrderBy(x => x.Order))
                {
                    await interceptor.Intercept(applicationId, oldListFee, model.FeeEntity, actor);
                }
            }

            // The after-save interceptors and the response get the entity the repository returns,
            // not the incoming model.FeeEntity.
            var listFee = await _listFeeRepository.SaveAsync(applicationId, model.FeeEntity, actor.UserId);

            // Interceptor after save client
            if (_listFeeAfterSavedInterceptor.Any())
            {
                foreach (var interceptor in _listFeeAfterSavedInterceptor.OrderBy(x => x.Order))
                {
                    await interceptor.Intercept(applicationId, oldListFee, listFee, actor);
                }
            }
            response.FeeEntity = listFee;
            List<ListFeeDetail> listFeeDetail = new List<ListFeeDetail>();
            // model.ListFeeDetail must not be null. Each detail is closed at the entity's
            // NewStartDate, so the details of a list with no pending change get a null EndDate.
            if (model.ListFeeDetail.Any())
            {
                foreach (var detail in model.ListFeeDetail)
                {
                    detail.EndDate = model.FeeEntity.NewStartDate;
                    var feeDetail = await _feeDetailRepository.SaveAsync(applicationId, detail, actor.UserId);
                    listFeeDetail.Add(feeDetail);
                }
            }
           
            response.ListFeeDetail = listFeeDetail;
            return response;
        }

        /// <inheritdoc/>
        public async Task<ListFeeEntity> DeleteAsync(Guid applicationId, Guid id, RequestUser actor)
        {
            // Deletes this list, then every list the repository returns for the same PackageFeeId
            // and Type. The after-delete interceptors receive only this first deleted entity.
            var result = await _listFeeRepository.DeleteAsync(applicationId, id);
            var listListfee = await _listFeeRepository.ListAllAsync(applicationId,new ListFeeQueryModel { PackageFeeId = result.PackageFeeId, Type = result.Type });
          
            foreach (var listfee in listListfee)
            {
                await _listFeeRepository.DeleteAsync(applicationId, listfee.FeeEntity.Id);
            }
            // Interceptor after delete client
            if (_listFeeAfterDeletedInterceptors.Any())
            {
                foreach (var interceptor in _listFeeAfterDeletedInterceptors.OrderBy(x => x.Order))
                {
                    await interceptor.Intercept(applicationId, result, actor);
                }
            }
            return result;
        }
        public async Task<FeeModel> SaveHistoryAsync(Guid applicationId, FeeModel feeModel, RequestUser actor)
        {
            // A missing NewStartDate throws before anything is saved or scheduled.
            if (!feeModel.FeeEntity.NewStartDate.HasValue)
            {
                throw new ArgumentException("NewStartDate is required", nameof(feeModel.FeeEntity.NewStartDate));
            }
            // True when the new start falls on the same calendar day as the current start. In that
            // case the change is applied to the current list in place and nothing is scheduled.
            var isBothDatesPast = feeModel.FeeEntity.NewStartDate.Value.Date == feeModel.FeeEntity.StartDate.Date;
            // True when both start days are today or earlier. The current list is then saved as
            // inactive, and the history job gets no old model to deactivate.
            var isAllPast = feeModel.FeeEntity.NewStartDate.Value.Date <= DateTime.Now.Date &&
                       feeModel.FeeEntity.StartDate.Date <= DateTime.Now.Date;
            if (isBothDatesPast)
            {
                // Must run before SaveAsync, because this is where the detail fees are swapped;
                // its bool result is not used.
                ClearNewStartDateAndUpdateFees(applicationId, feeModel, actor);
                return await SaveAsync(applicationId, feeModel, actor);
            }
            if (isAllPast)
            {
                feeModel.FeeEntity.IsActive=false;
                feeModel.ListFeeDetail.ForEach(x => x.IsActive = false);
            }
            // Saves the current list while it still holds NewStartDate, so its details get EndDate
            // set to that date. The new list is then built from the saved copy.
            var oldFeeModel = await SaveAsync(applicationId, feeModel, actor);
            var newFeeModel = BuildNewFeeModel(oldFeeModel);
            // When a pending job for the same package had a different start, that job is replaced,
            // and the current list is returned without scheduling another job.
            if (TryReplaceScheduledJob(applicationId, oldFeeModel, newFeeModel, actor))
            {
                return oldFeeModel;
            }
            // The delay is taken from local DateTime.Now, as the check below and the start
            // dates are.
            var delay = CalculatePublishDelayTime(newFeeModel.FeeEntity.StartDate, "days");
            // Example: StartDate 1 March, NewStartDate 15 March at midnight and now 10 March 12:00
            // give a delay of 4.5 days and a scheduled job. When now is 15 March or later, the
            // delay is forced to 0 and the history update runs inside this call.
            if (DateTime.Now.Date >= feeModel.FeeEntity.NewStartDate.Value.Date)
            {
                delay = 0;
            }
            await ScheduleUpdateHistoryJob(applicationId, isAllPast ? null : oldFeeModel, newFeeModel, actor, delay);
            // Returns the new list when it took effect during this call or starts on the same day
            // as the current one. Otherwise it returns the current list, which stays in force
            // until the job runs.
            return  delay == 0 || oldFeeModel.FeeEntity.StartDate.Date == newFeeModel.FeeEntity.StartDate.Date
                ? newFeeModel
                : oldFeeModel;
        }
        private bool ClearNewStartDateAndUpdateFees(Guid applicationId, FeeModel feeModel, RequestUser actor)
        {
            // Runs while NewStartDate is still set, because the job search compares against
            // NewStartDate.Value, which would throw once the date is cleared.
            TryCancelScheduledJobIfExists(applicationId, feeModel, actor);

            feeModel.FeeEntity.NewStartDate = null;
            if (feeModel.ListFeeDetail != null)
            {
                foreach (var detail in feeModel.ListFeeDetail)
                {
                    // The pending fee becomes the current fee, so the save that follows applies
                    // the change to the existing rows.
                    detail.Fee = detail.NewFee;
                    detail.NewFee = null;
                }
            }

            return true;
        }
        private bool TryCancelScheduledJobIfExists(Guid applicationId, FeeModel feeModel, RequestUser actor)
        {

            var api = JobStorage.Current.GetMonitoringApi();
            // Only the first page of up to 100 scheduled jobs is searched, so a matching job
            // beyond it is not cancelled.
            var scheduledJobs = api.ScheduledJobs(0, 100); // Fetch first 100 scheduled jobs
            foreach (var jobEntry in scheduledJobs)
            {
                var job = jobEntry.Value; // Get the job object

                // Check if the job method contains a parameter of type UpdateHistoryParams
                foreach (var arg in job.Job.Args)
                {
                    if (arg is UpdateHistoryParams updatedParams)
                    {
                        var newFee = updatedParams.NewFeeModel;
                        var oldfee = updatedParams.OldFeeModel;
                        var isMatchingPackageFee = newFee.FeeEntity.PackageFeeId == feeModel.FeeEntity.PackageFeeId;
                        // A job matches when it is for the same package and either its new list or
                        // its old list starts on this model's new start day. Only the first match
                        // is deleted.
                        var isStartMatching = newFee.FeeEntity.StartDate.Date == feeModel.FeeEntity.NewStartDate.Value.Date ||
                        oldfee.FeeEntity.StartDate.Date == feeModel.FeeEntity.NewStartDate.Value.Date;



                        if (isMatchingPackageFee && isStartMatching)
                        {
                            BackgroundJob.Delete(jobEntry.Key);
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        private bool TryReplaceScheduledJob(Guid applicationId, FeeModel oldModel, FeeModel newModel, RequestUser actor)
        {
            var api = JobStorage.Current.GetMonitoringApi();
            var scheduledJobs = api.ScheduledJobs(0, 100); // Lấy 100 job đầu tiên

            foreach (var jobEntry in scheduledJobs)
            {
                var job = jobEntry.Value; // Lấy thông tin job
                foreach (var arg in job.Job.Args)
                {
                    if (arg is UpdateHistoryParams updatedParams)
                    {
                        // The pending job's new list is compared with this new list using the full
                        // DateTime. A job for the same package with an identical start is
                        // therefore left in place, and the method returns false.
                        var scheduledOldModel = updatedParams.NewFeeModel;
                        var isMatchingPackageFee = scheduledOldModel.FeeEntity.PackageFeeId == newModel.FeeEntity.PackageFeeId;
                        var isNotMatchingDate = scheduledOldModel.FeeEntity.StartDate != newModel.FeeEntity.StartDate;
                        if (isMatchingPackageFee && isNotMatchingDate)
                        {
                            BackgroundJob.Delete(jobEntry.Key);
                            // A start that has already passed gives 0 days, so the replacement job
                            // is scheduled with no delay.
                            var delay = CalculatePublishDelayTime(newModel.FeeEntity.StartDate, "days");
                            var newParams = new UpdateHistoryParams() { OldFeeModel = oldModel, NewFeeModel = newModel };
                            // The replacement job is scheduled for the new start date, whether the
                            // dates differ only in time of day or fall on different days.
                            BackgroundJob.Schedule(() => UpdateHistoryAsync(applicationId, newParams, actor), TimeSpan.FromDays(delay));
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        private async Task ScheduleUpdateHistoryJob(Guid applicationId, FeeModel oldFeeModel, FeeModel newFeeModel, RequestUser actor, double delayDays)
        {
            var updateParams = new UpdateHistoryParams() { OldFeeModel = oldFeeModel, NewFeeModel = newFeeModel };
            // A zero delay runs the history update inline and awaits it. Otherwise Hangfire stores
            // the call with its serialized arguments and runs it after delayDays, which may be
            // fractional.
            if (delayDays != 0)
            {
                BackgroundJob.Schedule(() => UpdateHistoryAsync(applicationId, updateParams, actor), TimeSpan.FromDays(delayDays));
            }
            else
            {
                 await UpdateHistoryAsync(applicationId, updateParams, actor);
            }
        }
        /// <summary>
        /// Builds the list that takes over on NewStartDate, with fresh ids, the current list's
        /// fields, StartDate taken from NewStartDate and NewStartDate cleared. Each detail takes
        /// the old NewFee as Fee, gets NewFee zero and uses the new StartDate. NewStartDate must be
        /// set, or .Value throws.
        /// </summary>
        private FeeModel BuildNewFeeModel(FeeModel oldFeeModel)
        {
            var newEntity = new ListFeeEntity
            {
                Id = Guid.NewGuid(),
                StartDate = oldFeeModel.FeeEntity.NewStartDate.Value,
                Code = oldFeeModel.FeeEntity.Code,
                HasVAT = oldFeeModel.FeeEntity.HasVAT,
                Currency = oldFeeModel.FeeEntity.Currency,
                Name = oldFeeModel.FeeEntity.Name,
                Type = oldFeeModel.FeeEntity.Type,
                MetadataContentObjs = oldFeeModel.FeeEntity.MetadataContentObjs,
                PackageFeeId = oldFeeModel.FeeEntity.PackageFeeId,
                NewStartDate = null,
                IsActive = true
            };
            var newFeeDetails = oldFeeModel.ListFeeDetail.Select(detail => new ListFeeDetail
            {
                Id = Guid.NewGuid(),
                ListFeeId = newEntity.Id,
                Fee = detail.NewFee,
                PackageFeeId = detail.PackageFeeId,
                NewFee = decimal.Zero,
                ProductCode = detail.ProductCode,
                VAT = detail.VAT,
                ListFeeName = detail.ListFeeName,
                IsActive = true,
                ProductName = detail.ProductName,
                UomName = detail.UomName,
                ProductId = detail.ProductId,
                UomPoName = detail.UomPoName,
                ConvertValue = detail.ConvertValue,
                Currency = detail.Currency,
                Type = detail.Type,
                MetadataContentObjs = detail.MetadataContentObjs,
                HasVAT = detail.HasVAT,
                StartDate = newEntity.StartDate
            }).ToList();

            return new FeeModel { FeeEntity = newEntity, ListFeeDetail = newFeeDetails };
        }

        public async Task UpdateHistoryAsync(Guid applicationId, UpdateHistoryParams updateHistoryParams, RequestUser actor)
        {  
        // A null old model, which is passed when both dates were already past, skips the
        // deactivation step.
        if(updateHistoryParams.OldFeeModel is not null && updateHistoryParams.OldFeeModel.FeeEntity is not null)
            {
                updateHistoryParams.OldFeeModel.FeeEntity.IsActive = false;
                updateHistoryParams.OldFeeModel.ListFeeDetail.ForEach(x => x.IsActive = false);
                // Saving the old list closes its details at its NewStartDate. The new list is
                // saved next, and because its NewStartDate is null, its details get a null
                // EndDate.
                await SaveAsync(applicationId, updateHistoryParams.OldFeeModel, actor);
            }
              await SaveAsync(applicationId, updateHistoryParams.NewFeeModel, actor);
        }
        public TimeSpan TimeDuration(DateTime startTime, DateTime endTime)
        {
            // The result is negative when endTime is before startTime, and
            // CalculatePublishDelayTime relies on that sign.
            return endTime - startTime;
        }


        /// <summary>
        /// Returns the time from Now until startTime in the given unit, treating an unknown unit
        /// as seconds. A past time gives 0. Example: startTime 36 hours ahead in "days" gives 1.5.
        /// </summary>
        public double CalculatePublishDelayTime(DateTime startTime, string unit)
        {
            double delay_time;
            switch (unit)
            {
                // Each case measures from the current local time. DateTime subtraction ignores
                // Kind, so a UTC startTime is not converted.
                case "days":
                    delay_time = TimeDuration(DateTime.Now,  startTime).TotalDays;
                    break;
                case "hours":
                    delay_time = TimeDuration(DateTime.Now, startTime).TotalHours;
                    break;
                case "minutes":
                    delay_time = TimeDuration(DateTime.Now, startTime).TotalMinutes;
                    break;
                case "seconds":
                    delay_time = TimeDuration(DateTime.Now, startTime).TotalSeconds;
                    break;
                case "milliseconds":
                    delay_time = TimeDuration(DateTime.Now, startTime).TotalMilliseconds;
                    break;
                default: // Default to seconds
                    delay_time = TimeDuration(DateTime.Now, startTime).TotalSeconds;
                    break;
            }
            if (delay_time <= 0)
            {
                return 0;
            }
            return delay_time;
        }
    }
}
