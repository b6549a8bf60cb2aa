/*
 * Manages monthly ledger records that can be locked or unlocked, checks each state change and
 * hands long-running work to Hangfire background jobs. Read methods pass straight through to the
 * repository. Each changing method loads the ledger, clears IsProcessed, sets a ProcessId, saves,
 * and then enqueues work on the transaction summaries service or on this class's own
 * CalculateTransaction overload. A month cannot be locked while a billing period for its invoice
 * date is not Completed, and SaveAsync refuses to unlock a ledger while a different ledger is
 * unlocked. The queued calculation resolves its transaction service from a new DI scope.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Business.BillingPeriod;
using GALREVAN.ZalroLio.Business.Interceptors.UnlockLedger;
using GALREVAN.ZalroLio.Business.TransactionSummaries;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Entities.Model;
using GALREVAN.ZalroLio.Entities.UnlockLedger;
using GALREVAN.ZalroLio.Models;

using Microsoft.Extensions.DependencyInjection;
using Hangfire;

namespace GALREVAN.ZalroLio.Business.UnlockLedger
{
    public sealed class UnlockLedgerService : IUnlockLedgerService
    {
        private readonly IUnlockLedgerRepository _unlockLedgerRepository;
        private readonly ITransactionSummariesServices _transactionSummariesServices;
        private readonly IBillingPeriodServices _billingPeriodServices;
        /// <summary>
        /// Used only by the queued CalculateTransaction overload, which builds its own scope
        /// instead of relying on this instance's injected services.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// SaveAsync runs these in sequence, and only after a save that leaves the ledger locked.
        /// </summary>
        private readonly IEnumerable<IUnlockLedgerAftersaveIntercepter> _afterSaveInterceptors;

        public UnlockLedgerService(IUnlockLedgerRepository unlockLedgerRepository, IEnumerable<IUnlockLedgerAftersaveIntercepter> unlockLedgerAftersaveIntercepters1, ITransactionSummariesServices transactionSummariesServices, IEnumerable<IUnlockLedgerAftersaveIntercepter> unlockLedgerAftersaveIntercepters, IServiceScopeFactory scopeFactory, IBillingPeriodServices billingPeriodServices)
        {
            _unlockLedgerRepository = unlockLedgerRepository;
            _afterSaveInterceptors = unlockLedgerAftersaveIntercepters;
            _scopeFactory = scopeFactory;
            _billingPeriodServices = billingPeriodServices;
            _transactionSummariesServices = transactionSummariesServices;
        }

        public async Task<bool> CheckMonthCreated(Guid applicationId, LedgerMonthCheckModel model, Guid? userId)
        {
            UnlockLedgerEntitty? item = await _unlockLedgerRepository.FindDateAsync(applicationId, model);
            // True when the repository finds any ledger for the month in the model; the Lock value
            // plays no part.
            return item != null;
        }

        public async Task<bool> CheckLockStatus(Guid applicationId, LedgerMonthCheckModel model, Guid? userId)
        {
            UnlockLedgerEntitty? item = await _unlockLedgerRepository.FindDateAsync(applicationId, model);
            // A missing ledger and a ledger whose Lock is null both give false.
            return item?.Lock ?? false;
        }

        public async Task<Pagination<UnlockLedgerEntitty>> GetPageAsync(Guid applicationId, UnlockLedgerQueryModel queryModel)
        {
            return await this._unlockLedgerRepository.GetPageAsync(applicationId, queryModel);
        }

        public async Task<List<UnlockLedgerEntitty>> ListAllAsync(Guid applicationId, UnlockLedgerQueryModel queryModel)
        {
            return await this._unlockLedgerRepository.ListAllAsync(applicationId, queryModel);
        }

        public async Task<UnlockLedgerEntitty> FindAsync(Guid applicationId, Guid id)
        {
            return await this._unlockLedgerRepository.FindAsync(applicationId, id);
        }

        public async Task<UnlockLedgerEntitty> SaveAsync(Guid applicationId, UnlockLedgerEntitty model, RequestUser actor, bool isCreateOrder = false, bool isCalculate = false)
        {
            // Only an explicit false triggers the single-unlocked-ledger rule; a null Lock skips
            // it.
            if(model.Lock == false)
            {
                Pagination<UnlockLedgerEntitty> pages = await _unlockLedgerRepository.GetPageAsync(applicationId, new UnlockLedgerQueryModel { Lock = false });

                if (pages.Content.Any())
                {
                    // This passes when no ledger is unlocked or the only one is this model. For
                    // example, if ledgers A and B are both unlocked, saving A as unlocked throws
                    // because the count is 2. If only A is unlocked, the save goes ahead.
                    if (pages.Content.Count() != 1 || pages.Content.First().Id != model.Id)
                    {
                        throw new ArgumentException("Tồn tại sổ tháng khác đang mở khóa. Vui lòng kiểm tra lại!");
                    }
                }
            }


            // This branch enqueues order creation and returns the model as passed in, without
            // saving it or running the calculation checks below.
            if (isCreateOrder == true)
            {
                BackgroundJob.Enqueue(() => _transactionSummariesServices.CreateOrdersAsync(applicationId, model.Month!.Value, actor.UserId));
                return model;
            }


            // Every save that reaches this point is stored as not processed.
            model.IsProcessed = false;
            if (isCalculate == true)
            {
                // When calculating, the ledger's own Id is used as the process id, and the same Id
                // is passed to the job enqueued further down.
                model.ProcessId = model.Id;

                if (model.Month != null)
                {
                    // Only the first page of up to 999 billing periods for the invoice date is
                    // examined.
                    Pagination<BillingPeriodModel> billingPeriods = await _billingPeriodServices.GetPageAsync(applicationId, new Models.BillingPeriodQueryModel
                    {
                        InvoiceDate = model.Month.Value,
                        PageSize = 999,
                        CurrentPage = 1,
                    });

                    if (billingPeriods.Content.Any())
                    {
                        // Any status other than Completed blocks the save. The message lists each
                        // blocking period as product type, name and status.
                        var incompleteDatas = billingPeriods.Content.Where(x => x.Status != BillingPeriodStatusEnum.Completed);
                        if (incompleteDatas.Any())
                        {
                            throw new ArgumentException($"Tồn tại giao dịch chưa hoàn thành. Vui lòng kiểm tra lại!. \nChi tiết:\n{string.Join("\n", incompleteDatas.Select(x => $"[{x.ProductConfigType.ToString()}] {x.Name}: {x.Status.ToString()}"))}");
                        }
                    }
                }
                else if (model.Lock == true)
                {
                    // A locked month is calculated by the job below, which reads Month.Value.
                    throw new ArgumentException("Month is required", nameof(model.Month));
                }
            }

            // The stored state is read before saving, so interceptors can compare the previous
            // entity with the saved result.
            var oldItem = await this._unlockLedgerRepository.FindAsync(applicationId, model.Id);
            var res = await this._unlockLedgerRepository.SaveAsync(applicationId, model, actor);

            // Unlocked or unset saves end here, with no calculation job and no interceptors.
            if (model.Lock == null || model.Lock == false)
            {

                return res;
            }

            if (isCalculate == true)
            {
                // The job receives model.Id, which matches the ProcessId set above.
                BackgroundJob.Enqueue(() => this.CalculateTransaction(applicationId, model.Month!.Value, actor.UserId, model.Id));
            }

            // Each interceptor is awaited in turn with the pre-save and saved entities, and a
            // throw from one stops the rest.
            foreach (var intercepter in _afterSaveInterceptors)
            {
                await intercepter.Intercept(applicationId, oldItem, res, actor);
            }

            return res;

        }

        public async Task<UnlockLedgerEntitty> DeleteAsync(Guid applicationId, Guid id)
        {
            // A single delete goes through the bulk delete, and the first returned entity is
            // taken.
            var item = (await this._unlockLedgerRepository.DeleteManyAsync(applicationId, new List<Guid>() { id })).FirstOrDefault();

            if (item == null)
            {
                // An empty result from the bulk delete means nothing was deleted.
                throw new ArgumentException("NotFound");
            }

            return item;
        }

        public async Task<IEnumerable<UnlockLedgerEntitty>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            return await this._unlockLedgerRepository.DeleteManyAsync(applicationId, ids);
        }

        public async Task<UnlockLedgerEntitty> LockAsync(Guid applicationId, Guid id, RequestUser actor)
        {
            var item = await this._unlockLedgerRepository.FindAsync(applicationId, id);
            // Toggles the flag: true becomes false, false becomes true, and null stays null, so a
            // null ledger is saved unchanged except for the process fields.
            item.Lock = item.Lock != null ? !item.Lock : null;
            item.IsProcessed = false;
            item.ProcessId = Guid.NewGuid();

            // When Month is null, the billing-period check is skipped, and locking is refused
            // before saving, as the jobs below read Month.Value.
            if (item.Month != null)
            {
                // The same completeness check as SaveAsync runs whether the toggle locks or
                // unlocks, so even unlocking fails while a period is incomplete.
                Pagination<BillingPeriodModel> billingPeriods = await _billingPeriodServices.GetPageAsync(applicationId, new Models.BillingPeriodQueryModel
                {
                    InvoiceDate = item.Month.Value,
                    PageSize = 999,
                    CurrentPage = 1,
                });

                if (billingPeriods.Content.Any())
                {
                    var incompleteDatas = billingPeriods.Content.Where(x => x.Status != BillingPeriodStatusEnum.Completed);
                    if (incompleteDatas.Any())
                    {
                        throw new ArgumentException($"Tồn tại giao dịch chưa hoàn thành. Vui lòng kiểm tra lại!. \nChi tiết:\n{string.Join("\n", incompleteDatas.Select(x => $"[{x.ProductConfigType.ToString()}] {x.Name}: {x.Status.ToString()}"))}");
                    }
                }
            }
            else if (item.Lock == true)
            {
                throw new ArgumentException("Month is required", nameof(item.Month));
            }

            var save = await this._unlockLedgerRepository.SaveAsync(applicationId, item, actor);

            // Unlocking, or a null Lock, saves and returns without queuing any work.
            if(item.Lock == null || item.Lock == false)
            {

                return save;
            }

            // The calculation and order creation are queued as separate jobs. Only the calculation
            // receives the new ProcessId.
            BackgroundJob.Enqueue(() => this.CalculateTransaction(applicationId, item.Month!.Value, actor.UserId, item.ProcessId));

            BackgroundJob.Enqueue(() => _transactionSummariesServices.CreateOrdersAsync(applicationId, item.Month!.Value, actor.UserId));

            return save;
        }

        public async Task<UnlockLedgerEntitty> CreateOrdersAsync(Guid applicationId, Guid id, RequestUser actor)
        {
            var item = await this._unlockLedgerRepository.FindAsync(applicationId, id);
            // Lock is left as it is. The billing-period check is not made, and the job is enqueued
            // whatever the Lock value is.
            item.IsProcessed = false;
            item.ProcessId = Guid.NewGuid();

            // The ledger is saved with IsProcessed false and the fresh ProcessId before the job is
            // queued. If Month is null, Month!.Value throws after this save, and no job is queued.
            var save = await this._unlockLedgerRepository.SaveAsync(applicationId, item, actor);


            BackgroundJob.Enqueue(() => _transactionSummariesServices.CreateOrdersAsync(applicationId, item.Month!.Value, actor.UserId));

            return save;
        }

        public async Task<UnlockLedgerEntitty> GenerateReport(Guid applicationId, Guid id, RequestUser actor)
        {
            var item = await this._unlockLedgerRepository.FindAsync(applicationId, id);
            // Lock is left as it is and ProcessId renewed the same way. The report job is enqueued
            // whatever the Lock value is.
            item.IsProcessed = false;
            item.ProcessId = Guid.NewGuid();

            // The save comes before enqueuing, so the record is already reset when the report job
            // is created.
            var save = await this._unlockLedgerRepository.SaveAsync(applicationId, item, actor);


            BackgroundJob.Enqueue(() => _transactionSummariesServices.GenerateReportAsync(applicationId, item.Month!.Value, actor.UserId));

            return save;
        }

        public async Task<UnlockLedgerEntitty> CalculateTransaction(Guid applicationId, Guid id, RequestUser actor)
        {
            var item = await this._unlockLedgerRepository.FindAsync(applicationId, id);
            // Lock is left as it is. The calculation is enqueued whatever the Lock value is, with
            // the new ProcessId.
            item.IsProcessed = false;
            item.ProcessId = Guid.NewGuid();

            var save = await this._unlockLedgerRepository.SaveAsync(applicationId, item, actor);

            // Unlike SaveAsync, which uses the ledger Id, this job receives the freshly generated
            // ProcessId.
            BackgroundJob.Enqueue(() => this.CalculateTransaction(applicationId, item.Month!.Value, actor.UserId, item.ProcessId));

            return save;
        }

        public async Task CalculateTransaction(Guid applicationId, DateTime invoiceDate, Guid actorId, Guid? processId = null)
        {
            // Hangfire invokes this overload as a job. The scope, and the services it creates, are
            // disposed when the method returns.
            using var scope = _scopeFactory.CreateScope();
            var _transactionServices = scope.ServiceProvider.GetRequiredService<Transaction.ITransactionServices>()!;

            // Errors are logged by message and rethrown, so the job still ends in failure for
            // Hangfire.
            try
            {

                // A null second argument is passed for the whole invoice month.
                await _transactionServices.CalculateTransaction(applicationId, null, invoiceDate, actorId, processId);
            }
            catch (Exception e) { Serilog.Log.Error(e.Message); throw; }

        }

        public async Task<UnlockLedgerProcessStatus> GetProcessAsync(Guid applicationId, Guid processId, DateTime invoiceDate)
        {

            // The processId is the value stored by SaveAsync, LockAsync, CreateOrdersAsync,
            // GenerateReport or CalculateTransaction. The status is looked up together with the
            // invoice date.
            return await this._unlockLedgerRepository.GetProcessAsync(applicationId, processId, invoiceDate);
        }
    }
}
