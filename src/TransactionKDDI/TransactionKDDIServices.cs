/*
 * Imports KDDI billing text files for one billing period, and otherwise passes CRUD and mapping
 * calls straight to the KDDI repository, converting between entity and model types with
 * AutoMapperUtils. ProcessTransaction reads each file line by line and splits it on tabs. It
 * copies header and trailer records into a BillingPeriodPatchKDDIModel and turns 16- or 14-column
 * data lines into a TransactionKDDIModel paired with a TransactionStagingEntity that shares one
 * TransactionId. A line that fails to parse becomes a placeholder pair that carries the error.
 * Both lists are written in batches through the two repositories, and the returned patch holds the
 * summed charges and the serialized error list for the caller to apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using GALREVAN.BaseCategory.Business;
using GALREVAN.ZalroLio.Business.ProductConfig;
using GALREVAN.ZalroLio.Business.Transaction;
using Newtonsoft.Json;
using Serilog;
using GALREVAN.BaseService.Entities;

namespace GALREVAN.ZalroLio.Business.TransactionKDDI
{
    /// <summary>
    /// Service layer over ITransactionKDDIRepository; the only method with logic of its own is
    /// ProcessTransaction, and the rest delegate to the repository.
    /// </summary>
    public class TransactionKDDIServices : ITransactionKDDIServices
    {
        /// <summary>
        /// Receives the parsed KDDI rows, and also serves the paging, find, save, patch, delete and
        /// mapping calls.
        /// </summary>
        private readonly ITransactionKDDIRepository _repository;
        /// <summary>
        /// Receives the staging rows built next to each KDDI row, saved in the same batch so both
        /// tables grow together.
        /// </summary>
        private readonly global::GALREVAN.ZalroLio.Business.Transaction.ITransactionStagingRepository _repositoryTransactionStaging;
        /// <summary>
        /// Supplies the four category lists that ProcessTransaction loads once per call and uses to
        /// resolve service codes for every data line.
        /// </summary>
        private readonly IBaseCategoryService _baseCategoryService;

        /// <summary>
        /// Stores the three dependencies used by the methods below; productConfigRepository is
        /// accepted but not kept in a field.
        /// </summary>
        public TransactionKDDIServices(
           ITransactionKDDIRepository repository,
            global::GALREVAN.ZalroLio.Business.Transaction.ITransactionStagingRepository repositoryTransactionStaging,
           IProductConfigRepository productConfigRepository,
        IBaseCategoryService baseCategoryService)
        {
            _repository = repository;
            _repositoryTransactionStaging = repositoryTransactionStaging;
            _baseCategoryService = baseCategoryService;

        }
        /// <summary>
        /// Returns the repository's page of models as is, with no entity-to-model mapping in this
        /// layer.
        /// </summary>
        public virtual async Task<Pagination<TransactionKDDIModel>> GetPageDetailsAsync(Guid applicationId, TransactionKDDIQueryModel model)
        {

            return await _repository.GetPageDetailsAsync(applicationId, model);
        }

        /// <summary>
        /// Same as GetPageDetailsAsync but reads through the repository's staging query; the result
        /// is returned unmapped.
        /// </summary>
        public virtual async Task<Pagination<TransactionKDDIModel>> GetPageDetailsStagingAsync(Guid applicationId, TransactionKDDIQueryModel model)
        {

            return await _repository.GetPageDetailsStagingAsync(applicationId, model);
        }

        /// <summary>
        /// The repository returns entities, and AutoMapperUtils converts the page into
        /// TransactionKDDIModel items.
        /// </summary>
        public virtual async Task<Pagination<TransactionKDDIModel>> GetPageAsync(Guid applicationId, TransactionKDDIQueryModel model)
        {
            return AutoMapperUtils.AutoMap<TransactionKDDIEntity, TransactionKDDIModel>(await _repository.GetPageAsync(applicationId, model));
        }

        public virtual async Task<TransactionKDDIModel> FindAsync(Guid applicationId, Guid id)
        {
            return AutoMapperUtils.AutoMap<TransactionKDDIEntity, TransactionKDDIModel>(await _repository.FindAsync(applicationId, id));
        }

        /// <summary>
        /// Maps the model to an entity before saving, then maps the saved entity back so the caller
        /// sees values the repository set.
        /// </summary>
        public virtual async Task<TransactionKDDIModel> SaveAsync(Guid applicationId, TransactionKDDIModel model, Guid actorId)
        {
            TransactionKDDIEntity entity = AutoMapperUtils.AutoMap<TransactionKDDIModel, TransactionKDDIEntity>(model);
            return AutoMapperUtils.AutoMap<TransactionKDDIEntity, TransactionKDDIModel>(await _repository.SaveAsync(applicationId, entity, actorId));
        }

        public virtual async Task<IEnumerable<TransactionKDDIModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionKDDIModel> models, Guid actorId)
        {
            // ToList materializes the input once, so a lazy sequence is enumerated a single time
            // before mapping.
            var entity = AutoMapperUtils.AutoMap<TransactionKDDIModel, TransactionKDDIEntity>(models.ToList());
            return AutoMapperUtils.AutoMap<TransactionKDDIEntity, TransactionKDDIModel>((await _repository.SaveAsync(applicationId, entity, actorId)).ToList());
        }

        /// <summary>
        /// The patch model goes to the repository unmapped; only the returned entity is converted.
        /// </summary>
        public virtual async Task<TransactionKDDIModel> PatchUpdateAsync(Guid applicationId, TransactionKDDIPatchModel model, Guid actorId)
        {
            return AutoMapperUtils.AutoMap<TransactionKDDIEntity, TransactionKDDIModel>(await _repository.PatchUpdateAsync(applicationId, model, actorId));
        }

        public virtual async Task<IEnumerable<TransactionKDDIModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionKDDIPatchModel> models, Guid actorId)
        {
            return AutoMapperUtils.AutoMap<TransactionKDDIEntity, TransactionKDDIModel>((await _repository.PatchUpdateAsync(applicationId, models, actorId)).ToList());
        }

        public virtual async Task<TransactionKDDIModel> DeleteAsync(Guid applicationId, Guid id)
        {
            return AutoMapperUtils.AutoMap<TransactionKDDIEntity, TransactionKDDIModel>(await _repository.DeleteAsync(applicationId, id));
        }


        public virtual async Task<IEnumerable<TransactionKDDIModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            return AutoMapperUtils.AutoMap<TransactionKDDIEntity, TransactionKDDIModel>((await _repository.DeleteAsync(applicationId, ids)).ToList());
        }

        /// <summary>
        /// Converts a trimmed field to int; a null input gives 0 through Convert.ToInt32, while
        /// non-numeric text is rethrown as an Exception whose message holds the field name, the raw
        /// value and the inner message.
        /// </summary>
        private int GetDataInt(string s, string filedName)
        {

            try
            {
                // Convert.ToInt32 parses with the current culture, so the server's culture
                // settings decide which digit formats are accepted.
                return Convert.ToInt32(s);
            }
            catch (Exception ex)
            {

                throw new Exception($"Lỗi chuyển đổi định dạng {filedName} với giá trị {s}  :{ex.Message}");
            }
        }
        /// <summary>
        /// Same contract as GetDataInt for decimals: null gives 0, and bad text throws a message
        /// that carries the field name and the value; the current culture decides the decimal
        /// separator.
        /// </summary>
        private decimal GetDataDecimal(string s, string filedName)
        {

            try
            {
                return Convert.ToDecimal(s);
            }
            catch (Exception ex)
            {

                throw new Exception($"Lỗi chuyển đổi định dạng {filedName} với giá trị {s}  :{ex.Message}");
            }
        }
        /// <summary>
        /// Normalizes a column: blank or whitespace-only text becomes null and anything else is
        /// trimmed, so " H " compares equal to "H" in the record checks.
        /// </summary>
        private string GetDataString(string s)
        {

            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }
        /// <summary>
        /// Parses a date with the exact format first and falls back to a culture-dependent
        /// DateTime.TryParse; only when both fail does it throw, using the message from the
        /// exact-format attempt.
        /// </summary>
        private DateTime GetDataDate(string s, string filedName, string formart)
        {

            try
            {
                return DateTime.ParseExact(s, formart, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                // The fallback lets a value such as an ISO date string pass even though it does
                // not match a pattern like yyyyMMddHHmm; a null input fails both parses and
                // throws.
                if (DateTime.TryParse(s, out DateTime dt))
                {
                    return dt;
                }
                throw new Exception($"Lỗi chuyển đổi định dạng {filedName} với giá trị {s}  :{ex.Message}");
            }
        }

        /// <summary>
        /// Parses every file into KDDI and staging rows and saves them in batches, then returns the
        /// period patch. A parse error on one line is recorded and does not stop the file; an I/O
        /// or repository error ends the whole call.
        /// </summary>
        public virtual async Task<BillingPeriodPatchModel> ProcessTransaction(Guid applicationId, Guid actorId, Guid billingPeriodId, IEnumerable<string> filePaths, bool full, DateTime invoiceDate)
        {
            try
            {

                // Capacity 500 matches the batch size used to flush both lists, so they do not
                // need to reallocate within a batch.
                var listDataInsert = new List<TransactionKDDIModel>(500);
                var listDataTransactionInsert = new List<TransactionStagingEntity>(500);


                // Accumulates the header values, the trailer total, the running charge sums and
                // the per-line errors across all files, starting at status KiemTraFile with zero
                // amounts.
                var billingPeriodPatch = new BillingPeriodPatchKDDIModel()
                {
                    ProcessedDate = DateTime.UtcNow,
                    Status = BillingPeriodStatusEnum.KiemTraFile,
                    AMOUNT_CALCULATE = 0,
                    AMOUNT = 0,
                    ExceptionList = new List<string>(),

                };

                // Loads the four category lists once, before any file is read; each data line then
                // searches these in-memory lists instead of calling the service again.
                var cdKindRes = await _baseCategoryService.ListAllAsync(applicationId, "kind-of-service");
                var subServiceRes = await _baseCategoryService.ListAllAsync(applicationId, "sub-service");
                var mainServiceRes = await _baseCategoryService.ListAllAsync(applicationId, "main-service");
                var technicalRes = await _baseCategoryService.ListAllAsync(applicationId, "from-to-technical");

                // The lists are emptied at the end of every file, so each file starts with no
                // leftover rows, while billingPeriodPatch keeps accumulating across files.
                foreach (var filePath in filePaths)
                {

                    Console.WriteLine("filePath KDDI: " + filePath);
                    using (StreamReader textReader = new StreamReader(filePath))

                    {
                        // line counts every physical line, including header, trailer and skipped
                        // lines; count counts only successfully parsed data rows and drives the
                        // batch flush.
                        var line = 0;
                        var count = 0;

                        string s;
                        while ((s = await textReader.ReadLineAsync()) != null)
                        {
                            line++;
                            try
                            {
                                // Split always yields at least one element, so xs[0] is always
                                // present; any higher index missing on a short line throws
                                // IndexOutOfRangeException, which the catch below records as a
                                // format error.
                                var xs = s.Split('\t');
                                // Header record: the creation date uses the exact format yyyyMMdd,
                                // and columns 3 and 6 are kept. A header with fewer than seven
                                // columns is reported as an error line.
                                if (GetDataString(xs[0]) == "H")
                                {
                                    billingPeriodPatch.CREATN = GetDataDate(GetDataString(xs[1]), "CREATN", "yyyyMMdd");
                                    billingPeriodPatch.CDAAIC = GetDataString(xs[3]);
                                    billingPeriodPatch.CDAAIC2 = GetDataString(xs[6]);
                                    continue;
                                }
                                // Trailer record: column 1 becomes TotalTransaction, and column 6
                                // overwrites the CDAAIC2 value taken from the header.
                                if (GetDataString(xs[0]) == "T")
                                {

                                    billingPeriodPatch.TotalTransaction = GetDataInt(GetDataString(xs[1]), "TotalTransaction");
                                    billingPeriodPatch.CDAAIC2 = GetDataString(xs[6]);
                                    continue;
                                }
                                // Section lines starting with BILL or SERIAL are skipped without
                                // counting or error. A data line with a blank first column, or
                                // with a column count other than 16 or 14, is also dropped
                                // silently by the two checks below.
                                if (GetDataString(xs[0]) == "BILL" || GetDataString(xs[0]) == "SERIAL")
                                    continue;


                                // The 16-column layout. The KDDI row gets its own Id, while
                                // TransactionId links it to the staging row, whose Id and
                                // TransactionId both equal that shared value.
                                if (!string.IsNullOrWhiteSpace(GetDataString(xs[0])) && xs.Length == 16)
                                {
                                    var transactionId = Guid.NewGuid();
                                    // Row is line + 1, so the third line read gets Row 4. DATE
                                    // uses yyyyMMddHHmm with the fallback in GetDataDate, and UNIT
                                    // and CHARGE become 0 when their columns are blank.
                                    var model = new TransactionKDDIModel()
                                    {
                                        Row = line + 1,
                                        FilePath = filePath,
                                        TransactionId = transactionId,
                                        BillingPeriodId = billingPeriodId,

                                        Id = Guid.NewGuid(),
                                        SERIAL = GetDataString(xs[0]),
                                        REC = GetDataString(xs[1]),
                                        REF = GetDataString(xs[2]),
                                        SERVICE = GetDataString(xs[3]),
                                        TYPE1 = GetDataString(xs[4]),
                                        TYPE2 = GetDataString(xs[5]),

                                        NUMBER = GetDataString(xs[6]),
                                        NAMEKDDI = GetDataString(xs[7]),
                                        DATE = GetDataDate(GetDataString(xs[8]), "DATE", "yyyyMMddHHmm"),

                                        REMARKS = GetDataString(xs[9]),
                                        DESTINATION = GetDataString(xs[10]),

                                        UNIT = GetDataDecimal(GetDataString(xs[11]), "UNIT"),
                                        CHARGE = GetDataDecimal(GetDataString(xs[12]), "CHARGE"),
                                        ORG = GetDataString(xs[13]),
                                        PACKET = GetDataString(xs[14]),
                                        DNID = GetDataString(xs[15]),

                                    };
                                    // Column 9 ends up as DESTINATION and REMARKS is cleared, so
                                    // the value read from column 10 is replaced.
                                    model.DESTINATION = model.REMARKS;
                                    model.REMARKS = "";
                                    // TYPE2_CORRECT is the lookup key: MULTI-1 or MULTI-2 in TYPE2
                                    // wins unless TYPE1 is C; otherwise any TYPE1 containing FAX
                                    // maps to Fax-C, and anything else uses TYPE1. For example,
                                    // TYPE1 C with TYPE2 MULTI-1 gives C, and TYPE1 FAX-G3 gives
                                    // Fax-C.
                                    model.TYPE2_CORRECT = model.TYPE2 == "MULTI-1" && model.TYPE1 != "C" ? "MULTI-1" :
                                         model.TYPE2 == "MULTI-2" && model.TYPE1 != "C" ? "MULTI-2" : (!string.IsNullOrEmpty(model.TYPE1) && model.TYPE1.Contains("FAX")) ? "Fax-C" : model.TYPE1;
                                    // Each lookup picks the first category with a metadata field
                                    // of the given name whose FieldValueTexts contains
                                    // TYPE2_CORRECT, and takes its Code; with no match the code is
                                    // empty, and a category without metadata is passed over.
                                    model.CDKIND = cdKindRes.FirstOrDefault(x => x.MetadataContentObjs?.FirstOrDefault(y => y.FieldName == "KddiKindOfServiceId" && y.FieldValueTexts.Contains(model.TYPE2_CORRECT)) != null)?.Code ?? ""; ;
                                    model.SVCSUB = subServiceRes.FirstOrDefault(x => x.MetadataContentObjs?.FirstOrDefault(y => y.FieldName == "KddiSubServiceId" && y.FieldValueTexts.Contains(model.TYPE2_CORRECT)) != null)?.Code ?? ""; ;
                                    model.SVCMAIN = mainServiceRes.FirstOrDefault(x => x.MetadataContentObjs?.FirstOrDefault(y => y.FieldName == "KddiMainServiceId" && y.FieldValueTexts.Contains(model.TYPE2_CORRECT)) != null)?.Code ?? ""; ;
                                    // ORIGTECH falls back to C in two cases: when no category
                                    // matches, through the ?? operator, and when a matching
                                    // category has a null or empty Code, through the check that
                                    // follows.
                                    model.ORIGTECH = technicalRes.FirstOrDefault(x => x.MetadataContentObjs?.FirstOrDefault(y => y.FieldName == "KddiTechnicalId" && y.FieldValueTexts.Contains(model.TYPE2_CORRECT)) != null)?.Code ?? "C"; ;
                                    if (string.IsNullOrEmpty(model.ORIGTECH))
                                    {
                                        model.ORIGTECH = "C";
                                    }
                                    // Direction and technology come from TYPE1 alone: C gives
                                    // CALLDIR 3, PDN gives 0, and anything else gives 1; DESTECH
                                    // is C for C or PDN and L otherwise.
                                    model.CALLDIR = model.TYPE1 == "C" ? "3" : model.TYPE1 == "PDN" ? "0" : "1";
                                    model.DESTECH = model.TYPE1 == "C" || model.TYPE1 == "PDN" ? "C" : "L";
                                    model.CALLTIME = model.DATE;
                                    // The staging row copies charge, date, reference, unit and
                                    // numbers from the model. NAM is the invoice year as text, and
                                    // THANG is the invoice date at midnight.
                                    var transactionStaging = new TransactionStagingEntity()
                                    {
                                        Id = transactionId,
                                        TransactionId = transactionId,
                                        BillingPeriodId = billingPeriodId,
                                        TransactionType = ProductConfigTypeEnum.FileKDDIDetailVisal,
                                        CHIPHI = model.CHARGE,
                                        NGAYGD = model.DATE,
                                        MSGREF = model.REF,
                                        BITNUM = model.UNIT,
                                        UNIT = "NONE",
                                        FROM_IMN = model.NUMBER,
                                        TO_IMN = model.DESTINATION,
                                        SOURCE = model.NUMBER,
                                        DES = model.DESTINATION,
                                        LES = "KDDI",
                                        NAM = invoiceDate.Year.ToString(),
                                        THANG = invoiceDate.Date.Add(new TimeSpan(0, 0, 0)),
                                    };

                                    // Both totals add the same charge, converted from decimal to
                                    // double, so AMOUNT and AMOUNT_CALCULATE stay equal throughout
                                    // this method.
                                    billingPeriodPatch.AMOUNT = billingPeriodPatch.AMOUNT + (double)model.CHARGE;
                                    billingPeriodPatch.AMOUNT_CALCULATE = billingPeriodPatch.AMOUNT_CALCULATE + (double)model.CHARGE;

                                    listDataInsert.Add(model);
                                    listDataTransactionInsert.Add(transactionStaging);

                                    count++;
                                }
                                // The 14-column layout. Here the KDDI row's Id and TransactionId
                                // are the same Guid, and REF, TYPE1 and the remaining columns are
                                // not read.
                                if (!string.IsNullOrWhiteSpace(GetDataString(xs[0])) && xs.Length == 14)
                                {
                                    var id = Guid.NewGuid();
                                    var model = new TransactionKDDIModel()
                                    {

                                        Row = line + 1,
                                        FilePath = filePath,
                                        TransactionId = id,
                                        BillingPeriodId = billingPeriodId,

                                        Id = id,
                                        SERIAL = GetDataString(xs[0]),
                                        SERVICE = GetDataString(xs[2]),
                                        NUMBER = GetDataString(xs[4]),
                                        NAMEKDDI = GetDataString(xs[5]),
                                        DATE = GetDataDate(GetDataString(xs[6]), "DATE", "yyyyMMddHHmm"),
                                        REMARKS = GetDataString(xs[7]),
                                        DESTINATION = GetDataString(xs[8]),
                                        UNIT = GetDataDecimal(GetDataString(xs[9]), "UNIT"),
                                        CHARGE = GetDataDecimal(GetDataString(xs[10]), "CHARGE"),
                                        ORG = GetDataString(xs[13]),
                                    };
                                    // A zero unit, including one from a blank column because
                                    // Convert gives 0, is stored as 0.01 so BITNUM is never zero
                                    // for this layout.
                                    if (model.UNIT == decimal.Zero)
                                    {
                                        model.UNIT = 0.01m;
                                    }
                                    // REMARKS starting with 870 gives CALLDIR 3, otherwise 1; a
                                    // null REMARKS gives 1. A REMARKS shorter than three
                                    // characters makes Substring throw, and the line goes to the
                                    // catch as a format error.
                                    model.CALLDIR = model.REMARKS?.Substring(0, 3) == "870" ? "3" : "1";
                                    // DESTINATION is kept only when it reads MPDS; in every other
                                    // case it is replaced by REMARKS.
                                    model.DESTINATION = model.DESTINATION == "MPDS" ? "MPDS" : model.REMARKS;
                                    // Column 3 is used directly as both TYPE2 and the lookup key,
                                    // without the MULTI and FAX rules of the 16-column layout.
                                    var svc = GetDataString(xs[3]);

                                    model.TYPE2 = svc;
                                    model.TYPE2_CORRECT = svc;
                                    model.CDKIND = cdKindRes.FirstOrDefault(x => x.MetadataContentObjs?.FirstOrDefault(y => y.FieldName == "KddiKindOfServiceId" && y.FieldValueTexts.Contains(model.TYPE2_CORRECT)) != null)?.Code ?? "";
                                    model.SVCSUB = subServiceRes.FirstOrDefault(x => x.MetadataContentObjs?.FirstOrDefault(y => y.FieldName == "KddiSubServiceId" && y.FieldValueTexts.Contains(model.TYPE2_CORRECT)) != null)?.Code ?? "";
                                    model.SVCMAIN = mainServiceRes.FirstOrDefault(x => x.MetadataContentObjs?.FirstOrDefault(y => y.FieldName == "KddiMainServiceId" && y.FieldValueTexts.Contains(model.TYPE2_CORRECT)) != null)?.Code ?? "";
                                    // The match is kept as an object so a null result falls back
                                    // to C; unlike the 16-column branch, a matching category with
                                    // an empty Code keeps that empty Code.
                                    var tech = technicalRes.FirstOrDefault(x => x.MetadataContentObjs?.FirstOrDefault(y => y.FieldName == "KddiTechnicalId" && y.FieldValueTexts.Contains(model.TYPE2_CORRECT)) != null);
                                    model.ORIGTECH = tech?.Code ?? "C";
                                    // TYPE1 is not assigned in this branch, so DESTECH depends on
                                    // whatever the model already holds.
                                    model.DESTECH = model.TYPE1 == "C" || model.TYPE1 == "PDN" ? "C" : "L";
                                    model.CALLTIME = model.DATE;

                                    var transactionStaging = new TransactionStagingEntity()
                                    {
                                        Id = id,
                                        TransactionId = id,
                                        BillingPeriodId = billingPeriodId,
                                        TransactionType = ProductConfigTypeEnum.FileKDDIDetailVisal,
                                        CHIPHI = model.CHARGE,
                                        NGAYGD = model.DATE,
                                        MSGREF = model.REF,
                                        BITNUM = model.UNIT,
                                        UNIT = "NONE",
                                        FROM_IMN = model.NUMBER,
                                        TO_IMN = model.DESTINATION,
                                        SOURCE = model.NUMBER,
                                        DES = model.DESTINATION,
                                        LES = "KDDI",
                                        NAM = invoiceDate.Year.ToString(),
                                        THANG = invoiceDate.Date.Add(new TimeSpan(0, 0, 0)),
                                    };

                                    billingPeriodPatch.AMOUNT = billingPeriodPatch.AMOUNT + (double)model.CHARGE;
                                    billingPeriodPatch.AMOUNT_CALCULATE = billingPeriodPatch.AMOUNT_CALCULATE + (double)model.CHARGE;

                                    listDataInsert.Add(model);
                                    listDataTransactionInsert.Add(transactionStaging);
                                    count++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // On any parse error, a placeholder pair is still stored, so the
                                // bad line stays visible. The KDDI row keeps the raw text in
                                // Description and Row is line + 1, while the staging row carries a
                                // fixed error label and, in ExceptionDetails, the exception
                                // message plus the line.
                                var model = new TransactionKDDIModel();
                                var id = Guid.NewGuid();
                                model.BillingPeriodId = billingPeriodId;
                                model.TransactionId = id;
                                model.Id = id;
                                model.FilePath = filePath;
                                model.Description = s;
                                model.Row = line + 1;
                                model.IsSkipped = false;
                                listDataInsert.Add(model);
                                var transactionEntity = new TransactionStagingEntity();
                                transactionEntity.Id = id;
                                transactionEntity.TransactionId = id;
                                transactionEntity.BillingPeriodId = billingPeriodId;
                                transactionEntity.TransactionType = ProductConfigTypeEnum.FileKDDIDetailVisal;
                                transactionEntity.UNIT = "NONE";
                                transactionEntity.LES = "KDDI";
                                transactionEntity.NAM = invoiceDate.Year.ToString();
                                transactionEntity.THANG = invoiceDate.Date.Add(new TimeSpan(0, 0, 0));

                                var transaction = transactionEntity;
                                transaction.NAM = invoiceDate.Year.ToString();
                                transaction.THANG = invoiceDate.Date.Add(new TimeSpan(0, 0, 0));
                                transactionEntity.Exception = "Lỗi định dạng";
                                transactionEntity.ExceptionDetails = ex.Message + ". \n Chi tiết: " + s;
                                // The error list uses the raw line counter, not Row: for the fifth
                                // line read, Row is 6 and the list entry says #5. Error rows do
                                // not increment count, so they alone never trigger a batch flush.
                                billingPeriodPatch.ExceptionList.Add($"Dòng #{line}: {transactionEntity.Exception}");
                                listDataTransactionInsert.Add(transactionEntity);
                                Log.Error($"Dòng #{line}: {ex.Message}");

                            }

                            // Once 500 parsed rows build up, both lists are saved, KDDI rows first
                            // and staging rows second, then cleared. Because error rows are not
                            // counted, a batch can hold more than 500 entries.
                            if (count >= 500)
                            {
                                Console.WriteLine("Start batch:" + count.ToString());
                                await _repository.SaveAsync(applicationId, listDataInsert, actorId);
                                await _repositoryTransactionStaging.SaveAsync(applicationId, listDataTransactionInsert, actorId);
                                listDataInsert.Clear();
                                listDataTransactionInsert.Clear();
                                count = 0;
                            }
                        }
                        // Flushes what is left at the end of each file. Each branch adds one entry
                        // to each list, so checking listDataInsert alone also covers the staging
                        // list.
                        if (listDataInsert.Count > 0)
                        {
                            Console.WriteLine("Start batch:" + count.ToString());
                            await _repository.SaveAsync(applicationId, listDataInsert, actorId);
                            await _repositoryTransactionStaging.SaveAsync(applicationId, listDataTransactionInsert, actorId);
                            listDataInsert.Clear();
                            listDataTransactionInsert.Clear();
                        }
                    }
                }



                // The collected errors are stored as a JSON array string, and the status moves on
                // to the next stage. The patch is only returned here; applying it to the period is
                // left to the caller.
                billingPeriodPatch.Exception = JsonConvert.SerializeObject(billingPeriodPatch.ExceptionList);
                billingPeriodPatch.Status = BillingPeriodStatusEnum.ThanhToanTyLePhuongTienGroupCode;



                return billingPeriodPatch;
            }
            catch (Exception ex)
            {
                // Logs and rethrows the exception. Batches already awaited stay saved, since this
                // method does not remove them on failure.
                Console.WriteLine(ex);
                throw;
            }

        }

        /// <summary>
        /// Delegates to the repository, which links the stored rows for this period using the
        /// invoice date.
        /// </summary>
        public virtual async Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate)
        {

            await _repository.MapTransactionAsync(applicationId, billingPeriodId, invoiceDate);
        }

        /// <summary>
        /// Removes rows previously stored for the period through the repository; call it before
        /// ProcessTransaction when re-importing a period so rows from the earlier run do not
        /// remain.
        /// </summary>
        public virtual async Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId)
        {

            await _repository.DeleteOldTransactionAsync(applicationId, billingPeriodId);
        }

        /// <summary>
        /// Batch form of the call above, one repository call for all the given periods.
        /// </summary>
        public virtual async Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodIds)
        {
            await _repository.DeleteOldTransactionAsync(applicationId, billingPeriodIds);
        }
    }

}
