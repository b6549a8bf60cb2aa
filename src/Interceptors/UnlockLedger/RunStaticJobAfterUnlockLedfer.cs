/*
 * When an unlock-ledger record is saved and its Lock flag goes from false, or from no earlier
 * record, to true, queues a Hangfire background job that calls the ETL statistics service's
 * SaveETLTongHopCuoc_012015 for that record's month. Any other change queues nothing, including an
 * unlock or a save of a month that was already locked. Order defaults to 90.
 */
using Hangfire;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.ZalroLio.ETLBusiness.ETLStatistics;
using GALREVAN.ZalroLio.Entities.Base;
using GALREVAN.ZalroLio.Entities.UnlockLedger;
using System;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.Interceptors.UnlockLedger
{
    /// <summary>
    /// Interceptor to run static jobs after unlocking ledger
    /// </summary>
    public class RunStaticJobAfterUnlockLedfer : IUnlockLedgerAftersaveIntercepter, IAfterSavedInterceptor<UnlockLedgerEntitty>
    {
        private readonly IETLStatisticsService _eTLStatisticsService;
        public int Order { get; set; } = 90;

        public RunStaticJobAfterUnlockLedfer(IETLStatisticsService eTLStatisticsService)
        {
            _eTLStatisticsService = eTLStatisticsService;
        }
        public Task Intercept(Guid applicationId, UnlockLedgerEntitty oldUnlockLedgerEntitty, UnlockLedgerEntitty newUnlockLedgerEntitty, RequestUser actor)
        {
            // A month with no row before this save (oldUnlockLedgerEntitty null) counts as unlocked.
            if((oldUnlockLedgerEntitty == null || oldUnlockLedgerEntitty.Lock == false) && newUnlockLedgerEntitty.Lock == true)
            {
                // Enqueue only stores the call, so Intercept returns at once without waiting for
                // the statistics job. The month argument is evaluated when the job is queued, and
                // a null Month falls back to the local date at that moment.
                BackgroundJob.Enqueue(() => _eTLStatisticsService.SaveETLTongHopCuoc_012015(newUnlockLedgerEntitty.Month ?? DateTime.Now));
            }
            return Task.CompletedTask;
        }
    }
}
