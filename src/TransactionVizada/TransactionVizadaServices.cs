/*
 * Imports fixed-width text billing files line by line and stores each parsed transaction, plus a
 * staging row for most call events, through two repositories; it also passes plain paging, find,
 * save, patch and delete calls to the main repository, using AutoMap to convert between entities
 * and models. ProcessTransactionHeader reads only the first two lines to fill billing-period
 * metadata. ProcessTransaction walks the whole file, choosing ParseCallEvent, ParseSubFee or
 * ParseOneTimeFee from the two-character record type and a code at offset 103. The parsers cut
 * fields at fixed offsets through SubstringTrim and the GetData helpers, whose exceptions
 * ProcessTransaction catches per line and records as format errors. Rows are saved in batches of
 * 500 counted rows and once more at end of file.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System.Globalization;

namespace GALREVAN.ZalroLio.Business.TransactionVizada
{
    /// <summary>
    /// Holds per-instance state in the two call-time fields, so parsing with the same instance
    /// accumulates across calls and files.
    /// </summary>
    public class TransactionVizadaServices : ITransactionVizadaServices
    {
        /// <summary>
        /// Main store for parsed rows; also backs the paging, find, save, patch, delete and mapping
        /// methods below.
        /// </summary>
        private readonly ITransactionVizadaRepository _repository;
        /// <summary>
        /// Receives the staging entities that ProcessTransaction builds beside each stored
        /// call-event row.
        /// </summary>
        private readonly Transaction.ITransactionStagingRepository _repositoryTransactionStaging;

        /// <summary>
        /// Raised by ParseCallEvent to the latest CALLTIME it has parsed; starts at MinValue so the
        /// first parsed time always replaces it.
        /// </summary>
        private DateTime maxCallTime = DateTime.MinValue;
        /// <summary>
        /// Lowered by ParseCallEvent to the earliest CALLTIME it has parsed; starts at MaxValue so
        /// the first parsed time always replaces it.
        /// </summary>
        private DateTime minCallTime = DateTime.MaxValue;

        #region constructor

        /// <summary>
        /// Both repositories are required by ProcessTransaction, which writes to each of them in
        /// every batch.
        /// </summary>
        public TransactionVizadaServices(ITransactionVizadaRepository repository, Transaction.ITransactionStagingRepository repositoryTransactionStaging)
        {
            _repository = repository;
            _repositoryTransactionStaging = repositoryTransactionStaging;
        }

        #endregion constructor

        /// <summary>
        /// Returns the repository's model page as is, with no mapping step, unlike GetPageAsync.
        /// </summary>
        public virtual async Task<Pagination<TransactionVizadaModel>> GetPageDetailsAsync(Guid applicationId, TransactionVizadaQueryModel model)
        {
            return await _repository.GetPageDetailsAsync(applicationId, model);
        }

        /// <summary>
        /// Same as GetPageDetailsAsync but queries the repository's staging variant.
        /// </summary>
        public virtual async Task<Pagination<TransactionVizadaModel>> GetPageDetailsStagingAsync(Guid applicationId, TransactionVizadaQueryModel model)
        {
            return await _repository.GetPageDetailsStagingAsync(applicationId, model);
        }

        /// <summary>
        /// Gets a page of entities and maps the whole page to models with AutoMap.
        /// </summary>
        public virtual async Task<Pagination<TransactionVizadaModel>> GetPageAsync(Guid applicationId, TransactionVizadaQueryModel model)
        {
            return (await _repository.GetPageAsync(applicationId, model)).AutoMap<TransactionVizadaEntity, TransactionVizadaModel>();
        }

        /// <summary>
        /// Result is nullable, so a missing id yields null rather than an exception at this level.
        /// </summary>
        public virtual async Task<TransactionVizadaModel?> FindAsync(Guid applicationId, Guid id)
        {
            return (await _repository.FindAsync(applicationId, id)).AutoMap<TransactionVizadaEntity, TransactionVizadaModel>();
        }

        #region New

        /// <summary>
        /// Maps the model to an entity, saves it, and maps the saved entity back so repository-set
        /// values reach the caller.
        /// </summary>
        public virtual async Task<TransactionVizadaModel> SaveAsync(Guid applicationId, TransactionVizadaModel model, Guid actorId)
        {
            var entity = model.AutoMap<TransactionVizadaModel, TransactionVizadaEntity>();
            var result = await _repository.SaveAsync(applicationId, entity, actorId, false);

            return result.AutoMap<TransactionVizadaEntity, TransactionVizadaModel>();
        }

        /// <summary>
        /// Materializes the input with ToList before mapping, so a lazy sequence is enumerated
        /// exactly once here.
        /// </summary>
        public virtual async Task<IEnumerable<TransactionVizadaModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionVizadaModel> models, Guid actorId)
        {
            var entities = models.ToList().AutoMap<TransactionVizadaModel, TransactionVizadaEntity>();
            var result = await _repository.SaveAsync(applicationId, entities, actorId, false);

            return result.ToList().AutoMap<TransactionVizadaEntity, TransactionVizadaModel>();
        }

        /// <summary>
        /// The patch model goes to the repository unmapped; only the updated entity is mapped back.
        /// </summary>
        public virtual async Task<TransactionVizadaModel> PatchUpdateAsync(Guid applicationId, TransactionVizadaPatchModel model, Guid actorId)
        {
            var result = await _repository.PatchUpdateAsync(applicationId, model, actorId);

            return result.AutoMap<TransactionVizadaEntity, TransactionVizadaModel>();
        }

        public virtual async Task<IEnumerable<TransactionVizadaModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionVizadaPatchModel> models, Guid actorId)
        {
            var result = await _repository.PatchUpdateAsync(applicationId, models, actorId);

            return result.ToList().AutoMap<TransactionVizadaEntity, TransactionVizadaModel>();
        }

        /// <summary>
        /// Returns the deleted row mapped to a model.
        /// </summary>
        public virtual async Task<TransactionVizadaModel> DeleteAsync(Guid applicationId, Guid id)
        {
            return (await _repository.DeleteAsync(applicationId, id)).AutoMap<TransactionVizadaEntity, TransactionVizadaModel>();
        }

        public virtual async Task<IEnumerable<TransactionVizadaModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            return (await _repository.DeleteAsync(applicationId, ids)).ToList().AutoMap<TransactionVizadaEntity, TransactionVizadaModel>();
        }

        #endregion New

        #region private

        /// <summary>
        /// Cuts a fixed-width field and trims padding; throws ArgumentOutOfRangeException when the
        /// line is shorter than startIndex + length, which callers rely on to reject short lines.
        /// </summary>
        private string SubstringTrim(string s, int startIndex, int length)
        {
            return s.Substring(startIndex, length).Trim();
        }

        /// <summary>
        /// Wraps any conversion failure in a new exception whose message names the field and the
        /// raw value, keeping the inner message text.
        /// </summary>
        private int GetDataInt(string s, string filedName)
        {
            try
            {
                // An empty or non-numeric field throws here, for example a blank six-character
                // NUMWRD slice.
                return Convert.ToInt32(s);
            }
            catch (Exception ex)
            {
                throw new Exception($"Lỗi chuyển đổi định dạng {filedName} với giá trị {s}" + $"  :{ex.Message}");
            }
        }

        private decimal GetDataDecimal(string s, string filedName)
        {
            try
            {
                // Convert.ToDecimal uses the current culture; the fields fed to it are digit runs
                // whose implied two decimals are applied by the callers dividing by 100.
                return Convert.ToDecimal(s);
            }
            catch (Exception ex)
            {
                throw new Exception($"Lỗi chuyển đổi định dạng {filedName} với giá trị {s}" + $"  :{ex.Message}");
            }
        }

        /// <summary>
        /// Parses with an exact format and the invariant culture, so the field must match the
        /// pattern character for character after trimming.
        /// </summary>
        private DateTime GetDataDate(string s, string filedName, string formart)
        {
            try
            {
                return DateTime.ParseExact(s, formart, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new Exception($"Lỗi chuyển đổi định dạng {filedName} với giá trị {s}" + $"  :{ex.Message}");
            }
        }
        #endregion private

        #region Call Event

        #region Call_Event

        /// <summary>
        /// Builds one call-event model from a type 02 line using fixed offsets; fields read only
        /// when full is true are left at their defaults otherwise. The deepest slice ends at
        /// character 228, so a shorter line throws, and the caller records it as a format error.
        /// </summary>
        public virtual async Task<TransactionVizadaModel> ParseCallEvent(string data, bool full)
        {
            // Task.Delay(0) completes at once, so the whole parse runs synchronously.
            await Task.Delay(0);
            TransactionVizadaModel transaction = new();
            var nameDestination = SubstringTrim(data, 71, 32);
            var codeType = SubstringTrim(data, 103, 2);
            //// Call Event Ticket` header Record
            transaction.CES = SubstringTrim(data, 2, 7);
            // Ten characters in yyMMddHHmm, for example 2403151230 becomes 15 March 2024 12:30.
            var calltime = GetDataDate(SubstringTrim(data, 9, 10), "CALLTIME", "yyMMddHHmm");
            transaction.CALLTIME = calltime;
            // Tracks the running extremes on the instance fields, not on the returned model.
            if (calltime > maxCallTime)
            {
                maxCallTime = calltime;
            }

            if (calltime < minCallTime)
            {
                minCallTime = calltime;
            }

            transaction.CALSIG = SubstringTrim(data, 19, 20);
            // The extra Trim has no effect because SubstringTrim already trims.
            transaction.NAMORG = SubstringTrim(data, 39, 32).Trim();
            transaction.NAMDES = nameDestination;

            //// Call Event Ticket` destination Record
            transaction.CDKIND = codeType;
            if (full)
            {
                transaction.CDFACI = GetDataInt(SubstringTrim(data, 105, 2), nameof(transaction.CDFACI));
            }

            if (full)
            {
                transaction.NUMWRD = GetDataInt(SubstringTrim(data, 107, 6), nameof(transaction.NUMWRD));
            }

            if (full)
            {
                // Amount fields carry two implied decimals, for example 00012345 divided by 100
                // gives 123.45.
                transaction.TXAMOUN = GetDataDecimal(SubstringTrim(data, 113, 8), nameof(transaction.TXAMOUN)) / 100;
            }

            // BITNUM is parsed as an int here but may be replaced below by a seconds count or by
            // 0.1, so the property holds decimals.
            transaction.BITNUM = GetDataInt(SubstringTrim(data, 121, 10), nameof(transaction.BITNUM));
            transaction.MERENU = SubstringTrim(data, 131, 6).Trim();
            if (full)
            {
                transaction.CHARAT = GetDataInt(SubstringTrim(data, 137, 1), nameof(transaction.CHARAT));
            }

            transaction.TAXTOT = GetDataDecimal(SubstringTrim(data, 138, 10), nameof(transaction.TAXTOT)) / 100;
            if (full)
            {
                transaction.DECIMN = GetDataInt(SubstringTrim(data, 148, 1), nameof(transaction.DECIMN));
            }

            if (full)
            {
                transaction.SHORTCD = SubstringTrim(data, 149, 6);
            }

            transaction.UNIT = SubstringTrim(data, 155, 5).Trim();
            // For minute-based rows the quantity is rebuilt from the same six characters at offset
            // 107 read as NUMWRD, now parsed as HHmmss, and the unit becomes SEC. Example: 000230
            // gives 2 minutes 30 seconds, so BITNUM becomes 150.
            if (transaction.UNIT == "MIN")
            {
                transaction.UNIT = "SEC";
                //// update for sec
                transaction.BITNUM = (decimal)GetDataDate(SubstringTrim(data, 107, 6), nameof(transaction.BITNUM), "HHmmss").TimeOfDay.TotalSeconds;
            }

            // CONSEC is read whether or not full is set, so a non-numeric value here fails every
            // call-event line.
            transaction.CONSEC = GetDataInt(SubstringTrim(data, 160, 6), nameof(transaction.CONSEC));
            transaction.ORIGTECH = SubstringTrim(data, 166, 1);
            transaction.DESTTECH = SubstringTrim(data, 167, 1);
            transaction.SVCMAIN = SubstringTrim(data, 168, 2);
            transaction.SVCSUB = SubstringTrim(data, 170, 2);
            transaction.CALLDIR = GetDataInt(SubstringTrim(data, 172, 1), nameof(transaction.CALLDIR));
            if (full)
            {
                transaction.DISCAMT = GetDataDecimal(SubstringTrim(data, 173, 10), nameof(transaction.DISCAMT)) / 100;
            }

            if (full)
            {
                transaction.DISCTYP = SubstringTrim(data, 183, 1);
            }

            if (full)
            {
                transaction.CURRCD = SubstringTrim(data, 197, 3);
            }

            // SBAC uses TryParse, so a blank or non-numeric value leaves SBAC at its default
            // instead of throwing.
            if (int.TryParse(SubstringTrim(data, 200, 6), out int sbac))
            {
                transaction.SBAC = sbac;
            }

            transaction.CNTRYCD = SubstringTrim(data, 206, 3);

            // Parsed as a clock time and stored as a TimeSpan, so values past 235959 fail.
            transaction.TIMSEC = GetDataDate(SubstringTrim(data, 209, 6), nameof(transaction.TIMSEC), "HHmmss").TimeOfDay;
            if (full)
            {
                transaction.SATSEC = GetDataInt(SubstringTrim(data, 215, 6), nameof(transaction.SATSEC));
            }

            transaction.BDURSEC = GetDataInt(SubstringTrim(data, 221, 6), nameof(transaction.BDURSEC));
            if (full)
            {
                transaction.USFAPPL = SubstringTrim(data, 227, 1);
            }

            // A charged row with zero quantity gets 0.1, so any stored row with a positive TAXTOT
            // has a nonzero BITNUM.
            if (transaction.TAXTOT > 0 && transaction.BITNUM == 0)
            {
                transaction.BITNUM = 0.1m;
            }

            return transaction;
        }

        #endregion Call_Event

        #region Subscription_Fee

        /// <summary>
        /// Reads the smaller field set of a subscription-fee line; the caller picks it when the
        /// code at 103 is 99 and the destination field is all zeros.
        /// </summary>
        public virtual async Task<TransactionVizadaModel> ParseSubFee(string data, bool full)
        {
            await Task.Delay(0);

            TransactionVizadaModel transaction = new();

            var codeType = SubstringTrim(data, 103, 2);

            // Uses ParseExact directly, so a bad date throws the raw FormatException without the
            // field-name wrapper.
            transaction.CALLTIME = DateTime.ParseExact(SubstringTrim(data, 9, 10), "yyMMddHHmm", CultureInfo.InvariantCulture);
            transaction.CALSIG = SubstringTrim(data, 19, 20);
            transaction.NAMORG = SubstringTrim(data, 39, 32);

            //// Subscription Fee Ticket` destination Record
            transaction.CDKIND = codeType;

            // TXAMOUN and USFAPPL are read only when full is true; TAXTOT and CALLDIR are always
            // required.
            if (full)
            {
                transaction.TXAMOUN = GetDataDecimal(SubstringTrim(data, 113, 8), nameof(transaction.TXAMOUN)) / 100;
            }

            transaction.TAXTOT = GetDataDecimal(SubstringTrim(data, 138, 10), nameof(transaction.TAXTOT)) / 100;

            transaction.ORIGTECH = SubstringTrim(data, 166, 1);

            transaction.SVCMAIN = SubstringTrim(data, 168, 2);

            transaction.CALLDIR = GetDataInt(SubstringTrim(data, 172, 1), nameof(transaction.CALLDIR));
            if (full)
            {
                transaction.USFAPPL = SubstringTrim(data, 227, 1);
            }

            return transaction;
        }

        #endregion Subscription_Fee

        #region OneTime_Fee

        /// <summary>
        /// Reads a one-time-fee line, which the caller picks for code 99 with a non-zero
        /// destination; unlike ParseSubFee it keeps NAMDES and skips NAMORG.
        /// </summary>
        public virtual async Task<TransactionVizadaModel> ParseOneTimeFee(string data, bool full)
        {
            await Task.Delay(0);

            TransactionVizadaModel transaction = new();
            var codeType = SubstringTrim(data, 103, 2);
            var nameDestination = SubstringTrim(data, 71, 32);

            // Same CALLTIME layout as ParseCallEvent, but this parser does not update the min and
            // max call times.
            transaction.CALLTIME = DateTime.ParseExact(SubstringTrim(data, 9, 10), "yyMMddHHmm", CultureInfo.InvariantCulture);
            transaction.CALSIG = SubstringTrim(data, 19, 20);
            transaction.NAMDES = nameDestination;

            transaction.CDKIND = codeType;

            if (full)
            {
                transaction.TXAMOUN = GetDataDecimal(SubstringTrim(data, 113, 8), nameof(transaction.TXAMOUN)) / 100;
            }

            transaction.TAXTOT = GetDataDecimal(SubstringTrim(data, 138, 10), nameof(transaction.TAXTOT)) / 100;

            transaction.ORIGTECH = SubstringTrim(data, 166, 1);

            transaction.SVCMAIN = SubstringTrim(data, 168, 2);

            transaction.CALLDIR = GetDataInt(SubstringTrim(data, 172, 1), nameof(transaction.CALLDIR));

            if (full)
            {
                transaction.USFAPPL = SubstringTrim(data, 227, 1);
            }

            return transaction;
        }

        #endregion OneTime_Fee

        #endregion Call Event

        #region Process Transaction

        /// <summary>
        /// Streams the whole file and returns a patch holding AMOUNT from the 99 trailer and
        /// AMOUNT_CALCULATE summed from parsed rows, so the caller can compare the two. A failure
        /// inside a line's switch adds a placeholder row and an exception entry for that line,
        /// while errors opening the file or saving propagate to the caller.
        /// </summary>
        public virtual async Task<BillingPeriodPatchModel> ProcessTransaction(Guid applicationId, Guid actorId, Guid billingPeriodId, string filePath, bool full, DateTime invoiceDate)
        {
            var billingPeriodPatch = new BillingPeriodPatchModel()
            {
                ProcessedDate = DateTime.UtcNow,
                Status = BillingPeriodStatusEnum.Processing
            };

            billingPeriodPatch.ExceptionList = new List<string>();
            // Set by each 01 record and read by the call-event rows that follow it, so record
            // order in the file matters.
            string CDAAIC2 = "";
            // listDataInsert and listDataTransactionInsert are flushed together, so both stay in
            // step with one batch.
            var listDataInsert = new List<TransactionVizadaModel>(500);
            var listDataTransactionInsert = new List<TransactionStagingEntity>(500);
            billingPeriodPatch.AMOUNT_CALCULATE = 0;
            Console.WriteLine("filePath Vizada: " + filePath);
            // The using block closes the reader even when a save inside the loop throws.
            using (var textReader = new StreamReader(filePath))
            {
                // line is zero-based and counts every physical line; count counts only 02 rows
                // that finish the switch normally and drives batching.
                int line = 0;
                int count = 0;
                while (await textReader.ReadLineAsync() is string data)
                {
                    try
                    {
                        // The first two characters select the record type; unknown types fall
                        // through the switch and add nothing.
                        switch (SubstringTrim(data, 0, 2))
                        {
                            // Type 00 is the file header, read separately by
                            // ProcessTransactionHeader.
                            case "00":
                                break;

                            case ("01"):
                                {
                                    CDAAIC2 = SubstringTrim(data, 2, 8);
                                    break;
                                }

                            case ("02"):
                                {
                                    // Lines longer than 230 characters are treated as format
                                    // errors through the catch below.
                                    if (data.Length > 230) throw new Exception("Độ dài dòng giao dịch lớn hơn 230!");
                                    var nameDestination = SubstringTrim(data, 71, 32);
                                    // The two-character code at offset 103 separates call events
                                    // from fees; 99 marks a fee line.
                                    if (SubstringTrim(data, 103, 2) != "99")
                                    {
                                        var transactionId = Guid.NewGuid();
                                        var dataModel = await ParseCallEvent(data, full);
                                        dataModel.TransactionVizadaType = TransactionVizadaType.CallEvent;
                                        dataModel.BillingPeriodId = billingPeriodId;
                                        dataModel.TransactionId = transactionId;
                                        dataModel.Id = transactionId;
                                        dataModel.FilePath = filePath;
                                        dataModel.Description = data;
                                        // Row is one-based, so the first line of the file is row
                                        // 1.
                                        dataModel.Row = line + 1;
                                        dataModel.IsSkipped = false;
                                        listDataInsert.Add(dataModel);

                                        var TransactionStaging = new TransactionStagingEntity()
                                        {
                                            Id = transactionId,
                                            TransactionId = transactionId,
                                            IsSkipped = false,
                                            BillingPeriodId = dataModel.BillingPeriodId,
                                            CHIPHI = dataModel.TAXTOT,
                                            NGAYGD = dataModel.CALLTIME,
                                            MSGREF = dataModel.MERENU,
                                            BITNUM = dataModel.BITNUM,
                                            UNIT = dataModel.UNIT,
                                            FROM_IMN = dataModel.CALSIG,
                                            TO_IMN = dataModel.NAMDES,
                                            SOURCE = dataModel.NAMORG,
                                            DES = dataModel.NAMDES,
                                            LES = "VIZADA",
                                            AREA = dataModel.CNTRYCD,
                                            TransactionType = ProductConfigTypeEnum.IntlTelephone,
                                        };
                                        // Summed as double from decimal TAXTOT; this total covers
                                        // call events and the placeholder rows from the catch.
                                        billingPeriodPatch.AMOUNT_CALCULATE += (double)dataModel.TAXTOT;

                                        TransactionStaging.NAM = invoiceDate.Year.ToString();
                                        // Adding a zero TimeSpan leaves invoiceDate.Date
                                        // unchanged, so THANG is the invoice date at midnight.
                                        TransactionStaging.THANG = invoiceDate.Date.Add(new TimeSpan(0, 0, 0));

                                        // When the current 01 code and origin name match these
                                        // values, the row stays in listDataInsert and in
                                        // AMOUNT_CALCULATE but gets no staging entity. Because
                                        // continue skips the loop tail, line is advanced here and
                                        // neither count nor the batch check runs for this row.
                                        if (CDAAIC2 == "50155" && dataModel.NAMORG.ToUpper() == "STATION@COAST-STATION.EXAMPLE")
                                        {
                                            line++;
                                            continue;
                                        }
                                        listDataTransactionInsert.Add(TransactionStaging);
                                    }
                                    else if (nameDestination == "00000000000000000000000000000000") // sub fee
                                    {
                                        // The fee row's TransactionId is set, but its Id is left
                                        // unset in this branch.
                                        var transactionId = Guid.NewGuid();
                                        var dataModel = await ParseSubFee(data, full);
                                        dataModel.BillingPeriodId = billingPeriodId;
                                        dataModel.TransactionId = transactionId;
                                        dataModel.TransactionVizadaType = TransactionVizadaType.SubFee;
                                        dataModel.BillingPeriodId = billingPeriodId;
                                        dataModel.FilePath = filePath;
                                        dataModel.Description = data;
                                        dataModel.Row = line + 1;
                                        // Built as a TransactionModel with only the keys, date and
                                        // type.
                                        var TransactionStaging = new TransactionModel()
                                        {
                                            Id = transactionId,
                                            TransactionId = transactionId,
                                            BillingPeriodId = dataModel.BillingPeriodId,
                                            NGAYGD = dataModel.CALLTIME,
                                            TransactionType = ProductConfigTypeEnum.IntlTelephone
                                        };
                                        TransactionStaging.NAM = invoiceDate.Year.ToString();
                                        TransactionStaging.THANG = invoiceDate.Date.Add(new TimeSpan(0, 0, 0));
                                    }
                                    else
                                    {
                                        // One-time fees follow the same pattern as sub fees but
                                        // with a TransactionStagingEntity.
                                        var transactionId = Guid.NewGuid();
                                        var dataModel = await ParseOneTimeFee(data, full);
                                        dataModel.TransactionVizadaType = TransactionVizadaType.OnetimeFee;
                                        dataModel.BillingPeriodId = billingPeriodId;
                                        dataModel.TransactionId = transactionId;
                                        dataModel.BillingPeriodId = billingPeriodId;
                                        dataModel.FilePath = filePath;
                                        dataModel.Description = data;
                                        dataModel.Row = line + 1;
                                        var TransactionStaging = new TransactionStagingEntity()
                                        {
                                            Id = transactionId,
                                            TransactionId = transactionId,
                                            BillingPeriodId = dataModel.BillingPeriodId,
                                            NGAYGD = dataModel.CALLTIME,
                                            TransactionType = ProductConfigTypeEnum.IntlTelephone
                                        };
                                        TransactionStaging.NAM = invoiceDate.Year.ToString();
                                        TransactionStaging.THANG = invoiceDate.Date.Add(new TimeSpan(0, 0, 0));
                                    }
                                    // Counted only after one of the three branches completes
                                    // without throwing.
                                    count++;
                                    break;
                                }
                            case ("99"):
                                {
                                    // Trailer total: sixteen digits, then a one-digit decimal
                                    // count, then a sign character. Example: 0000000000123456, 2
                                    // and - give 123456 / 10^2 * -1 = -1234.56; a blank sign trims
                                    // to empty, making the factor 1.
                                    var _amount = Convert.ToDouble(SubstringTrim(data, 4, 16));
                                    _amount = (_amount / (Math.Pow(10, Convert.ToDouble(SubstringTrim(data, 20, 1))))) * Convert.ToDouble(SubstringTrim(data, 21, 1) + "1");
                                    // A later 99 line overwrites an earlier one, so the last
                                    // trailer wins.
                                    billingPeriodPatch.AMOUNT = _amount;
                                    break;
                                }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The placeholder keeps the raw line in Description and the default values
                        // for every parsed field.
                        var transaction = new TransactionVizadaModel();
                        var transactionId = Guid.NewGuid();
                        transaction.TransactionVizadaType = TransactionVizadaType.CallEvent;
                        transaction.BillingPeriodId = billingPeriodId;
                        transaction.TransactionId = transactionId;
                        transaction.Id = transactionId;
                        transaction.FilePath = filePath;
                        transaction.Description = data;
                        transaction.Row = line + 1;
                        transaction.IsSkipped = false;
                        listDataInsert.Add(transaction);

                        var TransactionStaging = new TransactionStagingEntity()
                        {
                            Id = transactionId,
                            TransactionId = transactionId,
                            IsSkipped = false,
                            BillingPeriodId = transaction.BillingPeriodId,
                            CHIPHI = transaction.TAXTOT,
                            NGAYGD = transaction.CALLTIME,
                            MSGREF = transaction.MERENU,
                            BITNUM = transaction.BITNUM,
                            UNIT = transaction.UNIT,
                            FROM_IMN = transaction.CALSIG,
                            TO_IMN = transaction.NAMDES,
                            SOURCE = transaction.NAMORG,
                            DES = transaction.NAMDES,
                            LES = "VIZADA",
                            AREA = transaction.CNTRYCD,
                            TransactionType = ProductConfigTypeEnum.IntlTelephone,
                        };

                        billingPeriodPatch.AMOUNT_CALCULATE += (double)transaction.TAXTOT;
                        TransactionStaging.NAM = invoiceDate.Year.ToString();
                        TransactionStaging.THANG = invoiceDate.Date.Add(new TimeSpan(0, 0, 0));
                        // ExceptionDetails keeps the message and the raw line, while the short
                        // Exception text is what goes into ExceptionList.
                        TransactionStaging.Exception = "Lỗi định dạng";
                        TransactionStaging.ExceptionDetails = $"{ex.Message}. \n Chi tiết: {data}";
                        // The list entry uses the zero-based line counter, while Row above stores
                        // line + 1.
                        billingPeriodPatch.ExceptionList.Add($"Dòng #{line}: {TransactionStaging.Exception}");

                        listDataTransactionInsert.Add(TransactionStaging);

                        // The placeholder adds to both lists but not to count, so error rows wait
                        // for the next 500-row flush or the final save.
                        Serilog.Log.Error($"Dòng #{line}: {ex.Message}");
                    }

                    // Flushes both lists after every 500 counted rows, then resets them so memory
                    // stays bounded for large files.
                    if (count >= 500)
                    {
                        await _repository.SaveAsync(applicationId, listDataInsert, actorId, false);
                        await _repositoryTransactionStaging.SaveAsync(applicationId, listDataTransactionInsert, actorId);
                        listDataInsert.Clear();
                        listDataTransactionInsert.Clear();
                        count = 0;
                    }

                    line++;
                }
                // Saves what is left; the check looks only at listDataInsert, and the staging list
                // is saved alongside it.
                if (listDataInsert.Count > 0)
                {
                    await _repository.SaveAsync(applicationId, listDataInsert, actorId, false);
                    await _repositoryTransactionStaging.SaveAsync(applicationId, listDataTransactionInsert, actorId);
                }
            }

            // ExceptionList is stored as a JSON array string; per-line errors do not change the
            // success status set next.
            billingPeriodPatch.Exception = Newtonsoft.Json.JsonConvert.SerializeObject(billingPeriodPatch.ExceptionList);
            billingPeriodPatch.Status = BillingPeriodStatusEnum.ProcessingSuccess;

            return billingPeriodPatch;
        }

        /// <summary>
        /// Reads only the first two lines: 00 gives CDAAIC, CREATN, REFEREN and RECLEN, and 01
        /// gives CDAAIC2 and the currency and period fields. Field errors are collected in
        /// ExceptionList while the status stays Processing; only a failure opening or reading the
        /// file returns ProcessingError.
        /// </summary>
        public virtual async Task<GALREVAN.ZalroLio.Models.BillingPeriodPatchModel> ProcessTransactionHeader(System.Guid applicationId, System.Guid actorId, System.Guid billingPeriodId, System.String filePath, System.Boolean full)
        {
            var billingPeriodPatch = new BillingPeriodPatchVizadaModel()
            {
                ProcessedDate = DateTime.UtcNow,
                Status = BillingPeriodStatusEnum.Processing,
                ExceptionList = new List<string>()
            };

            try
            {
                Console.WriteLine("filePath Vizada: " + filePath);
                using var textReader = new StreamReader(filePath);
                var header = await textReader.ReadLineAsync();
                // The length check ensures every slice below fits, since the last field ends at
                // character 39.
                if (!string.IsNullOrEmpty(header) && header.Length >= 39 && header.StartsWith("00"))
                {
                    try
                    {
                        billingPeriodPatch.CDAAIC = SubstringTrim(header, 2, 8);
                        // CREATN is six characters in yyMMdd, for example 240315 becomes 15 March
                        // 2024.
                        billingPeriodPatch.CREATN = GetDataDate(SubstringTrim(header, 10, 6), nameof(billingPeriodPatch.CREATN), "yyMMdd");
                        billingPeriodPatch.REFEREN = SubstringTrim(header, 16, 20);
                        // A non-numeric RECLEN throws and is caught below, leaving the fields set
                        // before it in place.
                        billingPeriodPatch.RECLEN = int.Parse(SubstringTrim(header, 36, 3), CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        billingPeriodPatch.ExceptionList.Add("Dòng #1: " + ex.Message);
                    }
                }
                else if (!string.IsNullOrEmpty(header))
                {
                    billingPeriodPatch.ExceptionList.Add("Dòng #1: Lỗi định dạng.");
                }

                var header2 = await textReader.ReadLineAsync();
                // Requires 78 characters, the end of CDSUPP at offset 77.
                if (!string.IsNullOrEmpty(header2) && header2.Length >= 78 && header2.StartsWith("01"))
                {
                    try
                    {
                        billingPeriodPatch.CDAAIC2 = SubstringTrim(header2, 2, 8);
                        billingPeriodPatch.CDDIRE = SubstringTrim(header2, 10, 1);
                        billingPeriodPatch.NATADM = SubstringTrim(header2, 11, 50);
                        billingPeriodPatch.CDCURR = SubstringTrim(header2, 61, 3);
                        billingPeriodPatch.RATCON = SubstringTrim(header2, 64, 8);
                        billingPeriodPatch.DECIMN = SubstringTrim(header2, 72, 1);
                        billingPeriodPatch.YEAMON = SubstringTrim(header2, 73, 4);
                        billingPeriodPatch.CDSUPP = SubstringTrim(header2, 77, 1);
                    }
                    catch (Exception ex)
                    {
                        billingPeriodPatch.ExceptionList.Add("Dòng #2: " + ex.Message);
                    }
                }
                else if (!string.IsNullOrEmpty(header2))
                {
                    billingPeriodPatch.ExceptionList.Add("Dòng #2: Lỗi định dạng.");
                }

                billingPeriodPatch.InvoiceDate = billingPeriodPatch.CREATN;
            }
            catch (Exception ex)
            {
                // Returns a plain BillingPeriodPatchModel without Code or metadata, unlike the
                // success path.
                return new BillingPeriodPatchModel()
                {
                    ProcessedDate = DateTime.UtcNow,
                    Status = BillingPeriodStatusEnum.ProcessingError,
                    Exception = ex.Message,
                    ExceptionList = new() { ex.Message },
                };
            }

            // Joins both header codes, the period and the creation date, for example ABC, DEF,
            // 2403 and 15 March 2024 give ABCDEF 2403-15/03/2024; the slash follows the current
            // culture's date separator.
            billingPeriodPatch.Code = $"{billingPeriodPatch.CDAAIC}{billingPeriodPatch.CDAAIC2} {billingPeriodPatch.YEAMON}-{billingPeriodPatch.CREATN:dd/MM/yyyy}";
            // Joined with newlines here, unlike the JSON array that ProcessTransaction writes into
            // Exception.
            billingPeriodPatch.Exception = string.Join("\n", billingPeriodPatch.ExceptionList);
            // Each header field becomes a name and value pair with a fresh Guid; CREATN uses
            // round-trip format O, and a null CREATN stays null.
            List<MetadataValue> metadata = new()
            {
                new MetadataValue (Guid.NewGuid(), nameof(billingPeriodPatch.CDAAIC), billingPeriodPatch.CDAAIC),
                new MetadataValue (Guid.NewGuid(), nameof(billingPeriodPatch.CDDIRE), billingPeriodPatch.CDDIRE),
                new MetadataValue (Guid.NewGuid(), nameof(billingPeriodPatch.NATADM), billingPeriodPatch.NATADM),
                new MetadataValue (Guid.NewGuid(), nameof(billingPeriodPatch.CDCURR), billingPeriodPatch.CDCURR),
                new MetadataValue (Guid.NewGuid(), nameof(billingPeriodPatch.RATCON), billingPeriodPatch.RATCON),
                new MetadataValue (Guid.NewGuid(), nameof(billingPeriodPatch.DECIMN), billingPeriodPatch.DECIMN),
                new MetadataValue (Guid.NewGuid(), nameof(billingPeriodPatch.YEAMON), billingPeriodPatch.YEAMON),
                new MetadataValue (Guid.NewGuid(), nameof(billingPeriodPatch.CDSUPP), billingPeriodPatch.CDSUPP),
                new MetadataValue (Guid.NewGuid(), nameof(billingPeriodPatch.REFEREN), billingPeriodPatch.REFEREN),
                new MetadataValue (Guid.NewGuid(), nameof(billingPeriodPatch.CDAAIC2), billingPeriodPatch.CDAAIC2),
                new MetadataValue (Guid.NewGuid(), nameof(billingPeriodPatch.RECLEN), billingPeriodPatch.RECLEN.ToString()),
                new MetadataValue (Guid.NewGuid(), nameof(billingPeriodPatch.CREATN), billingPeriodPatch.CREATN?.ToString("O")),
            };
            billingPeriodPatch.MetadataContent = Newtonsoft.Json.JsonConvert.SerializeObject(metadata);

            return billingPeriodPatch;
        }

        /// <summary>
        /// The repository performs the mapping for the whole billing period; the service adds no
        /// logic.
        /// </summary>
        public virtual async Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId)
        {
            await _repository.MapTransactionAsync(applicationId, billingPeriodId);
        }

        /// <summary>
        /// Passes straight to the repository, scoped to one billing period.
        /// </summary>
        public virtual async Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId)
        {

            await _repository.DeleteOldTransactionAsync(applicationId, billingPeriodId);
        }

        /// <summary>
        /// Overload for several billing periods at once.
        /// </summary>
        public virtual async Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodIds)
        {
            await _repository.DeleteOldTransactionAsync(applicationId, billingPeriodIds);
        }

        #endregion Process Transaction
    }
}
