/*
 * Serves transaction reads and writes by converting between repository entities and models with
 * AutoMapperUtils and handing most work to the transaction repository. Single deletes also remove
 * the matching SINGTEL or VT02 side row, which shares the transaction id. CreateAdvancedAsync
 * builds a manual transaction for a billing period: it saves a side row for the chosen type, then
 * the main row, then re-runs MapTransaction and CalculateTransaction for that whole billing
 * period. The tariff views total each subscriber's transactions, and the remaining batch
 * operations are thin pass-throughs to the repository.
 */
using GALREVAN.Framework.BackgroundProcesses.ImportExport;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.ZalroLio.Business.BillingPeriod;
using GALREVAN.ZalroLio.Business.Subscription;
using GALREVAN.ZalroLio.Business.TransactionSingtel;
using GALREVAN.ZalroLio.Business.TransactionVT02;
using GALREVAN.ZalroLio.Business.UnlockLedger;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Entities.Model;
using GALREVAN.ZalroLio.Entities.UnlockLedger;
using GALREVAN.ZalroLio.Models;
using GALREVAN.ZalroLio.Models.Subscription;
using System.Data;

namespace GALREVAN.ZalroLio.Business.Transaction
{
    /// <summary>
    /// Holds no state of its own besides the six injected repositories; persistence and the batch
    /// logic live behind them.
    /// </summary>
    public class TransactionServices : ITransactionServices
    {
        /// <summary>
        /// The main repository serves paging, saving, patching, deleting and the batch steps; the
        /// subscription, billing period, SINGTEL, VT02 and unlock ledger repositories are used only
        /// by DeleteAsync, CreateAdvancedAsync and the tariff views.
        /// </summary>
        private readonly ITransactionRepository _repository;
        private readonly ISubscriptionRepository _subscriptionRepository;
        private readonly IBillingPeriodRepository _billingPeriodRepository;
        private readonly ITransactionSingtelRepository _transactionSingtelRepository;
        private readonly ITransactionVT02Repository _transactionVT02Repository;
        private readonly IUnlockLedgerRepository _unlockLedgerRepository;


        /// <summary>
        /// Parameter order differs from field order, so the assignments below match by name, not by
        /// position.
        /// </summary>
        public TransactionServices(ITransactionRepository repository,
            IBillingPeriodRepository billingPeriodRepository,
            ITransactionSingtelRepository transactionSingtelRepository,
            ISubscriptionRepository subscriptionRepository,
            IUnlockLedgerRepository unlockLedgerRepository, ITransactionVT02Repository transactionVt02Repository)
        {
            _repository = repository;
            _subscriptionRepository = subscriptionRepository;
            _unlockLedgerRepository = unlockLedgerRepository;
            _transactionVT02Repository = transactionVt02Repository;
            _billingPeriodRepository = billingPeriodRepository;
            _transactionSingtelRepository = transactionSingtelRepository;

        }

        public virtual async Task<Pagination<TransactionModel>> GetPageAsync(Guid applicationId, TransactionQueryModel model)
        {

            var res = await _repository.GetPageAsync(applicationId, model);
            return AutoMapperUtils.AutoMap<TransactionEntity, TransactionModel>(res);

        }

        public virtual async Task<TransactionModel> FindAsync(Guid applicationId, Guid id)
        {

            var res = await _repository.FindAsync(applicationId, id);
            return AutoMapperUtils.AutoMap<TransactionEntity, TransactionModel>(res);
        }

        public virtual async Task<TransactionModel> SaveAsync(Guid applicationId, TransactionModel model, Guid actorId)
        {

            // The model is mapped to an entity before saving and the saved entity is mapped back,
            // so the result reflects what the repository returned rather than the input model.
            var data = AutoMapperUtils.AutoMap<TransactionModel, TransactionEntity>(model);
            var res = await _repository.SaveAsync(applicationId, data, actorId);
            return AutoMapperUtils.AutoMap<TransactionEntity, TransactionModel>(res);
        }

