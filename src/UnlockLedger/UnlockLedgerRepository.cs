/*
 * Reads and writes unlock ledger rows scoped to an application id through Entity Framework Core,
 * and reports a month's processing progress by combining a ledger's stored percentage with
 * transaction and order counts. BuildQueryAsync composes the filters that ListAllAsync and
 * GetPageAsync then execute. SaveAsync decides between insert and update by looking the id up
 * first, and clears the change tracker afterwards. Ledgers and transactions come from one database
 * context, while orders are counted through a second, separate one.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities.Model;
using GALREVAN.ZalroLio.Entities.UnlockLedger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EFCore.BulkExtensions;
using Serilog;
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using GALREVAN.ZalroLio.Business.TransactionSummaries;
using GALREVAN.ZalroLio.Entities;
using Entities = GALREVAN.ZalroLio.Entities.UnlockLedger;

namespace GALREVAN.ZalroLio.Business.UnlockLedger
{
    public class UnlockLedgerRepository : IUnlockLedgerRepository
    {
        /// <summary>
        /// Holds the ledger and transaction sets; SaveAsync clears its change tracker after every
        /// save.
        /// </summary>
        private readonly ZalroLioDbContext _dbContext;
        /// <summary>
        /// Used only by GetProcessAsync, to count orders by workflow state.
        /// </summary>
        private readonly OrderServiceDbContext _dbContextOrderService;
        public UnlockLedgerRepository(ZalroLioDbContext dbContext,
            OrderServiceDbContext dbContextOrderService)
        {
            _dbContext = dbContext;
            _dbContextOrderService = dbContextOrderService;
        }

        /// <summary>
        /// Returns an unexecuted, untracked query; filters combine with AND, so setting both Month
        /// and Months requires the row to satisfy each. A null or empty Months list adds no filter.
        /// Nothing is awaited, so the task is already complete when returned.
        /// </summary>
        public async Task<IQueryable<UnlockLedgerEntitty>> BuildQueryAsync(Guid applicationId, UnlockLedgerQueryModel queryModel)
        {
            var query = _dbContext.UnlockLedgers.AsNoTracking().Where(x => x.ApplicationId == applicationId);

            if (queryModel.Lock.HasValue)
            {
                query = query.Where(x => x.Lock == queryModel.Lock);
            }

            if (queryModel.Year.HasValue)
            {
                query = query.Where(x => x.Year == queryModel.Year);
            }

            if (queryModel.Month.HasValue)
            {
                query = query.Where(x => x.Month == queryModel.Month);
            }

            if (queryModel.Months != null && queryModel.Months.Any())
            {
                // Reads x.Month.Value, so this filter only matches rows whose Month is set.
                query = query.Where(x => queryModel.Months.Contains(x.Month.Value));
            }

            if (queryModel.ExchangeRate.HasValue)
            {
                query = query.Where(x => x.ExchangeRate == queryModel.ExchangeRate);
            }
            return query;
        }

        public async Task<List<UnlockLedgerEntitty>> ListAllAsync(Guid applicationId, UnlockLedgerQueryModel queryModel)
        {
            var items = await BuildQueryAsync(applicationId, queryModel);
            return items.ToList();
        }

        public async Task<Pagination<UnlockLedgerEntitty>> GetPageAsync(Guid applicationId, UnlockLedgerQueryModel queryModel)
        {
            var query = await BuildQueryAsync(applicationId, queryModel);
            // CurrentPage and PageSize must both have values, since .Value on an empty nullable
            // throws InvalidOperationException; Sort is passed through to the paging helper.
            var page = await query.GetPagedOrderAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, queryModel.Sort);
            return page;
        }

        public async Task<UnlockLedgerEntitty?> FindAsync(Guid applicationId, Guid id)
        {
            // The row must match both the id and the application, so an id belonging to another
            // application yields null.
            var item = _dbContext.UnlockLedgers.AsNoTracking().FirstOrDefault(x => x.Id == id && x.ApplicationId == applicationId);
            return item;
        }

        public async Task<UnlockLedgerEntitty?> FindDateAsync(Guid applicationId, LedgerMonthCheckModel model)
        {
            // Matches on Month and application only, and returns the first such row, whatever its
            // Year.
            var item = _dbContext.UnlockLedgers.AsNoTracking().FirstOrDefault(x => x.Month == model.Month && x.ApplicationId == applicationId);
            return item;
        }

        public async Task<UnlockLedgerEntitty> SaveAsync(Guid applicatonId, UnlockLedgerEntitty model, RequestUser actor)
        {
            // The lookup is untracked, so the row found here is never attached; Update below
            // attaches the new instance instead.
            var existingEntity = await FindAsync(applicatonId, model.Id);
            if (existingEntity is null)
            {
                // A caller may supply its own id for a new row; only an empty id gets a generated
                // one.
                if (model.Id == Guid.Empty)
                {
                    model.Id = Guid.NewGuid();
                }
                model.ApplicationId = applicatonId;
                model.CreatedByUserId = actor.UserId;
                model.LastModifiedByUserId = actor.UserId;
                model.CreatedOnDate = DateTime.UtcNow;
                model.LastModifiedOnDate = DateTime.UtcNow;

                _dbContext.UnlockLedgers.Add(model);
            }
            else
            {
                var createdByUserId = existingEntity.CreatedByUserId;
                var createdOnDate = existingEntity.CreatedOnDate;
                // Builds the entity to write from the incoming model, then restores the creation
                // fields from the stored row, so an update cannot change who created the row or
                // when.
                existingEntity = AutoMapperUtils.AutoMap<UnlockLedgerEntitty, UnlockLedgerEntitty>(model);

                existingEntity.CreatedByUserId = createdByUserId;
                existingEntity.CreatedOnDate = createdOnDate;
                existingEntity.ApplicationId = applicatonId;
                existingEntity.LastModifiedByUserId = actor.UserId;
                existingEntity.LastModifiedOnDate = DateTime.UtcNow;

                _dbContext.UnlockLedgers.Update(existingEntity);
            }

            await _dbContext.SaveChangesAsync();
            // Detaches everything the context tracks, so a later Add or Update of the same id on
            // this context does not collide with an instance left over from this call.
            _dbContext.ChangeTracker.Clear();
            return model;
        }

        public async Task<IEnumerable<UnlockLedgerEntitty>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Selects only rows that belong to this application, so ids from other applications
            // are silently skipped rather than deleted.
            var exists = _dbContext.UnlockLedgers.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToList();
            if (exists is null)
            {
                throw new ArgumentException("NotFound");
            }
            // BulkDelete issues the delete against the database directly; the rows are returned so
            // the caller knows what was removed.
            _dbContext.BulkDelete(exists);
            await _dbContext.SaveChangesAsync();
            return exists;
        }

        public async Task<UnlockLedgerProcessStatus?> GetProcessAsync(Guid applicationId, Guid processId, DateTime invoiceDate)
        {
            try
            {
                Console.WriteLine($"GetProcessAsync: {applicationId} - {processId} - {invoiceDate}");
                // THANG is invoiceDate truncated to the first of its month at midnight, and is
                // compared for equality with TransactionEntity.THANG and BaseOrders.OrderDate; NAM
                // is the year as text.
                var THANG = new DateTime(invoiceDate.Year, invoiceDate.Month, 1, 0, 0, 0);
                var NAM = invoiceDate.Year.ToString();

                var processedPercent = 0;
                var totalTransaction = 0;
                var processedTransaction = 0;
                // Looked up by process id alone; when no ledger exists, processedPercent stays 0,
                // so processedTransaction is 0.
                var unlockLedger = await _dbContext.UnlockLedgers.FirstOrDefaultAsync(x => x.ProcessId == processId);
                if (unlockLedger != null)
                {
                    processedPercent = unlockLedger.ProcessedPercent;
                }
               
                // Lay so luong giao dich 
                totalTransaction = (int)await _dbContext.TransactionEntity.CountAsync(x => x.ApplicationId == applicationId && x.THANG == THANG && x.NAM == NAM);
                // Scales the month's transaction count by the stored percentage; for example 250
                // transactions at 40 percent give 250 * 40 / 100 = 100.
                processedTransaction = (int)Math.Round((decimal)(totalTransaction * processedPercent / 100), MidpointRounding.AwayFromZero);
                
                // While transactions are still pending, the order query is skipped and all order
                // counts are reported as 0. With no transactions at all, 0 is not less than 0, so
                // the order counts are gathered.
                if (processedTransaction < totalTransaction)
                {
                    return new UnlockLedgerProcessStatus()
                    {
                        ProcessedTransaction = processedTransaction,
                        TotalTransaction = totalTransaction,
                        TotalOrder = 0,
                        TotalOrderSendEmail = 0,
                        TotalOrderSendSMS = 0,
                        TotalOrderReport = 0,
                        TotalOrderReportDetail = 0
                    };
                }

                // Lay so luong cac trang thai order
                var counts = await _dbContextOrderService.BaseOrders.Where(x => x.ApplicationId == applicationId && x.OrderDate == THANG)
                    .GroupBy(x => x.WorkflowState)
                    .Select(g => new
                    {
                        WorkflowState = g.Key,
                        Count = g.Count()
                    }).ToDictionaryAsync(g => g.WorkflowState, g => g.Count);
                // TryGetValue leaves the count at 0 when no order is in that state.
                counts.TryGetValue(OderWorkflowStateEnum.DA_GUI_EMAIL.ToString(), out var totalOrderSendEmail);
                counts.TryGetValue(OderWorkflowStateEnum.DA_GUI_SMS.ToString(), out var totalOrderSendSMS);
                counts.TryGetValue(OderWorkflowStateEnum.DA_GUI_BAO_CAO_TONG_HOP.ToString(), out var totalOrderReport);
                counts.TryGetValue(OderWorkflowStateEnum.DA_GUI_BAO_CHI_TIET.ToString(), out var totalOrderReportDetail);

                // Sums every workflow state for the month, including states outside the four
                // reported above.
                var totalOrder = counts.Values.Sum();
                return new UnlockLedgerProcessStatus()
                {
                    ProcessedTransaction = processedTransaction,
                    TotalTransaction = totalTransaction,
                    TotalOrder = totalOrder,
                    TotalOrderSendEmail = totalOrderSendEmail,
                    TotalOrderSendSMS = totalOrderSendSMS,
                    TotalOrderReport = totalOrderReport,
                    TotalOrderReportDetail = totalOrderReportDetail
                };
            }
            catch (Exception ex)
            {
                // Only the message is logged; the bare throw rethrows with the original stack
                // trace.
                Log.Error(ex.Message);
                throw;
            }
        }
    }
}
