/*
 * Creates and runs billing periods. Calculate normalizes a period's dates, builds its code, checks
 * and resolves its source files, saves it, and then hands the heavy work to a Hangfire background
 * job chosen by ProductConfigType. Each ProcessJob method runs later in its own
 * dependency-injection scope: it clears or maps the period's transactions through a
 * product-specific transaction service and moves the stored status forward with patch updates,
 * usually Processing, Mapping and then Completed or ProcessingFail. Jobs report their outcome only
 * through the period's Status and Exception fields, so the saved record is the state shared
 * between Calculate's caller and the job that finishes the work. The remaining methods wrap
 * repository calls and AutoMap between BillingPeriodModel and BillingPeriodEntity.
 */
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Business.TransactionKDDI;
using GALREVAN.ZalroLio.Business.TransactionVT02;
using GALREVAN.ZalroLio.Business.TransactionVizada;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingPeriod
{
    /// <summary>
    /// All of its methods are virtual, so a subclass can replace a single step, such as one
    /// product's job, without re-implementing the rest.
    /// </summary>
    public class BillingPeriodServices : IBillingPeriodServices
    {
        /// <summary>
        /// Repository injected with this instance, used by Calculate and the CRUD wrappers; the
        /// background jobs resolve their own copy from a new scope, except for the precheck-failure
        /// patch in ProcessJobKDDI, which goes through this field.
        /// </summary>
        private readonly IBillingPeriodRepository _repository;        
        private readonly IBillingPeriodModelFactory _billingPeriodModelFactory;
        /// <summary>
        /// Used by Calculate for the Vizada header precheck only; ProcessJobVizada resolves a
        /// separate ITransactionVizadaServices from its own scope.
        /// </summary>
        private readonly ITransactionVizadaServices _transactionVizadaServices;
        private readonly ITransactionKDDIServices _transactionKDDIServices;
        private readonly IFileService _fileService;
        /// <summary>
        /// StoragePath is the root that each file's stored relative FilePath is combined with to
        /// build the absolute paths passed to the jobs.
        /// </summary>
        private readonly FileSettings _fileSettings;
        /// <summary>
        /// Lets each background job open its own scope, so the services it uses are created for
        /// that run and disposed when the job method returns.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// Used only by the transactionOnly path of the first Calculate overload.
        /// </summary>
        private readonly ITransactionServices _transactionServices;
        #region Constructors
        public BillingPeriodServices(IBillingPeriodRepository repository, IFileService fileService, IBillingPeriodModelFactory billingPeriodModelFactory, ITransactionVizadaServices transactionVizadaServices, ITransactionKDDIServices transactionKDDIServices, FileSettings fileSettings, IServiceScopeFactory scopeFactory, ITransactionServices transactionServices)
        {
            _repository = repository;            
            _fileService = fileService;            
            _billingPeriodModelFactory = billingPeriodModelFactory;
            _transactionVizadaServices = transactionVizadaServices;
            _transactionKDDIServices = transactionKDDIServices;
            _fileSettings = fileSettings;
            _scopeFactory = scopeFactory;
            _transactionServices = transactionServices;
        }
        #endregion

        #region Methods
        #region Base method
        /// <summary>
        /// Loads the stored period and either reruns the full calculation on it or, with
        /// transactionOnly set, only recalculates its transactions for the stored InvoiceDate and
        /// returns the loaded model without touching its dates, status or code.
        /// </summary>
        public virtual async Task<BillingPeriodModel> Calculate(Guid applicationId, Guid id, Guid actorId, bool transactionOnly = false)
        {
            // A missing period surfaces as FileNotFoundException rather than as a null result.
            var model = await FindAsync(applicationId, id) ?? throw new FileNotFoundException("Period not found");
            // The full path passes the loaded model, so its saved FileId, ProductConfigType and
            // dates drive the rerun, and the period is saved again with Pending status and a new
            // job queued.
            if (!transactionOnly) return await Calculate(applicationId, model, actorId);
            // No job or status patch wraps this path, so exceptions from CalculateTransaction
            // reach the caller directly.
            await _transactionServices.CalculateTransaction(applicationId, id, model.InvoiceDate, actorId);
            return model;
        }
        /// <summary>
        /// Calculate a BillingPeriod
        /// </summary>
        public virtual async Task<BillingPeriodModel> Calculate(Guid applicationId, BillingPeriodModel model, Guid actorId)
        {
            // Defaults: a missing BillingDate becomes one month before the current UTC time, and a
            // missing InvoiceDate becomes one month after BillingDate, so with neither supplied
            // the invoice date falls in the current month.
            if (model.BillingDate == DateTime.MinValue) model.BillingDate = DateTime.UtcNow.AddMonths(-1);
            if (model.InvoiceDate == DateTime.MinValue) model.InvoiceDate = model.BillingDate.AddMonths(1);
            // Drops the time of day; adding a zero TimeSpan leaves the midnight value from Date as
            // it is, so both dates compare equal to other midnight values such as the Vizada
            // header date checked later.
            model.BillingDate = model.BillingDate.Date.Add(new TimeSpan(0, 0, 0));
            model.InvoiceDate = model.InvoiceDate.Date.Add(new TimeSpan(0, 0, 0));
            // SingtelFee periods keep the StartDate and EndDate the caller supplied; every other
            // type gets the whole invoice month, from day 1 up to the day before day 1 of the next
            // month, so an invoice date in a leap-year February gives an EndDate on the 29th.
            if (model.ProductConfigType != ProductConfigTypeEnum.SingtelFee)
            {
                model.StartDate = new DateTime(model.InvoiceDate.Year, model.InvoiceDate.Month, 1);
                model.EndDate = new DateTime(model.InvoiceDate.Year, model.InvoiceDate.Month, 1).AddMonths(1).AddDays(-1);
            }
            // Every branch saves with Pending unless it overrides Status below: file-less VT02 and
            // Singtel periods save as Completed, and Vizada takes the status from its parsed
            // header.
            model.Status = BillingPeriodStatusEnum.Pending;
            model.ApplicationId = applicationId;
            //Xử lý riêng từng định dạng
            if (model.ProductConfigType == ProductConfigTypeEnum.InmcDomain)
            {
                // InmcDomain takes several files: ListExtendFileIds must hold a JSON array of file
                // Guids; blank text and a JSON null both raise the same ArgumentException, while
                // malformed JSON lets Json.NET's own exception propagate.
                if (string.IsNullOrWhiteSpace(model.ListExtendFileIds)) throw new ArgumentException("Thiếu thông tin file giao dịch!");

                var listFileIds = JsonConvert.DeserializeObject<List<Guid>>(model.ListExtendFileIds) ?? throw new ArgumentException("Thiếu thông tin file giao dịch!");

                // The code is a fixed prefix, the invoice year and month as yyMM, a hyphen and the
                // invoice date as dd/MM/yyyy; in .NET custom formats the slash is the current
                // culture's date separator, so the exact text can vary with culture. The other
                // branches follow the same pattern with their own prefix.
                model.Code = $"KDDI0000 {model.InvoiceDate:yyMM}-{model.InvoiceDate:dd/MM/yyyy}";
                model.Exception = string.Empty;
                //Save thông tin
                var res = await SaveAsync(applicationId, model, actorId) ?? throw new ArgumentException("Tạo phiên giao dịch thất bại");
                // GetAllAsync filters by the id list; a null result throws, but ids that match no
                // file are not counted here, so the job can receive fewer paths than ids were
                // given.
                var filePaths = await _fileService.GetAllAsync(applicationId, new FileQueryModel { ListId = listFileIds }) ?? throw new FileNotFoundException("Không tìm thấy file");
                // Absolute paths are joined with ';' into one string, and ProcessJobKDDI splits on
                // ';' again, so stored paths must not contain ';' for this round trip to hold. If
                // no file matches, the string is empty and the job receives a single empty path.
                var filePathList = string.Join(";", filePaths.Content.Select(x => Path.Combine(_fileSettings.StoragePath, x.FileMetadataObject.FilePath)));

                // Hangfire serializes the method call and its arguments, including the saved model
                // res, and runs it later on a worker; the job therefore works from the values
                // saved here, not from the record as it is when the job starts.
                BackgroundJob.Enqueue(() => ProcessJobKDDI(res.Name, filePathList, res, applicationId, actorId));
                return res;
            }
            else if (model.ProductConfigType == ProductConfigTypeEnum.Vt02)
            {
                // VT02 accepts a period without a file: a null FileId marks it Completed right
                // away and returns after the save with no job queued.
                model.Code = $"VT020000 {model.InvoiceDate:yyMM}-{model.InvoiceDate:dd/MM/yyyy}";
                model.Exception = string.Empty;
                // A blank Name takes the Description, so the saved period and the job's periodName
                // argument carry a value.
                if (string.IsNullOrWhiteSpace(model.Name))
                {
                    model.Name = model.Description;
                }
                if (model.FileId == null) model.Status = BillingPeriodStatusEnum.Completed;
                var res = await SaveAsync(applicationId, model, actorId) ?? throw new ArgumentException("Tạo phiên giao dịch thất bại");
                if (model.FileId == null) return res;
                // The lookup uses the incoming FileId; Guid.Empty is not filtered out in this
                // branch, so it reaches FindAsync and throws the missing-file error only if no
                // file has that id.
                var file = await _fileService.FindAsync(applicationId, (Guid)model.FileId) ?? throw new FileNotFoundException("Thiếu thông tin file giao dịch!");
                var filePath = Path.Combine(_fileSettings.StoragePath, file.FileMetadataObject.FilePath);
                BackgroundJob.Enqueue(() => ProcessJobVT02(res.Name, filePath, res, applicationId, actorId));
                return res;
            }
            else if (model.ProductConfigType == ProductConfigTypeEnum.Singtel)
            {
                // Same flow as the VT02 branch, differing only in the code prefix and the job
                // queued.
                model.Code = $"SINGTEL {model.InvoiceDate:yyMM}-{model.InvoiceDate:dd/MM/yyyy}";
                model.Exception = string.Empty;
                if (string.IsNullOrWhiteSpace(model.Name))
                {
                    model.Name = model.Description;
                }
                if (model.FileId == null) model.Status = BillingPeriodStatusEnum.Completed;
                var res = await SaveAsync(applicationId, model, actorId) ?? throw new ArgumentException("Tạo phiên giao dịch thất bại");
                if (model.FileId == null) return res;
                var file = await _fileService.FindAsync(applicationId, (Guid)model.FileId) ?? throw new FileNotFoundException("Thiếu thông tin file giao dịch!");
                var filePath = Path.Combine(_fileSettings.StoragePath, file.FileMetadataObject.FilePath);
                BackgroundJob.Enqueue(() => ProcessJobSingtel(res.Name, filePath, res, applicationId, actorId));
                return res;
            }
            else if (model.ProductConfigType == ProductConfigTypeEnum.InmC)
            {
                // InmC requires a non-empty FileId and resolves the file before saving, so a
                // failure here leaves no record behind, unlike the VT02 and Singtel branches where
                // the save comes first.
                if (model.FileId == null || model.FileId == Guid.Empty) throw new ArgumentException("Thiếu thông tin file giao dịch!");
                var file = await _fileService.FindAsync(applicationId, (Guid)model.FileId) ?? throw new FileNotFoundException("Thiếu thông tin file giao dịch!");
                var filePath = Path.Combine(_fileSettings.StoragePath, file.FileMetadataObject.FilePath);
                model.Code = $"InmC0000 {model.InvoiceDate:yyMM}-{model.InvoiceDate:dd/MM/yyyy}";
                model.Exception = string.Empty;
                if (string.IsNullOrWhiteSpace(model.Name))
                {
                    model.Name = model.Description;
                }
                // The single save happens only after the file and name are settled, and the job is
                // queued with the saved copy.
                var res = await SaveAsync(applicationId, model, actorId) ?? throw new ArgumentException("Tạo phiên giao dịch thất bại");
                BackgroundJob.Enqueue(() => ProcessJobInmC(res.Name, filePath, res, applicationId, actorId));
                return res;
            }
            else if (model.ProductConfigType == ProductConfigTypeEnum.Visadata)
            {
                // Vizada is the only branch that reads the file synchronously: a header precheck
                // runs before saving, and its results overwrite several model fields.
                if (model.FileId == null || model.FileId == Guid.Empty) throw new ArgumentException("Thiếu thông tin file giao dịch!");
                var file = await _fileService.FindAsync(applicationId, (Guid)model.FileId) ?? throw new FileNotFoundException("Thiếu thông tin file giao dịch!");
                var filePath = Path.Combine(_fileSettings.StoragePath, file.FileMetadataObject.FilePath);
                var header = await _transactionVizadaServices.ProcessTransactionHeader(applicationId, actorId, model.Id, filePath, true);
                if (header == null)
                {
                    // An unreadable header marks an already stored period as ProcessingFail before
                    // throwing; a period whose Id is Guid.Empty has nothing stored to patch, so it
                    // only throws.
                    if(model.Id != Guid.Empty)
                    {
                        await _repository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>() 
                        { 
                            new BillingPeriodPatchModel() 
                            {
                                Id = model.Id,
                                Status = BillingPeriodStatusEnum.ProcessingFail
                            } 
                        }, actorId);
                    }                    
                    throw new ArgumentException("File giao dịch không hợp lệ");
                }
                // The header's invoice date must equal the normalized InvoiceDate exactly, time
                // included, so a header date carrying a time of day fails even when it falls in
                // the right month.
                if(header.InvoiceDate == null || header.InvoiceDate.Value != model.InvoiceDate) throw new ArgumentException("Tháng phát hành của file giao dịch không khớp!");
                // Any header exception aborts with all messages joined by commas in the
                // ArgumentException text, and nothing is saved.
                if (header.ExceptionList != null && header.ExceptionList.Count > 0) throw new ArgumentException("File giao dịch không hợp lệ: "+string.Join(",",header.ExceptionList));
                model.Status = BillingPeriodStatusEnum.Pending;
                // Only the Vizada-specific header subtype carries MetadataContent; other header
                // types leave the model's value as it was.
                if (header is BillingPeriodPatchVizadaModel headerVzdModel) model.MetadataContent = headerVzdModel.MetadataContent;
                // A blank header code keeps whatever Code the incoming model already had, since
                // this branch never formats one itself.
                if(!string.IsNullOrWhiteSpace(header.Code)) model.Code = header.Code;
                model.Exception = header.Exception;
                model.ProcessedDate = header.ProcessedDate;
                // The saved status is the header's, replacing the Pending set just above and at
                // the top of the method.
                model.Status = header.Status;
                // BillingDate is rederived as one month before the header's invoice date,
                // replacing any default or caller value, then truncated to midnight.
                model.BillingDate = ((DateTime)header.InvoiceDate).AddMonths(-1);
                model.BillingDate = model.BillingDate.Date.Add(new TimeSpan(0, 0, 0));
                // Start and end dates are set again from InvoiceDate, giving the same whole-month
                // range as at the top, because InvoiceDate has not changed.
                model.StartDate = new DateTime(model.InvoiceDate.Year, model.InvoiceDate.Month, 1);
                model.EndDate = new DateTime(model.InvoiceDate.Year, model.InvoiceDate.Month, 1).AddMonths(1).AddDays(-1);
                if (string.IsNullOrWhiteSpace(model.Name))
                {
                    model.Name = model.Description;
                }
                var res = await SaveAsync(applicationId, model, actorId) ?? throw new ArgumentException("CREATE_PERIOD_FAIL");
                // The same file path that passed the header check is handed to the job for the
                // full import.
                BackgroundJob.Enqueue(() => ProcessJobVizada(res.Name, filePath, res, applicationId, actorId));
                return res;
            }
            else if (model.ProductConfigType == ProductConfigTypeEnum.Vtdtb)
            {
                // VTDTB, InmQLT, SingtelFee and DNT take no file; they only set the code, save,
                // and queue a job that works from the period's dates and Id.
                model.Code = $"VTDTB0000 {model.InvoiceDate:yyMM}-{model.InvoiceDate:dd/MM/yyyy}";
                model.Exception = string.Empty;
                var res = await SaveAsync(applicationId, model, actorId) ?? throw new ArgumentException("CREATE_PERIOD_FAIL");
                BackgroundJob.Enqueue(() => ProcessJobVTDTB(res.Name, res, applicationId, actorId));
                return res;
            }
            else if (model.ProductConfigType == ProductConfigTypeEnum.Inmqlt)
            {
                model.Code = $"IMNQLT0000 {model.InvoiceDate:yyMM}-{model.InvoiceDate:dd/MM/yyyy}";
                model.Exception = string.Empty;
                var res = await SaveAsync(applicationId, model, actorId) ?? throw new ArgumentException("CREATE_PERIOD_FAIL");
                BackgroundJob.Enqueue(() => ProcessJobInmQLT(res.Name, res, applicationId, actorId));
                return res;
            }
            else if (model.ProductConfigType == ProductConfigTypeEnum.SingtelFee)
            {
                // SingtelFee saves the caller's StartDate and EndDate untouched; ProcessJobFee
                // casts both to DateTime, so a period saved without them fails in the job with
                // ProcessingFail rather than here.
                model.Code = $"FEE0000 {model.InvoiceDate:yyMM}-{model.InvoiceDate:dd/MM/yyyy}";
                model.Exception = string.Empty;
                var res = await SaveAsync(applicationId, model, actorId) ?? throw new ArgumentException("CREATE_PERIOD_FAIL");
                BackgroundJob.Enqueue(() => ProcessJobFee(res.Name, res, applicationId, actorId));
                return res;
            }
            else  if (model.ProductConfigType == ProductConfigTypeEnum.Dnt)
            {
                model.Code = $"DNT0000 {model.InvoiceDate:yyMM}-{model.InvoiceDate:dd/MM/yyyy}";
                model.Exception = string.Empty;
                var res = await SaveAsync(applicationId, model, actorId) ?? throw new ArgumentException("CREATE_PERIOD_FAIL");
                BackgroundJob.Enqueue(() => ProcessJobDNT(res.Name, res, applicationId, actorId));
                return res;

            }
            else throw new ArgumentException("PRODUCT_CONFIG_TYPE_NOT_SUPPORTED");
        }

        /// <summary>
        /// VT02 job: clears the period's old transactions, parses the file, stores the parse result
        /// with status Processing, maps the transactions, then sets Completed; unlike the other
        /// file jobs it has no failure-count check.
        /// </summary>
        public virtual async Task ProcessJobVT02(string periodName, string filePath, BillingPeriodModel model,Guid applicationId, Guid actorId)
        {
            // A new scope for each run; the using declaration disposes it, with every service
            // resolved from it, when the method exits, including after the catch block returns.
            using var scope = _scopeFactory.CreateScope();
            var transactionVT02Services = scope.ServiceProvider.GetRequiredService<ITransactionVT02Services>();
            var billingPeriodEntityRepository = scope.ServiceProvider.GetRequiredService<IBillingPeriodRepository>();

            // Any exception in the steps below is caught and recorded on the period as
            // ProcessingFail with its message, and the method then returns normally, so Hangfire
            // counts the run as succeeded and does not retry it.
            try
            {
                // Removes the rows left by an earlier run for this period before the file is
                // imported again, so a rerun of Calculate starts from an empty set for the period.
                await transactionVT02Services.DeleteOldTransactionAsync(applicationId, model.Id);
                var billingPeriodPatchModel = await transactionVT02Services.ProcessTransaction(applicationId, actorId, model.Id, filePath, model.InvoiceDate);

                // The parse result becomes the patch for this period: its Id is forced to the
                // period's Id and its status to Processing, while the other fields the parser
                // filled are written as they are.
                billingPeriodPatchModel.Id = model.Id;
                billingPeriodPatchModel.Status = BillingPeriodStatusEnum.Processing;

                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>() { billingPeriodPatchModel }, actorId);
                await transactionVT02Services.MapTransactionAsync(applicationId, model.Id, model.InvoiceDate);
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.Completed
                    }
                }, actorId);
            }
            catch (Exception ex)
            {
                // The failure patch stores only ex.Message, not the stack trace or inner
                // exceptions.
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.ProcessingFail,
                        Exception = ex.Message
                    }
                }, actorId);
                return;
            }
        }


        /// <summary>
        /// Singtel job: after the file import and Singtel mapping, it runs the shared transaction
        /// mapping and processing, and ends as ProcessingFail when processing reports a positive
        /// count, otherwise Completed.
        /// </summary>
        public virtual async Task ProcessJobSingtel(string periodName, string filePath, BillingPeriodModel model, Guid applicationId, Guid actorId)
        {
            using var scope = _scopeFactory.CreateScope();
            var transactionSingtelServices = scope.ServiceProvider.GetRequiredService<Business.TransactionSingtel.ITransactionSingtelServices>();
            var billingPeriodEntityRepository = scope.ServiceProvider.GetRequiredService<IBillingPeriodRepository>();
            var transactionServices = scope.ServiceProvider.GetRequiredService<ITransactionServices>();
            var exception = new List<string>();
            try
            {
                await transactionSingtelServices.DeleteOldTransactionAsync(applicationId, model.Id);
                var billingPeriodPatchModel = await transactionSingtelServices.ProcessTransaction(applicationId, actorId, model.Id, filePath, model.InvoiceDate);

                billingPeriodPatchModel.Id = model.Id;
                if (billingPeriodPatchModel.ExceptionList != null && billingPeriodPatchModel.ExceptionList.Count > 0)
                {
                    exception.AddRange(billingPeriodPatchModel.ExceptionList);
                }
                billingPeriodPatchModel.Status = BillingPeriodStatusEnum.Processing;

                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>() { billingPeriodPatchModel }, actorId);
                await transactionSingtelServices.MapTransactionAsync(applicationId, model.Id, model.InvoiceDate);
                // After the Singtel-specific mapping, the shared ITransactionServices maps and
                // then processes the period's transactions for the invoice date.
                await transactionServices.MapTransaction(applicationId, model.Id, model.InvoiceDate);
                // The count returned by this processing run is not read; the run after the Mapping
                // status patch decides the outcome.
                await transactionServices.ProcessTransaction(applicationId, model.Id, model.InvoiceDate);
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.Mapping
                    }
                }, actorId);
                var mappingFailCount = await transactionServices.ProcessTransaction(applicationId, model.Id, model.InvoiceDate);
                BillingPeriodPatchModel patchModel = new();
                // A positive count marks the period ProcessingFail with no Exception text, through
                // the single-model PatchUpdateAsync overload; zero or less continues to Completed.
                if(mappingFailCount > 0)
                {
                    patchModel.Status = BillingPeriodStatusEnum.ProcessingFail;
                    patchModel.Id = model.Id;
                    await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, patchModel, actorId);
                    return;
                }

                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.Completed
                    }
                }, actorId);
            }
            catch (Exception ex)
            {
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.ProcessingFail,
                        Exception = ex.Message
                    }
                }, actorId);
                return;
            }
        }

        /// <summary>
        /// InmC job: imports and maps the file, then runs the staging services, which add a stage
        /// the Singtel flow lacks: after processing succeeds the status passes through
        /// MappingSuccess, the transactions are moved, and only then is Completed set.
        /// </summary>
        public virtual async Task ProcessJobInmC(string periodName, string filePath, BillingPeriodModel model, Guid applicationId, Guid actorId)
        {
            using var scope = _scopeFactory.CreateScope();
            var transactionInmCServices = scope.ServiceProvider.GetRequiredService<Business.TransactionInmC.ITransactionInmCServices>();
            var billingPeriodEntityRepository = scope.ServiceProvider.GetRequiredService<IBillingPeriodRepository>();
            // The staging service performs the shared map, process and move steps for the InmC,
            // KDDI and Vizada jobs.
            var transactionStagingServices = scope.ServiceProvider.GetRequiredService<Business.Transaction.ITransactionStagingServices>();
            var exception = new List<string>();
            try
            {
                await transactionInmCServices.DeleteOldTransactionAsync(applicationId, model.Id);
                var billingPeriodPatchModel = await transactionInmCServices.ProcessTransaction(applicationId, actorId, model.Id, filePath, model.InvoiceDate);

                billingPeriodPatchModel.Id = model.Id;
                if (billingPeriodPatchModel.ExceptionList != null && billingPeriodPatchModel.ExceptionList.Count > 0)
                {
                    exception.AddRange(billingPeriodPatchModel.ExceptionList);
                }
                billingPeriodPatchModel.Status = BillingPeriodStatusEnum.Processing;

                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>() { billingPeriodPatchModel }, actorId);
                await transactionInmCServices.MapTransactionAsync(applicationId, model.Id, model.InvoiceDate);
                await transactionStagingServices.MapTransaction(applicationId, model.Id, model.InvoiceDate);
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.Mapping
                    }
                }, actorId);
                // Only a count of zero or less lets the period advance; a positive count stops the
                // job with ProcessingFail and no Exception text.
                var mappingFailCount = await transactionStagingServices.ProcessTransaction(applicationId, model.Id, model.InvoiceDate);
                var billingPeriodPatchModel2 = new BillingPeriodPatchModel();
                if (mappingFailCount > 0)
                {
                    billingPeriodPatchModel2.Status = BillingPeriodStatusEnum.ProcessingFail;
                    billingPeriodPatchModel2.Id = model.Id;
                    await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, billingPeriodPatchModel2, actorId);
                    return;
                }
                // billingPeriodPatchModel2 is reused for both remaining patches; only Status and
                // Id are set on it.
                billingPeriodPatchModel2.Status = BillingPeriodStatusEnum.MappingSuccess;
                billingPeriodPatchModel2.Id = model.Id;
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, billingPeriodPatchModel2, actorId);
                // MoveTransaction runs only after MappingSuccess is stored; if it throws, the
                // catch replaces that status with ProcessingFail.
                await transactionStagingServices.MoveTransaction(applicationId, model.Id);
                billingPeriodPatchModel2.Status = BillingPeriodStatusEnum.Completed;
                billingPeriodPatchModel2.Id = model.Id;
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, billingPeriodPatchModel2, actorId);
            }
            catch (Exception ex)
            {
                // The full exception, stack trace included, goes to the console here; the stored
                // record keeps only the message.
                Console.WriteLine(ex);
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.ProcessingFail,
                        Exception = ex.Message
                    }
                }, actorId);
                return;
            }
        }

        /// <summary>
        /// Fee job: no file; the fee service's MapTransactionAsync works from the period's date
        /// range, then the shared transaction service maps and processes, ending in Completed or
        /// ProcessingFail by the returned count.
        /// </summary>
        public virtual async Task ProcessJobFee(string periodName, BillingPeriodModel model, Guid applicationId, Guid actorId)
        {
            using var scope = _scopeFactory.CreateScope();
            
            var transactionFeeServices = scope.ServiceProvider.GetRequiredService<Business.TransactionFee.ITransactionFeeServices>();
            var billingPeriodEntityRepository = scope.ServiceProvider.GetRequiredService<IBillingPeriodRepository>();
            var transactionServices = scope.ServiceProvider.GetRequiredService<ITransactionServices>();
            try
            {
                await transactionFeeServices.DeleteOldTransactionAsync(applicationId, model.Id);
                // StartDate and EndDate are nullable and cast directly; a null value throws
                // InvalidOperationException, which the catch records as ProcessingFail.
                await transactionFeeServices.MapTransactionAsync((DateTime)model.StartDate, (DateTime)model.EndDate, model.InvoiceDate, model.Id, applicationId, actorId);
                await transactionServices.MapTransaction(applicationId, model.Id, model.InvoiceDate);
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.Mapping
                    }
                }, actorId);
                // Counted after the Mapping patch; a positive count ends the job as
                // ProcessingFail, otherwise Completed.
                var mappingFailCount = await transactionServices.ProcessTransaction(applicationId, model.Id, model.InvoiceDate);
                BillingPeriodPatchModel patchModel = new();
                if (mappingFailCount > 0)
                {
                    patchModel.Status = BillingPeriodStatusEnum.ProcessingFail;
                    patchModel.Id = model.Id;
                    await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, patchModel, actorId);
                    return;
                }

                patchModel.Status = BillingPeriodStatusEnum.Completed;
                patchModel.Id = model.Id;
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, patchModel, actorId);
            }
            catch (Exception ex)
            {
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.ProcessingFail,
                        Exception = ex.Message
                    }
                }, actorId);
                return;
            }
        }

        /// <summary>
        /// DNT job: the same steps as ProcessJobFee, using the DNT transaction service for the
        /// first mapping.
        /// </summary>
        public virtual async Task ProcessJobDNT(string periodName, BillingPeriodModel model, Guid applicationId, Guid actorId)
        {
            using var scope = _scopeFactory.CreateScope();

            var transactionDNTServices = scope.ServiceProvider.GetRequiredService<Business.TransactionDNT.ITransactionDNTServices>();
            var billingPeriodEntityRepository = scope.ServiceProvider.GetRequiredService<IBillingPeriodRepository>();
            var transactionServices = scope.ServiceProvider.GetRequiredService<ITransactionServices>();
            try
            {
                await transactionDNTServices.DeleteOldTransactionAsync(applicationId, model.Id);
                // The same nullable casts as in ProcessJobFee apply, so a period saved without a
                // start or end date fails here and is recorded as ProcessingFail.
                await transactionDNTServices.MapTransactionAsync((DateTime)model.StartDate, (DateTime)model.EndDate, model.InvoiceDate, model.Id, applicationId, actorId);
                await transactionServices.MapTransaction(applicationId, model.Id, model.InvoiceDate);
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.Mapping
                    }
                }, actorId);
                var mappingFailCount = await transactionServices.ProcessTransaction(applicationId, model.Id, model.InvoiceDate);
                BillingPeriodPatchModel patchModel = new();
                if (mappingFailCount > 0)
                {
                    patchModel.Status = BillingPeriodStatusEnum.ProcessingFail;
                    patchModel.Id = model.Id;
                    await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, patchModel, actorId);
                    return;
                }

                patchModel.Status = BillingPeriodStatusEnum.Completed;
                patchModel.Id = model.Id;
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, patchModel, actorId);
            }
            catch (Exception ex)
            {
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.ProcessingFail,
                        Exception = ex.Message
                    }
                }, actorId);
                return;
            }
        }

        /// <summary>
        /// VTDTB job: one mapping call keyed by BillingDate, then the status is patched to Mapping
        /// and straight after to Completed; it deletes no old transactions here and has no failure
        /// count.
        /// </summary>
        public virtual async Task ProcessJobVTDTB(string periodName, BillingPeriodModel model, Guid applicationId, Guid actorId)
        {
            using var scope = _scopeFactory.CreateScope();
            var transactionVTDTBServices = scope.ServiceProvider.GetRequiredService<Business.TransactionVTDTB.ITransactionVTDTBServices>();
            var billingPeriodEntityRepository = scope.ServiceProvider.GetRequiredService<IBillingPeriodRepository>();
            try
            {
                // The string argument is passed through to the VTDTB service as is.
                await transactionVTDTBServices.MapTransactionAsync(model.BillingDate, model.Id, applicationId, actorId, "34");
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.Mapping
                    }
                }, actorId);
                // Nothing runs between the Mapping and Completed patches, so Mapping is stored
                // only briefly.
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.Completed
                    }
                }, actorId);
            }
            catch (Exception ex)
            {
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.ProcessingFail,
                        Exception = ex.Message
                    }
                }, actorId);
                return;
            }
        }

        /// <summary>
        /// InmQLT job: the same shape as ProcessJobVTDTB, without the extra string argument.
        /// </summary>
        public virtual async Task ProcessJobInmQLT(string periodName, BillingPeriodModel model, Guid applicationId, Guid actorId)
        {
            using var scope = _scopeFactory.CreateScope();
            var transactionInmQLTServices = scope.ServiceProvider.GetRequiredService<Business.TransactionInmQLT.ITransactionInmQLTServices>();
            var billingPeriodEntityRepository = scope.ServiceProvider.GetRequiredService<IBillingPeriodRepository>();
            try
            {
                await transactionInmQLTServices.MapTransactionAsync(model.BillingDate, model.Id, applicationId, actorId);
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.Mapping
                    }
                }, actorId);
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.Completed
                    }
                }, actorId);
            }
            catch (Exception ex)
            {
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.ProcessingFail,
                        Exception = ex.Message
                    }
                }, actorId);
                return;
            }
        }

        /// <summary>
        /// KDDI job for InmcDomain periods: imports all file paths in one call, then goes through
        /// the same staging, processing and move stages as ProcessJobInmC, with an extra null check
        /// on the import result.
        /// </summary>
        public virtual async Task ProcessJobKDDI(string periodName, string filePathList, BillingPeriodModel model, Guid applicationId, Guid actorId)
        {
            // Reverses the ';' join done in Calculate; each entry is an absolute path.
            string[] filePaths = filePathList.Split(";");

            using var scope = _scopeFactory.CreateScope();
            var transactionKDDIServices = scope.ServiceProvider.GetRequiredService<ITransactionKDDIServices>();
            var billingPeriodEntityRepository = scope.ServiceProvider.GetRequiredService<IBillingPeriodRepository>();
            var transactionStagingServices = scope.ServiceProvider.GetRequiredService<Business.Transaction.ITransactionStagingServices>();
            var exception = new List<string>();
            try
            {

                await transactionKDDIServices.DeleteOldTransactionAsync(applicationId, model.Id);
                var billingPeriodPatchModel = await transactionKDDIServices.ProcessTransaction(applicationId, actorId, model.Id, filePaths, true, model.InvoiceDate);
                // A null import result counts as a failed precheck: the period is patched to
                // ProcessingFail through the injected _repository rather than the scoped one, and
                // the thrown exception then reaches the catch, which patches it again with the
                // message Precheck fail.
                if (billingPeriodPatchModel == null)
                {
                    if(model.Id != Guid.Empty)
                    {
                        await _repository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                        {
                            new BillingPeriodPatchModel()
                            {
                                Id = model.Id,
                                Status = BillingPeriodStatusEnum.ProcessingFail
                            }
                        }, actorId);
                    }                    
                    throw new ArgumentException("Precheck fail");
                }

                if (billingPeriodPatchModel.ExceptionList != null && billingPeriodPatchModel.ExceptionList.Count > 0)
                {
                    exception.AddRange(billingPeriodPatchModel.ExceptionList);
                }
                billingPeriodPatchModel.Status = BillingPeriodStatusEnum.Processing;

                // The patch returned by the import is stored with status Processing.
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>() { billingPeriodPatchModel }, actorId);
                await transactionKDDIServices.MapTransactionAsync(applicationId, model.Id, model.InvoiceDate);
                await transactionStagingServices.MapTransaction(applicationId, model.Id, model.InvoiceDate);
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.Mapping
                    }
                }, actorId);
                // The same count check, MappingSuccess, move and Completed sequence as
                // ProcessJobInmC.
                var mappingFailCount = await transactionStagingServices.ProcessTransaction(applicationId, model.Id, model.InvoiceDate);
                var billingPeriodPatchModel2 = new BillingPeriodPatchModel();
                if (mappingFailCount > 0)
                {
                    billingPeriodPatchModel2.Status = BillingPeriodStatusEnum.ProcessingFail;
                    billingPeriodPatchModel2.Id = model.Id;
                    await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, billingPeriodPatchModel2, actorId);
                    return;
                }
                billingPeriodPatchModel2.Status = BillingPeriodStatusEnum.MappingSuccess;
                billingPeriodPatchModel2.Id = model.Id;
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, billingPeriodPatchModel2, actorId);
                await transactionStagingServices.MoveTransaction(applicationId, model.Id);
                billingPeriodPatchModel2.Status = BillingPeriodStatusEnum.Completed;
                billingPeriodPatchModel2.Id = model.Id;
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, billingPeriodPatchModel2, actorId);
            }
            catch (Exception ex)
            {
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.ProcessingFail,
                        Exception = ex.Message
                    }
                }, actorId);
                return;
            }
        }

        /// <summary>
        /// Vizada job: the same stages as ProcessJobInmC; the header was checked in Calculate, and
        /// this run calls ProcessTransaction on the same file.
        /// </summary>
        public virtual async Task ProcessJobVizada(string periodName, string filePath, BillingPeriodModel model, Guid applicationId, Guid actorId)
        {
            using var scope = _scopeFactory.CreateScope();
            var transactionVizadaServices = scope.ServiceProvider.GetRequiredService<ITransactionVizadaServices>();
            var billingPeriodEntityRepository = scope.ServiceProvider.GetRequiredService<IBillingPeriodRepository>();
            var transactionStagingServices = scope.ServiceProvider.GetRequiredService<Business.Transaction.ITransactionStagingServices>();
            var exception = new List<string>();
            try
            {
                await transactionVizadaServices.DeleteOldTransactionAsync(applicationId, model.Id);
                var billingPeriodPatchModel = await transactionVizadaServices.ProcessTransaction(applicationId, actorId, model.Id, filePath, true, model.InvoiceDate);

                billingPeriodPatchModel.Id = model.Id;
                if (billingPeriodPatchModel.ExceptionList != null && billingPeriodPatchModel.ExceptionList.Count > 0)
                {
                    exception.AddRange(billingPeriodPatchModel.ExceptionList);
                }
                billingPeriodPatchModel.Status = BillingPeriodStatusEnum.Processing;

                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>() { billingPeriodPatchModel }, actorId);
                // The Vizada mapping takes no invoice date; the staging mapping that follows does.
                await transactionVizadaServices.MapTransactionAsync(applicationId, model.Id);
                await transactionStagingServices.MapTransaction(applicationId, model.Id, model.InvoiceDate);
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>() 
                { 
                    new BillingPeriodPatchModel() 
                    {
                        Id = model.Id, 
                        Status = BillingPeriodStatusEnum.Mapping 
                    } 
                }, actorId);
                var mappingFailCount = await transactionStagingServices.ProcessTransaction(applicationId, model.Id, model.InvoiceDate);
                var billingPeriodPatchModel2 = new BillingPeriodPatchModel();
                if (mappingFailCount > 0)
                {
                    billingPeriodPatchModel2.Status = BillingPeriodStatusEnum.ProcessingFail;
                    billingPeriodPatchModel2.Id = model.Id;
                    await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, billingPeriodPatchModel2, actorId);
                    return;
                }
                billingPeriodPatchModel2.Status = BillingPeriodStatusEnum.MappingSuccess;
                billingPeriodPatchModel2.Id = model.Id;
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, billingPeriodPatchModel2, actorId);
                await transactionStagingServices.MoveTransaction(applicationId, model.Id);
                billingPeriodPatchModel2.Status = BillingPeriodStatusEnum.Completed;
                billingPeriodPatchModel2.Id = model.Id;
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, billingPeriodPatchModel2, actorId);
            }
            catch (Exception ex)
            {
                await billingPeriodEntityRepository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>()
                {
                    new BillingPeriodPatchModel()
                    {
                        Id = model.Id,
                        Status = BillingPeriodStatusEnum.ProcessingFail,
                        Exception = ex.Message
                    }
                }, actorId);
                return;
            }
        }
        #endregion

        /// <summary>
        /// Stores a job identifier on the period through a repository from a new scope; the local
        /// variable shadows the _repository field, so the injected repository is not used here, and
        /// the patch sets only JobId.
        /// </summary>
        public virtual async Task PatchJobId(Guid Id, string jobId,Guid applicationId, Guid actorId)
        {
            using var scope = _scopeFactory.CreateScope();
            var _repository = scope.ServiceProvider.GetRequiredService<IBillingPeriodRepository>();
            await _repository.PatchUpdateAsync(applicationId, new List<BillingPeriodPatchModel>() 
            { 
                new BillingPeriodPatchModel() 
                { 
                    Id = Id,
                    JobId = jobId
                } 
            }, actorId);
        }

        /// <summary>
        /// Fetches a page of entities, AutoMaps the whole pagination object to carry its paging
        /// data over, then replaces Content with models built by the model factory.
        /// </summary>
        public virtual async Task<Pagination<BillingPeriodModel>> GetPageAsync(Guid applicationId, BillingPeriodQueryModel model)
        {
            var paginationEntity = await _repository.GetPageAsync(applicationId, model);
            var res = paginationEntity.AutoMap<BillingPeriodEntity, BillingPeriodModel>();

            res.Content = await _billingPeriodModelFactory.ConvertBillingPeriodModel(applicationId, paginationEntity.Content);
            return res;
        }

        /// <summary>
        /// Converts through the model factory, as GetPageAsync does, rather than through AutoMap as
        /// the save and patch methods do.
        /// </summary>
        public virtual async Task<BillingPeriodModel?> FindAsync(Guid applicationId, Guid id)
        {
            var entity = await _repository.FindAsync(applicationId, id);
                
            // A lookup that found nothing gives null. Calculate treats a null result here as
            // "period not found".
            return entity == null ? null : await _billingPeriodModelFactory.ConvertBillingPeriodModel(applicationId, entity);
        }


        /// <summary>
        /// Maps the model to an entity, saves it and maps the repository's result back, so the
        /// returned model carries what the repository returned; Calculate passes this result, not
        /// its input, to the job.
        /// </summary>
        public virtual async Task<BillingPeriodModel> SaveAsync(Guid applicationId, BillingPeriodModel model, Guid actorId)
        {
            var entity = model.AutoMap<BillingPeriodModel, BillingPeriodEntity>();
            var saveRes = await _repository.SaveAsync(applicationId, entity, actorId);

            return saveRes.AutoMap<BillingPeriodEntity, BillingPeriodModel>();
        }

        /// <summary>
        /// Batch form: materializes the sequence with ToList before mapping, and maps the
        /// repository's result back the same way.
        /// </summary>
        public virtual async Task<IEnumerable<BillingPeriodModel>> SaveAsync(Guid applicationId, IEnumerable<BillingPeriodModel> models, Guid actorId)
        {
            var entities = models.ToList().AutoMap<BillingPeriodModel, BillingPeriodEntity>();
            var saveRes = await _repository.SaveAsync(applicationId, entities, actorId);
            return saveRes.ToList().AutoMap<BillingPeriodEntity, BillingPeriodModel>();
        }

        /// <summary>
        /// These wrappers map the repository's patched entities back to models; the ProcessJob
        /// methods call the repository's own PatchUpdateAsync directly, not these.
        /// </summary>
        public virtual async Task<BillingPeriodModel?> PatchUpdateAsync(Guid applicationId, BillingPeriodPatchModel model, Guid actorId)
        {
            var savedRes = await _repository.PatchUpdateAsync(applicationId, model, actorId);
            return savedRes.AutoMap<BillingPeriodEntity, BillingPeriodModel>();
        }

        public virtual async Task<IEnumerable<BillingPeriodModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingPeriodPatchModel> models, Guid actorId)
        {
            var ents = await _repository.PatchUpdateAsync(applicationId, models, actorId);
            return ents.ToList().AutoMap<BillingPeriodEntity, BillingPeriodModel>();
        }

        /// <summary>
        /// The delete wrappers return the repository's result mapped back to models.
        /// </summary>
        public virtual async Task<BillingPeriodModel> DeleteAsync(Guid applicationId, Guid id)
        {
            var res = await _repository.DeleteAsync(applicationId, id);
            return res.AutoMap<BillingPeriodEntity, BillingPeriodModel>();
        }

        public virtual async Task<IEnumerable<BillingPeriodModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var res = await _repository.DeleteAsync(applicationId, ids);
            return res.ToList().AutoMap<BillingPeriodEntity, BillingPeriodModel>();
        }

        #endregion
    }
}
