/*
 * Converts billing period models to entities field by field, and converts entities back to models
 * with exchange-rate amounts taken from an unlock ledger whose month matches the invoice date. The
 * single-entity conversion queries the ledger repository once for its own invoice date. The list
 * conversion makes one query for all distinct invoice dates and indexes the results by date. Both
 * conversion paths then use the same private mapping method. The injected repository is the only
 * field and nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.ZalroLio.Business.UnlockLedger;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Entities.Model;
using GALREVAN.ZalroLio.Entities.UnlockLedger;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingPeriod
{
    /// <summary>
    /// The one repository dependency is used only on the entity-to-model direction, where ledgers
    /// supply exchange rates.
    /// </summary>
    public class BillingPeriodModelFactory : IBillingPeriodModelFactory
    {
        private readonly IUnlockLedgerRepository _unlockLedgerRepository;
        public BillingPeriodModelFactory(IUnlockLedgerRepository unlockLedgerRepository) {
            _unlockLedgerRepository = unlockLedgerRepository;
        }
        /// <summary>
        /// Copies the listed model fields onto a new entity; Amount_Exchange and
        /// Amount_Exchange_Calculate are not among them, since those values are derived from a
        /// ledger when mapping back.
        /// </summary>
        public Task<BillingPeriodEntity> ConvertBillingEntity(Guid applicationId, BillingPeriodModel billingPeriodModel)
        {
            var BiliingPeriodEntity = new BillingPeriodEntity()
            {
                Id = billingPeriodModel.Id,
                Code = billingPeriodModel.Code,
                Name = billingPeriodModel.Name,
                Description = billingPeriodModel.Description,
                InvoiceNumber = billingPeriodModel.InvoiceNumber,
                InvoiceDate = billingPeriodModel.InvoiceDate,
                BillingDate = billingPeriodModel.BillingDate,
                StartDate = billingPeriodModel.StartDate,
                EndDate = billingPeriodModel.EndDate,
                AMOUNT = billingPeriodModel.AMOUNT,
                ProductConfigType = billingPeriodModel.ProductConfigType,
                AMOUNT_CALCULATE = billingPeriodModel.AMOUNT_CALCULATE,

                CreatedOnDate = billingPeriodModel.CreatedOnDate,
                ApplicationId = billingPeriodModel.ApplicationId,
                CreatedByUserId = billingPeriodModel.CreatedByUserId,
                Exception = billingPeriodModel.Exception,
                FileId = billingPeriodModel.FileId,
                JobId = billingPeriodModel.JobId,
                LastModifiedByUserId = billingPeriodModel.LastModifiedByUserId,
                ListExtendFileIds = billingPeriodModel.ListExtendFileIds,
                MetadataContent = billingPeriodModel.MetadataContent,
                MetadataContentObjs = billingPeriodModel.MetadataContentObjs,
                ProcessedDate = billingPeriodModel.ProcessedDate,
                Source = billingPeriodModel.Source,
                Status = billingPeriodModel.Status,
                TotalTransaction = billingPeriodModel.TotalTransaction,

                LastModifiedOnDate = billingPeriodModel.LastModifiedOnDate,
              

            };
            // No I/O happens here, so an already completed task is returned to keep the async
            // signature.
            return Task.FromResult<BillingPeriodEntity>(BiliingPeriodEntity);
        }
        /// <summary>
        /// Shared by both ConvertBillingPeriodModel overloads; lockLedger may be null, in which
        /// case the exchange fields keep their default values.
        /// </summary>
        private BillingPeriodModel MapBillingPeriodEntityToModel(BillingPeriodEntity billingPeriodEntity, UnlockLedgerEntitty lockLedger)
        {
            var BiliingPeriodModel = new BillingPeriodModel()
            {
                Id = billingPeriodEntity.Id,
                Code = billingPeriodEntity.Code,
                Name = billingPeriodEntity.Name,
                Description = billingPeriodEntity.Description,
                InvoiceNumber = billingPeriodEntity.InvoiceNumber,
                InvoiceDate = billingPeriodEntity.InvoiceDate,
                BillingDate = billingPeriodEntity.BillingDate,
                StartDate = billingPeriodEntity.StartDate,
                EndDate = billingPeriodEntity.EndDate,
                AMOUNT = billingPeriodEntity.AMOUNT,
                ProductConfigType = billingPeriodEntity.ProductConfigType,
                AMOUNT_CALCULATE = billingPeriodEntity.AMOUNT_CALCULATE,

                CreatedOnDate = billingPeriodEntity.CreatedOnDate,
                ApplicationId = billingPeriodEntity.ApplicationId,
                CreatedByUserId = billingPeriodEntity.CreatedByUserId,
                Exception = billingPeriodEntity.Exception,
                FileId = billingPeriodEntity.FileId,
                JobId = billingPeriodEntity.JobId,
                LastModifiedByUserId = billingPeriodEntity.LastModifiedByUserId,
                ListExtendFileIds = billingPeriodEntity.ListExtendFileIds,
                MetadataContent = billingPeriodEntity.MetadataContent,
                MetadataContentObjs = billingPeriodEntity.MetadataContentObjs,
                ProcessedDate = billingPeriodEntity.ProcessedDate,
                Source = billingPeriodEntity.Source,
                Status = billingPeriodEntity.Status,
                TotalTransaction = billingPeriodEntity.TotalTransaction,

                LastModifiedOnDate = billingPeriodEntity.LastModifiedOnDate,
               


            };
            if (lockLedger != null)
            {
                // A ledger without a rate is treated like no ledger, e.g. AMOUNT 100 with
                // ExchangeRate 24.5 gives Amount_Exchange 2450, and a null rate leaves
                // Amount_Exchange unset.
                if (lockLedger.ExchangeRate.HasValue)
                {
                    // The ledger rate is cast to double so it can multiply the entity amounts.
                    BiliingPeriodModel.Amount_Exchange = billingPeriodEntity.AMOUNT * (double)lockLedger.ExchangeRate.Value;
                    BiliingPeriodModel.Amount_Exchange_Calculate = billingPeriodEntity.AMOUNT_CALCULATE * (double)lockLedger.ExchangeRate.Value;
                }
            }
            return BiliingPeriodModel;
        }
        /// <summary>
        /// Costs one repository round trip per call, so mapping many entities this way multiplies
        /// queries; the list overload avoids that.
        /// </summary>
        public async Task<BillingPeriodModel> ConvertBillingPeriodModel(Guid applicationId, BillingPeriodEntity billingPeriodEntity)
        {
            // The in-memory check keeps only a ledger whose Month falls on the same calendar day
            // as the invoice date, ignoring time of day, whatever the query itself returned; no
            // match yields null.
            var lockLedger = (await _unlockLedgerRepository.ListAllAsync(applicationId, new UnlockLedgerQueryModel()
            {
                ApplicationId = applicationId,
                Month = billingPeriodEntity.InvoiceDate
            })).FirstOrDefault(x => x.Month.HasValue && x.Month.Value.Date == billingPeriodEntity.InvoiceDate.Date);
            return MapBillingPeriodEntityToModel(billingPeriodEntity, lockLedger);
        }

        /// <summary>
        /// Looks up ledgers for every entity with a single repository call, then matches them in
        /// memory by date.
        /// </summary>
        public async Task<List<BillingPeriodModel>> ConvertBillingPeriodModel(Guid applicationId, IEnumerable<BillingPeriodEntity> billingPeriodEntities)
        {
            // Time of day is dropped before Distinct, so invoices at 09:00 and 17:00 on the same
            // day request that day once.
            var months = billingPeriodEntities.Where(x=>x.InvoiceDate!=null).Select(x=>x.InvoiceDate.Date).Distinct().ToList();
            var ledgers = await _unlockLedgerRepository.ListAllAsync(applicationId, new UnlockLedgerQueryModel()
            {
                ApplicationId = applicationId,
                Months = months
            });
            // If several ledgers share the same Month date, the first one is used, as in the
            // single conversion.
            Dictionary<DateTime, UnlockLedgerEntitty> ledgerDict = ledgers.Where(x => x.Month.HasValue)
                .GroupBy(x => x.Month.Value.Date)
                .ToDictionary(
                    g => g.Key,
                    g => g.First());
            // Output keeps the input order and count; each entity is mapped even when no ledger
            // matches its date.
            return billingPeriodEntities.Select((item) =>
            {
                UnlockLedgerEntitty lockLedger = null;
                // A failed lookup leaves lockLedger null, which the mapper treats as having no
                // exchange rate.
                ledgerDict.TryGetValue(item.InvoiceDate.Date, out lockLedger);
                return MapBillingPeriodEntityToModel(item, lockLedger);
            }).ToList();
        }
    }
}
