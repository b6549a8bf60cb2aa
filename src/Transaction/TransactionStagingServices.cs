/*
 * Exposes staging transactions to callers by passing most calls to the staging repository and
 * converting its entities to TransactionModel through AutoMap. Deleting a single record also
 * removes the matching Singtel or VT02 detail record, found through the shared id.
 * CreateAdvancedAsync builds a detail record and a staging record that share one new Guid, saves
 * the detail and then the staging record, and then runs MapTransaction followed by
 * CalculateTransaction for the whole billing period. The repositories are injected once through
 * the constructor and shared by all methods.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Business.BillingPeriod;
using GALREVAN.ZalroLio.Business.ProductConfig;
using GALREVAN.ZalroLio.Business.Subscription;
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Business.TransactionSingtel;
using GALREVAN.ZalroLio.Business.TransactionVT02;
using GALREVAN.ZalroLio.Business.UnlockLedger;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Entities.Model;
using GALREVAN.ZalroLio.Entities.Transaction;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.Transaction
{
    public class TransactionStagingServices:ITransactionStagingServices
    {
        /// <summary>
        /// The staging repository serves every CRUD and period-wide operation; the other five
        /// repositories are used only by DeleteAsync and CreateAdvancedAsync.
        /// </summary>
        private readonly ITransactionStagingRepository _repository;
        private readonly ISubscriptionRepository _subscriptionRepository;
        private readonly IBillingPeriodRepository _billingPeriodRepository;
        private readonly ITransactionSingtelRepository _transactionSingtelRepository;
        private readonly ITransactionVT02Repository _transactionVT02Repository;
        private readonly IUnlockLedgerRepository _unlockLedgerRepository;

        /// <summary>
        /// The parameter order differs from the field order, so each assignment is matched by name
        /// rather than by position.
        /// </summary>
        public TransactionStagingServices(ITransactionStagingRepository repository, IBillingPeriodRepository billingPeriodRepository, ITransactionSingtelRepository transactionSingtelRepository, ISubscriptionRepository subscriptionRepository, IUnlockLedgerRepository unlockLedgerRepository, ITransactionVT02Repository transactionVt02Repository)
        {
            _repository = repository;
            _subscriptionRepository = subscriptionRepository;
            _unlockLedgerRepository = unlockLedgerRepository;
            _transactionVT02Repository = transactionVt02Repository;
            _billingPeriodRepository = billingPeriodRepository;
            _transactionSingtelRepository = transactionSingtelRepository;
        }
        #region CRUD
        public virtual async Task<Pagination<TransactionModel>> GetPageAsync(Guid applicationId, TransactionQueryModel model)
        {
            return (await _repository.GetPageAsync(applicationId, model)).AutoMap<Entities.TransactionStagingEntity, TransactionModel>();
        }
        public virtual async Task<TransactionModel> FindAsync(Guid applicationId, Guid id)
        {
            return (await _repository.FindAsync(applicationId, id)).AutoMap<Entities.TransactionStagingEntity, TransactionModel>();
        }
        /// <summary>
        /// The model goes to an entity, the repository saves it, and the returned entity is mapped
        /// back, so the result shows what the repository stored rather than the input model.
        /// </summary>
        public virtual async Task<TransactionModel> SaveAsync(Guid applicationId, TransactionModel model, Guid actorId)
        {
            var modelEntity = model.AutoMap<TransactionModel, Entities.TransactionStagingEntity>();
            return (await _repository.SaveAsync(applicationId, modelEntity, actorId)).AutoMap<Entities.TransactionStagingEntity, TransactionModel>();
        }
        public virtual async Task<IEnumerable<TransactionModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionModel> models, Guid actorId)
        {
            // Both the input and the repository result are turned into lists before the list
            // overload of AutoMap is applied.
            var modelEntity = models.ToList().AutoMap<TransactionModel, Entities.TransactionStagingEntity>();
            return (await _repository.SaveAsync(applicationId, modelEntity, actorId)).ToList().AutoMap<Entities.TransactionStagingEntity, TransactionModel>();
        }
        public virtual async Task<TransactionModel> PatchUpdateAsync(Guid applicationId, TransactionPatchModel model, Guid actorId)
        {
            return (await _repository.PatchUpdateAsync(applicationId, model, actorId)).AutoMap<Entities.TransactionStagingEntity, TransactionModel>();
        }

        public virtual async Task<IEnumerable<TransactionModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionPatchModel> models, Guid actorId)
        {
            // Select is lazy, so each entity is mapped only when the caller enumerates the result.
            return (await _repository.PatchUpdateAsync(applicationId, models, actorId)).Select(entity => entity.AutoMap<Entities.TransactionStagingEntity, TransactionModel>());
        }
        public virtual async Task<TransactionModel> DeleteAsync(Guid applicationId, Guid id)
        {
            // The staging record's TransactionType picks the detail table, and the detail is
            // deleted by the same id because CreateAdvancedAsync gives both records one Guid; any
            // other type deletes only the staging record.
            var res = await _repository.DeleteAsync(applicationId, id);
            switch (res.TransactionType)
            {
                case ProductConfigTypeEnum.Singtel:
                    await _transactionSingtelRepository.DeleteAsync(applicationId, id);
                    break;
                case ProductConfigTypeEnum.VT02:
                    await _transactionVT02Repository.DeleteAsync(applicationId, id);
                    break;
            }
            return res.AutoMap<Entities.TransactionStagingEntity, TransactionModel>();
        }

        /// <summary>
        /// Unlike the single-id overload, this batch path deletes staging records only and does not
        /// touch the Singtel or VT02 detail tables.
        /// </summary>
        public virtual async Task<IEnumerable<TransactionModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            return (await _repository.DeleteAsync(applicationId, ids)).ToList().AutoMap<Entities.TransactionStagingEntity, TransactionModel>();
        }
        #endregion

        public virtual async Task<TransactionModel> CreateAdvancedAsync(Guid applicationId, TransactionCreateAdvancedAsyncModel model, Guid actorId)
        {
            // The billing period is checked before the type, so a call with a missing period and
            // an unsupported type reports the period error.
            var billingPeriodModel = await _billingPeriodRepository.FindAsync(applicationId, model.BillingPeriodId);
            if (billingPeriodModel == null)
            {
                throw new ArgumentException("BillingPeriod not found");
            }
            if (model.TransactionType != ProductConfigTypeEnum.Singtel && model.TransactionType != ProductConfigTypeEnum.VT02)
            {
                throw new ArgumentException("TransactionType not supported");
            }

            // One Guid serves as Id and TransactionId on both the detail and the staging record,
            // which is how DeleteAsync later finds the detail.
            var transactionId = Guid.NewGuid();
            // The type check above guarantees that exactly one of the two branches below replaces
            // this placeholder.
            var transaction = new Entities.TransactionStagingEntity();
            if (model.TransactionType == ProductConfigTypeEnum.Singtel)
            {
                var transactionSingtel = new TransactionSingtelEntity
                {
                    Id = transactionId,
                    TransactionId = transactionId,
                    BillingPeriodId = billingPeriodModel.Id,
                    Code = "",
                    Name = "",
                    Description = ""
                };
                // The Singtel detail is saved before the staging record is built, and its empty
                // Name and Description flow into the staging record.
                await _transactionSingtelRepository.SaveAsync(applicationId, transactionSingtel, actorId);
                // THANG is the first day of the invoice month at midnight, so an invoice on day 15
                // of a month gives day 1 of that month; Code, MASP and MSGREF all take
                // ProductionCode, and SOLUONG and BITNUM both take Number with 0 as the fallback.
                transaction = new Entities.TransactionStagingEntity
                {
                    Id = transactionId,
                    TransactionId = transactionId,
                    ApplicationId = applicationId,
                    Code = model.ProductionCode ?? string.Empty,
                    Name = transactionSingtel.Name ?? string.Empty,
                    Description = transactionSingtel.Description ?? string.Empty,
                    BillingPeriodId = billingPeriodModel.Id,
                    TransactionType = model.TransactionType,
                    NAM = billingPeriodModel.InvoiceDate.Year.ToString(),
                    THANG = new DateTime(billingPeriodModel.InvoiceDate.Year, billingPeriodModel.InvoiceDate.Month, 1, 0, 0, 0),
                    NGAYGD = DateTime.UtcNow,
                    MASP = model.ProductionCode ?? string.Empty,
                    SOLUONG = model.Number ?? 0m,
                    LOAITIEN = "VND",
                    MSGREF = model.ProductionCode ?? string.Empty,
                    FROM_IMN = model.SubscriptionNumber ?? string.Empty,
                    UNIT = model.Unit ?? "NONE",
                    BITNUM = model.Number ?? 0,
                    LES = "SINGTEL"
                };
            }
            if (model.TransactionType == ProductConfigTypeEnum.VT02)
            {
                // Only the first ledger row for the invoice date (at midnight) is read; when no
                // row exists or its rate is null, the rate falls back to 1.
                var prices = await _unlockLedgerRepository.ListAllAsync(applicationId, new UnlockLedgerQueryModel
                {
                    Month = billingPeriodModel.InvoiceDate.Date.Add(new TimeSpan(0, 0, 0)),
                    CurrentPage = 1,
                    PageSize = 1
                });
                var exchangeRate = prices.FirstOrDefault()?.ExchangeRate ?? 1m;

                // Charges is parsed from text and stays null when parsing fails; EndDate is the
                // first of the next month minus one day, so a 30-day month gives day 30.
                var transactionVt02 = new TransactionVT02Entity
                {
                    Id = transactionId,
                    TransactionId = transactionId,
                    BillingPeriodId = billingPeriodModel.Id,
                    Code = "",
                    Charges =
                        decimal.TryParse(model.Charges, out var charges)
                            ? charges
                            : null,
                    Name = "",
                    Description = "",
                    Mobile = model.Mobile ?? string.Empty,
                    LESO = model.Leso ?? string.Empty,
                    Region = "IOR/POR",
                    ServiceType = "Inmarsat C",
                    Period = billingPeriodModel.InvoiceDate,
                    Month = billingPeriodModel.InvoiceDate,
                    StartDate = new DateTime(billingPeriodModel.InvoiceDate.Year,
                        billingPeriodModel.InvoiceDate.Month, 1),
                    EndDate = new DateTime(billingPeriodModel.InvoiceDate.Year, billingPeriodModel.InvoiceDate.Month, 1)
                        .AddMonths(1).AddDays(-1)
                };
                //Lay ma hoa so va ten thue bao
                var subscriptionRes =
                    await _subscriptionRepository.FindByNumberAsync(applicationId, model.Mobile,
                        transactionVt02.StartDate ?? DateTime.Now);

                // The legacy columns copy the descriptive fields, and THANHTIEN is the charge
                // times the rate: a charge of 12.5 at rate 2 gives 25, while a null charge gives
                // 0.
                transactionVt02.OCEAN = transactionVt02.Region;
                transactionVt02.SERVICE = transactionVt02.ServiceType;
                transactionVt02.LES = transactionVt02.LESO;
                transactionVt02.CUOC = transactionVt02.Charges ?? 0;
                transactionVt02.NGAYGD = transactionVt02.StartDate;
                transactionVt02.THANGGD = billingPeriodModel.InvoiceDate;
                transactionVt02.THANG = billingPeriodModel.InvoiceDate;
                transactionVt02.THANHTIEN = transactionVt02.CUOC * exchangeRate;
                // The subscriber is looked up by mobile number at StartDate; when none is found,
                // MATB, TENTB and MAHS are left unset.
                if (subscriptionRes != null)
                {
                    transactionVt02.MATB = subscriptionRes.Code;
                    transactionVt02.TENTB = subscriptionRes.Name;
                    transactionVt02.MAHS = subscriptionRes.RecordCode;
                }

                await _transactionVT02Repository.SaveAsync(applicationId, transactionVt02, actorId);
                // Every price field here takes the raw charge in USD, not the rate-converted
                // THANHTIEN of the detail record. Reading Charges.Value requires model.Charges to
                // parse as a decimal; otherwise Value throws InvalidOperationException.
                transaction = new Entities.TransactionStagingEntity
                {
                    Id = transactionId,
                    TransactionId = transactionId,
                    IsSkipped = false,
                    BillingPeriodId = transactionVt02.BillingPeriodId,
                    Code = transactionVt02.Code ?? string.Empty,
                    Name = transactionVt02.Name ?? string.Empty,
                    Description = "",
                    THANG = transactionVt02.Month,
                    LES = "VT02",
                    AREA = transactionVt02.Region ?? string.Empty,
                    NGAYGD = transactionVt02.StartDate ?? DateTime.UtcNow,
                    CHIPHI = transactionVt02.Charges.Value,
                    DONGIA = transactionVt02.Charges.Value,
                    THANHTIEN = transactionVt02.Charges.Value,
                    DONGIAVAT = transactionVt02.Charges.Value,
                    TRUOCTHUE = transactionVt02.Charges.Value,
                    DONGIAVATBOSUNG = 0m,
                    CONLAI = 0m,
                    VAT = 0m,
                    THUEVAT = 0m,
                    SOLUONG = 1m,
                    BITNUM = 1m,
                    GIAMTRU = 0m,
                    HESO = 1m,
                    HASVAT = false,
                    MSGREF = transactionVt02.Mobile ?? string.Empty,
                    UNIT = "NONE",
                    DONVI = "NONE",
                    DVTINH = "NONE",
                    DVCP = "",
                    LOAITIEN = "USD",
                    MUA = "0",
                    FROM_IMN = transactionVt02.Mobile ?? string.Empty,
                    TO_IMN = "",
                    SOURCE = "",
                    DES = "",
                    TransactionType = model.TransactionType,
                    NAM = billingPeriodModel.InvoiceDate.Year.ToString(),
                };
                // This overwrites the Month value from the initializer with the invoice date at
                // midnight, so VT02 stores the invoice day while Singtel stores the first of the
                // month.
                transaction.THANG = billingPeriodModel.InvoiceDate.Date.Add(new TimeSpan(0, 0, 0));

                // The staging record receives the subscriber code and record code but not the
                // subscriber name that the detail record keeps.
                if (subscriptionRes != null)
                {
                    transaction.MATB = subscriptionRes.Code;
                    transaction.MAHS = subscriptionRes.RecordCode;
                }

            }
            // Map and calculate receive only the billing period and invoice date, not the new id,
            // so they act on the whole period, and mapping runs before calculation.
            var res = await _repository.SaveAsync(applicationId, transaction, actorId);
            await MapTransaction(applicationId, billingPeriodModel.Id, billingPeriodModel.InvoiceDate);
            await CalculateTransaction(applicationId, billingPeriodModel.Id, billingPeriodModel.InvoiceDate, actorId);
            return res.AutoMap<Entities.TransactionStagingEntity, TransactionModel>();
        }

        /// <summary>
        /// Forwards Guid.Empty as the process id and keeps calculatePromotion false unless a caller
        /// sets it; CreateAdvancedAsync relies on these defaults.
        /// </summary>
        public virtual async Task<int> CalculateTransaction(Guid applicationId, Guid? billingPeriodId, DateTime invoiceDate, Guid actorId, Guid? processId = default, bool calculatePromotion = false)
        {
            return await _repository.CalculateTransaction(applicationId, billingPeriodId, invoiceDate, actorId, Guid.Empty, calculatePromotion);
        }

        public async Task MapTransaction(Guid applicationId, Guid? billingPeriodId, DateTime? invoiceDate)
        {
            await _repository.MapTransaction(applicationId, billingPeriodId, invoiceDate);
        }

        /// <summary>
        /// Returns the count reported by the repository for the given period and invoice date,
        /// either of which may be null.
        /// </summary>
        public async Task<int> ProcessTransaction(Guid applicationId, Guid? billingPeriodId, DateTime? invoiceDate)
        {
            return await _repository.ProcessTransaction(applicationId, billingPeriodId, invoiceDate);
        }

        public virtual async Task MoveTransaction(Guid applicationId, Guid billingPeriodId)
        {
            await _repository.MoveTransaction(applicationId, billingPeriodId);
        }
        /// <summary>
        /// Returns whatever text the repository reports for the given process id and invoice date.
        /// </summary>
        public virtual async Task<string> GetCalculateTransaction(Guid applicationId, Guid processId, DateTime invoiceDate)
        {
            return await _repository.GetCalculateTransaction(applicationId, processId, invoiceDate);
        }

        /// <summary>
        /// Forwards the same query model used for paging, so the totals follow the caller's
        /// filters.
        /// </summary>
        public virtual async Task<TransactionSummaryTotal> SummaryTotalAsync(Guid applicationId, TransactionQueryModel transactionQueryModel)
        {
            return await _repository.SummaryTotal(applicationId,transactionQueryModel);
        }
    }
}