        public virtual async Task<IEnumerable<TransactionModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionModel> models, Guid actorId)
        {
            // ToList materialises the input before mapping, so a lazy sequence is enumerated once
            // here.
            var data = AutoMapperUtils.AutoMap<TransactionModel, TransactionEntity>(models.ToList());
            var res = await _repository.SaveAsync(applicationId, data, actorId);
            return AutoMapperUtils.AutoMap<TransactionEntity, TransactionModel>(res.ToList());
        }

        public virtual async Task<TransactionModel> PatchUpdateAsync(Guid applicationId, TransactionPatchModel model, Guid actorId)
        {
            // The patch model goes to the repository unmapped; only the returned entity is mapped.
            var res = await _repository.PatchUpdateAsync(applicationId, model, actorId);
            return AutoMapperUtils.AutoMap<TransactionEntity, TransactionModel>(res);
        }

        public virtual async Task<IEnumerable<TransactionModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionPatchModel> models, Guid actorId)
        {
            var res = await _repository.PatchUpdateAsync(applicationId, models, actorId);
            // This is a deferred Select, so each entity is mapped when the caller enumerates the
            // result, and again on every further enumeration.
            return res.Select(entity => { return AutoMapperUtils.AutoMap<TransactionEntity, TransactionModel>(entity); });
        }

        public virtual async Task<TransactionModel> DeleteAsync(Guid applicationId, Guid id)
        {
            // The main row is deleted first and its TransactionType picks the side table; the side
            // row is deleted by the same id because CreateAdvancedAsync gives the side entity an
            // Id equal to the transaction id. Any other type skips the side delete.
            var res = await _repository.DeleteAsync(applicationId, id);


            switch (res.TransactionType)
            {
                case ProductConfigTypeEnum.SINGTEL:
                    await _transactionSingtelRepository.DeleteAsync(applicationId, id);
                    break;
                case ProductConfigTypeEnum.VT02:
                    await _transactionVT02Repository.DeleteAsync(applicationId, id);
                    break;
            }
            return AutoMapperUtils.AutoMap<TransactionEntity, TransactionModel>(res);



        }

        public virtual async Task<IEnumerable<TransactionModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Deletes through the main repository only and maps the returned entities as one list.
            var res = await _repository.DeleteAsync(applicationId, ids);
            return AutoMapperUtils.AutoMap<TransactionEntity, TransactionModel>(res.ToList());
        }

        /// <summary>
        /// Preconditions: the billing period must exist and the type must be SINGTEL or VT02;
        /// otherwise an ArgumentException is thrown before anything is saved.
        /// </summary>
        public virtual async Task<TransactionModel?> CreateAdvancedAsync(Guid applicationId, TransactionCreateAdvancedAsyncModel model, Guid actorId)
        {
            var billingPeriodModel = await _billingPeriodRepository.FindAsync(applicationId, model.BillingPeriodId);
            if (billingPeriodModel == null)
            {
                throw new ArgumentException("BillingPeriod not found");
            }

            if (model.TransactionType != ProductConfigTypeEnum.SINGTEL&&
                model.TransactionType != ProductConfigTypeEnum.VT02)
            {
                throw new ArgumentException("TransactionType not supported");
            }

            // One new id becomes both Id and TransactionId of the side row and of the main row,
            // which is what links them for DeleteAsync.
            var transactionId = Guid.NewGuid();
            // Placeholder only; the type check above lets through just SINGTEL and VT02, so one of
            // the two branches below always replaces it.
            var transaction = new TransactionEntity();

            if (model.TransactionType == ProductConfigTypeEnum.SINGTEL)
            {
                var transactionSingtel = new TransactionSingtelEntity()
                {
                    Id=transactionId,
                    TransactionId = transactionId,
                    BillingPeriodId = billingPeriodModel.Id,
                    Code = "",
                    Name = "",
                    Description =""
                };
                // The side row is saved before the main row.
                await _transactionSingtelRepository.SaveAsync(applicationId, transactionSingtel, actorId);



                // Name and Description come from the side entity, where they were set to empty
                // strings, so both end up empty. THANG is midnight on the first of the invoice
                // month and NAM is the invoice year as text. SOLUONG and BITNUM both take
                // model.Number, defaulting to 0.
                transaction = new TransactionEntity
                {
                    Id = transactionId,
                    TransactionId = transactionId,
                    ApplicationId = applicationId,
                    Code = model.ProductionCode ?? string.Empty,
                    Name = transactionSingtel.Name ?? String.Empty,
                    Description = transactionSingtel.Description ?? String.Empty,
                    BillingPeriodId = billingPeriodModel.Id,

                    TransactionType = model.TransactionType,
                    NAM = billingPeriodModel.InvoiceDate.Year.ToString(),
                    THANG = new DateTime(billingPeriodModel.InvoiceDate.Year, billingPeriodModel.InvoiceDate.Month, 1, 0, 0, 0),

                    NGAYGD = DateTime.UtcNow,
                    MASP = model.ProductionCode ?? String.Empty,
                    SOLUONG = model.Number ?? 0,
                    LOAITIEN = "VND",
                    MSGREF = model.ProductionCode ?? String.Empty,
                    FROM_IMN = model.SubscriptionNumber ?? String.Empty,
                    UNIT = model.Unit ?? "NONE",
                    BITNUM = model.Number ?? 0,
                    LES = "SINGTEL",
                };
            }

            if (model.TransactionType == ProductConfigTypeEnum.VT02)
            {
                // Looks up an unlock ledger row for the invoice date with the time of day dropped,
                // only to read its exchange rate.
                var usdExchangeRate = await _unlockLedgerRepository
                        .ListAllAsync(
                            applicationId,
                            new UnlockLedgerQueryModel
                            {
                                Month = billingPeriodModel.InvoiceDate.Date.AddHours(0),
                                CurrentPage = 1,
                                PageSize = 1
                            }
                        );

                // With no ledger row, or a null rate on it, the rate falls back to 1 and amounts
                // stay unconverted.
                var exchangeRate = usdExchangeRate.FirstOrDefault()?.ExchangeRate ?? 1;
                // Charges arrives as text; decimal.TryParse follows the current culture, and null
                // or unparseable text gives null here.
                decimal? transactionVT02cCharges = (decimal.TryParse(model.Charges, out var charges) ? charges : (decimal?)null);

                // StartDate and EndDate span the invoice month: for an invoice date in a 30-day
                // month, StartDate is the 1st and EndDate the 30th, found by adding one month to
                // the 1st and stepping back one day. Region and ServiceType are fixed values.
                var transactionVt02c = new TransactionVT02Entity
                {
                    Id = transactionId,
                    TransactionId = transactionId,
                    BillingPeriodId = billingPeriodModel.Id,
                    Code="",
                    Charges= transactionVT02cCharges,
                    Name="",
                    Description="",
                    Mobile = model.Mobile ?? string.Empty,
                    LESO = model.Leso ?? string.Empty,
                    Region = "IOR/POR",
                    ServiceType = "Inmarsat C",
                    Period = billingPeriodModel.InvoiceDate,
                    Month = billingPeriodModel.InvoiceDate,
                    StartDate = new DateTime(billingPeriodModel.InvoiceDate.Year, billingPeriodModel.InvoiceDate.Month, 1),
                    EndDate = new DateTime(billingPeriodModel.InvoiceDate.Year, billingPeriodModel.InvoiceDate.Month, 1).AddMonths(1).AddDays(-1)
                };

                //find data from subscription
                var subscriptionRes = await _subscriptionRepository.FindByNumberAsync(
                    applicationId,
                    model.Mobile,
                    transactionVt02c.StartDate ?? DateTime.Now
                );

                // The subscriber is looked up by mobile number as of the first of the invoice
                // month; with no match the method throws before this branch saves anything.
                if (subscriptionRes == null)
                {
                    throw new ArgumentException("Không xác định được thuê bao dựa trên số thuê bao: " + model.Mobile + " và ngày giao dịch " + ExcelHepler.FormatDate(transactionVt02c.StartDate, "dd/MM/yyyy"));
                }

                // OCEAN, SERVICE and LES copy Region, ServiceType and LESO, so both sets of fields
                // carry the same values.
                transactionVt02c.OCEAN = transactionVt02c.Region;
                transactionVt02c.SERVICE = transactionVt02c.ServiceType;
                transactionVt02c.LES = transactionVt02c.LESO;

                // Null charges, including unparseable text, become 0 in CUOC.
                transactionVt02c.CUOC = transactionVt02c.Charges ?? 0;
                transactionVt02c.NGAYGD = transactionVt02c.StartDate;
                transactionVt02c.THANGGD = billingPeriodModel.InvoiceDate;
                transactionVt02c.THANG = billingPeriodModel.InvoiceDate;


                // Worked example: Charges "20" with a rate of 2 gives CUOC 20 and THANHTIEN 40;
                // with no ledger row the rate is 1 and THANHTIEN equals CUOC.
                transactionVt02c.THANHTIEN = transactionVt02c.CUOC * exchangeRate;

                if (subscriptionRes != null)
                {
                    // Subscriber code, name and record code are copied onto the side row.
                    transactionVt02c.MATB = subscriptionRes.Code;
                    transactionVt02c.TENTB = subscriptionRes.Name;
                    transactionVt02c.MAHS = subscriptionRes.RecordCode;
                }

                // The side row is saved before the main row, as in the SINGTEL branch.
                await _transactionVT02Repository.SaveAsync(applicationId, transactionVt02c, actorId);

                // The main row puts the raw Charges into every amount field (CHIPHI, DONGIA,
                // THANHTIEN, DONGIAVAT, TRUOCTHUE) with LOAITIEN "USD", so the converted amount
                // lives only on the side row's THANHTIEN. The VAT-related fields are zero, and
                // SOLUONG, BITNUM and HESO are 1.
                transaction = new TransactionEntity
                {
                    Id = transactionId,
                    TransactionId = transactionId,
                    IsSkipped = false,
                    BillingPeriodId = transactionVt02c.BillingPeriodId,
                    Code = transactionVt02c.Code ?? string.Empty,
                    Name = transactionVt02c.Name ?? string.Empty,
                    Description = "",
                    THANG = transactionVt02c.Month,
                    LES = "VT02",
                    AREA = transactionVt02c.Region ?? string.Empty,
                    NGAYGD = transactionVt02c.StartDate ?? DateTime.UtcNow,
                    CHIPHI = transactionVt02c.Charges.Value,
                    DONGIA = transactionVt02c.Charges.Value,
                    THANHTIEN = transactionVt02c.Charges.Value,
                    DONGIAVAT = transactionVt02c.Charges.Value,
                    TRUOCTHUE = transactionVt02c.Charges.Value,
                    DONGIAVATBOSUNG = decimal.Zero,
                    CONLAI = decimal.Zero,
                    VAT = decimal.Zero,
                    THUEVAT = decimal.Zero,
                    SOLUONG = decimal.One,
                    BITNUM = decimal.One,
                    GIAMTRU = decimal.Zero,
                    HESO = decimal.One,
                    HASVAT = false,
                    MSGREF = transactionVt02c.Mobile ?? string.Empty,
                    UNIT = "NONE",
                    DONVI = "NONE",
                    DVTINH = "NONE",
                    DVCP = "",
                    LOAITIEN = "USD",
                    MUA = "0",
                    FROM_IMN = transactionVt02c.Mobile ?? string.Empty,
                    TO_IMN = "",
                    SOURCE = "",
                    DES = "",
                    TransactionType = ProductConfigTypeEnum.VT02,
                    NAM = billingPeriodModel.InvoiceDate.Year.ToString(),
                };
                // Replaces the THANG set in the initializer, which was the invoice date as given,
                // with the invoice date at midnight.
                transaction.THANG = billingPeriodModel.InvoiceDate.Date.AddHours(0);

                if (subscriptionRes != null)
                {
                    // MATB ties this row to the subscriber; FindTariffDetails and
                    // GetViewTariffDetails query transactions by this value.
                    transaction.MATB = subscriptionRes.Code;
                    transaction.MAHS = subscriptionRes.RecordCode;
                }
            }

            // The main row is saved only after its side row.
            var res = await _repository.SaveAsync(applicationId, transaction, actorId);

            // After the save, the whole billing period is mapped and then recalculated, in that
            // order, with no process id and promotions off.
            await this.MapTransaction(applicationId, billingPeriodModel.Id, billingPeriodModel.InvoiceDate);
            await this.CalculateTransaction(applicationId, billingPeriodModel.Id,billingPeriodModel.InvoiceDate, actorId, null, false);

            return AutoMapperUtils.AutoMap<TransactionEntity, TransactionModel>(res);
        }

        public virtual async Task<ViewTariffDetailsModel> FindTariffDetails(Guid applicationId, Guid id)
        {
            // If no subscription is found, subscriptionRes is null, so MATB in the query and every
            // header field of the result are null; the totals then cover whatever rows the
            // repository returns for a null MATB.
            var subscriptionRes = await _subscriptionRepository.FindAsync(applicationId, id);
            var transactionQueryModel = new TransactionQueryModel
            {
                PageSize = 999,
                CurrentPage = 1,
                MATB = subscriptionRes?.Code
            };
            var transactionResultrs = await _repository.ListAllAsync(applicationId, transactionQueryModel);

            // GiaoDich is the row count, ThanhTien sums TRUOCTHUE, GiamTru sums GIAMTRU and
            // TienCuoc sums THANHTIEN; ListTransaction keeps the entities unmapped.
            return new ViewTariffDetailsModel
            {
                Id = subscriptionRes?.Id,
                Code = subscriptionRes?.Code,
                GiaoDich = transactionResultrs.Count(),
                ThanhTien = transactionResultrs.Sum(x => x.TRUOCTHUE),
                GiamTru = transactionResultrs.Sum(x => x.GIAMTRU),
                TienCuoc = transactionResultrs.Sum(x => x.THANHTIEN),
                Number = subscriptionRes?.Number,
                Name = subscriptionRes?.Name,
                CustomerName = subscriptionRes?.CustomerName,
                ListTransaction = transactionResultrs.ToList()
            };
        }

        /// <summary>
        /// Loads the subscriptions that match the query, builds one summary per subscriber that has
        /// transactions, then pages those summaries in memory.
        /// </summary>
        public virtual async Task<Pagination<ViewTariffDetailsModel>> GetViewTariffDetails(Guid applicationId, SubscriptionQueryModel model)
        {
            var data = await _subscriptionRepository.ListAllAsync(applicationId, model);

            // The transaction query reuses the outer CurrentPage and Month. A subscriber with no
            // matching transactions yields null and is dropped before paging, so the page count
            // covers only subscribers with transactions.
            async Task<ViewTariffDetailsModel?> Make(SubscriptionEntity item)
            {
                var transactionQueryModel = new TransactionQueryModel
                {
                    PageSize = 999,
                    CurrentPage = model.CurrentPage,
                    MATB = item.Code,
                    Month = model.Month
                };
                var transactionResultrs = await _repository.ListAllAsync(applicationId, transactionQueryModel);
                if (transactionResultrs.Any())
                {

                    return new ViewTariffDetailsModel
                    {
                        Id = item.Id,
                        Code = item.Code,
                        GiaoDich = transactionResultrs.Count(),
                        ThanhTien = transactionResultrs.Sum(x=>x.TRUOCTHUE),
                        GiamTru = transactionResultrs.Sum(x=>x.GIAMTRU),
                        TienCuoc = transactionResultrs.Sum(x=>x.THANHTIEN),

                        Number = item.Number,
                        Name = item.Name,
                        CustomerName = item.CustomerName,
                    };
                }
                return null;
            }

            // One repository query per subscriber runs after the other, since the scoped context
            // takes one operation at a time.
            var responses = new List<ViewTariffDetailsModel>();
            // Summaries are built one at a time, so responses follow the subscription list's order
            // until GetPaged applies Sort.
            foreach (var item in data)
                if (await Make(item) is { } response) responses.Add(response);

            // Paging falls back to page 1 and 20 items per page when the query leaves them unset.
            return responses.GetPaged(
                    model.CurrentPage ?? 1,
                    model.PageSize ?? 20,
                    model.Sort
            );
        }

        /// <summary>
        /// Passes straight through; processId and calculatePromotion default to null and false, the
        /// same values CreateAdvancedAsync passes explicitly.
        /// </summary>
        public virtual async Task<int> CalculateTransaction(Guid applicationId, Guid? billingPeriodId, DateTime invoiceDate, Guid actorId, Guid? processId = null, bool calculatePromotion = false)
        {
            return await _repository.CalculateTransaction(applicationId, billingPeriodId, invoiceDate, actorId, processId, calculatePromotion);

        }
        /// <summary>
        /// Unlike CalculateTransaction, this accepts a null invoice date as well as a null billing
        /// period.
        /// </summary>
        public async Task MapTransaction(Guid applicationId, Guid? billingPeriodId, DateTime? invoiceDate)
        {
            await _repository.MapTransaction(applicationId, billingPeriodId, invoiceDate);

        }
        /// <summary>
        /// Returns the repository's count unchanged.
        /// </summary>
        public async Task<int> ProcessTransaction(Guid applicationId, Guid? billingPeriodId, DateTime? invoiceDate)
        {
            return await _repository.ProcessTransaction(applicationId, billingPeriodId, invoiceDate);

        }
        /// <summary>
        /// Passes the billing period straight to the repository and returns nothing.
        /// </summary>
        public virtual async Task MoveTransaction(Guid applicationId, Guid billingPeriodId)
        {
            await _repository.MoveTransaction(applicationId, billingPeriodId);
        }

        /// <summary>
        /// Returns the repository's string result for the given process id and invoice date as is.
        /// </summary>
        public virtual async Task<string> GetCalculateTransaction(Guid applicationId, Guid processId, DateTime invoiceDate)
        {
            return await _repository.GetCalculateTransaction(applicationId, processId, invoiceDate);
        }

        /// <summary>
        /// The summary comes straight from the repository with no mapping.
        /// </summary>
        public virtual async Task<Models.TransactionSummaryTotal> SummaryTotalAsync(Guid applicationId, Models.TransactionQueryModel transactionQueryModel)
        {
            return await _repository.SummaryTotal(applicationId, transactionQueryModel);

        }

        public async Task<IEnumerable<TransactionModel>> ListAllAsync(Guid applicationId, TransactionQueryModel model)
        {
            // Each entity is mapped into a new list one by one, so the result is fully built
            // before it is returned, unlike the deferred mapping in the batch PatchUpdateAsync.
            var transaction = await _repository.ListAllAsync(applicationId, model);
            List<TransactionModel> transactionResult = [];
            foreach (var item in transaction)
            {
                var x = AutoMapperUtils.AutoMap<TransactionEntity, TransactionModel>(item);
                transactionResult.Add(x);
            }
            return transactionResult;
        }
        /// <summary>
        /// Hands the list of subscriber codes to the repository and returns its string sequence
        /// unchanged.
        /// </summary>
        public async Task<IEnumerable<string>> CheckExistSubscriptionCodeInTransaction(Guid appId,List<string> matb)
        {
            return await _repository.CheckExistSubscriptionCodeInTransaction(appId, matb);
            
        }
    }
}
