/*
 * Wraps the InmC transaction repository for paging, lookup, save, patch and delete, converting
 * between entity and model types with AutoMapperUtils. It also imports an Excel billing file into
 * two stores. ProcessTransaction reads the first worksheet from row 2 onward and skips blank or
 * filtered rows. For each remaining row it builds a TransactionInmCModel and a matching
 * TransactionStagingEntity that share one new Guid, then writes both lists through the two
 * repositories in batches. Row problems are gathered as messages in the returned
 * BillingPeriodPatchModel instead of stopping the import, and the mapping and cleanup of billing
 * periods are handed straight to the repository.
 */
using Newtonsoft.Json;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syncfusion.XlsIO;
using System.IO;
using GALREVAN.ZalroLio.Business.Transaction;

namespace GALREVAN.ZalroLio.Business.TransactionInmC;

/// <summary>
/// Aside from ProcessTransaction and its parsing helpers, every member awaits one repository call
/// and, where a result comes back, maps it to model form.
/// </summary>
public class TransactionInmCServices : ITransactionInmCServices
{
    private readonly ITransactionInmCRepository _repository;
    /// <summary>
    /// This second repository receives the staging rows built beside each InmC row during the Excel
    /// import.
    /// </summary>
    private readonly GALREVAN.ZalroLio.Business.Transaction.ITransactionStagingRepository _repositStaging;
    public TransactionInmCServices
    (
        ITransactionInmCRepository repository,
        Transaction.ITransactionStagingRepository repositStaging
    )
    {
        _repository = repository;
        _repositStaging = repositStaging;
    }

    /// <summary>
    /// Both page-details queries return repository results as they are, with no entity-to-model
    /// mapping.
    /// </summary>
    public virtual async Task<Pagination<TransactionInmCModel>> GetPageDetailsAsync
    (
        Guid applicationId,
        TransactionInmCQueryModel model
    )
    {
        return await _repository.GetPageDetailsAsync(applicationId, model);
    }
    public virtual async Task<Pagination<TransactionInmCModel>> GetPageDetailsStagingAsync
    (
        Guid applicationId,
        TransactionInmCQueryModel model
    )
    {
        return await _repository.GetPageDetailsStagingAsync(applicationId, model);
    }
    public virtual async Task<Pagination<TransactionInmCModel>> GetPageAsync
    (
        Guid applicationId,
        TransactionInmCQueryModel model
    )
    {
        var entities = await _repository.GetPageAsync(applicationId, model);
        return AutoMapperUtils.AutoMap<TransactionInmCEntity, TransactionInmCModel>(entities);
    }

    public virtual async Task<TransactionInmCModel> FindAsync
    (
         Guid applicationId,
         Guid id
    )
    {
        var entity = await _repository.FindAsync(applicationId, id);
        return AutoMapperUtils.AutoMap<TransactionInmCEntity, TransactionInmCModel>(entity);
    }

    public virtual async Task<TransactionInmCModel> SaveAsync
    (
        Guid applicationId,
        TransactionInmCModel model,
        Guid actorId
    )
    {
        var entity = AutoMapperUtils.AutoMap<TransactionInmCModel, TransactionInmCEntity>(model);
        var result = await _repository.SaveAsync
        (
            applicationId,
            entity,
            actorId
        );

        return AutoMapperUtils.AutoMap<TransactionInmCEntity, TransactionInmCModel>(result);
    }

    public virtual async Task<IEnumerable<TransactionInmCModel>> SaveAsync
    (
        Guid applicationId,
        IEnumerable<TransactionInmCModel> models,
        Guid actorId
    )
    {
        // The models are materialised with ToList once before mapping, so a lazy sequence is not
        // enumerated again.
        var entities = AutoMapperUtils.AutoMap<TransactionInmCModel, TransactionInmCEntity>(models.ToList());
        var result = await _repository.SaveAsync
        (
            applicationId,
            entities,
            actorId
        );
        return AutoMapperUtils.AutoMap<TransactionInmCEntity, TransactionInmCModel>(result.ToList());
    }

    /// <summary>
    /// The patch model goes to the repository unmapped, and only the returned entity is converted
    /// back to a model.
    /// </summary>
    public virtual async Task<TransactionInmCModel> PatchUpdateAsync
    (
        Guid applicationId,
        TransactionInmCPatchModel model,
        Guid actorId
    )
    {
        var result = await _repository.PatchUpdateAsync
        (
            applicationId,
            model,
            actorId
        );

        return AutoMapperUtils.AutoMap<TransactionInmCEntity, TransactionInmCModel>(result);
    }

    public virtual async Task<IEnumerable<TransactionInmCModel>> PatchUpdateAsync
    (
        Guid applicationId,
        IEnumerable<TransactionInmCPatchModel> models,
        Guid actorId
    )
    {
        var result = await _repository.PatchUpdateAsync
        (
            applicationId,
            models,
            actorId
        );

        return AutoMapperUtils.AutoMap<TransactionInmCEntity, TransactionInmCModel>(result.ToList());
    }

    public virtual async Task<TransactionInmCModel> DeleteAsync
    (
        Guid applicationId,
        Guid id
    )
    {
        var result = await _repository.DeleteAsync
        (
            applicationId,
            id
        );

        return AutoMapperUtils.AutoMap<TransactionInmCEntity, TransactionInmCModel>(result);
    }

    public virtual async Task<IEnumerable<TransactionInmCModel>> DeleteAsync
    (
        Guid applicationId,
        IEnumerable<Guid> ids
    )
    {
        var result = await _repository.DeleteAsync
        (
            applicationId,
            ids
        );

        return AutoMapperUtils.AutoMap<TransactionInmCEntity, TransactionInmCModel>(result.ToList());
    }

    /// <summary>
    /// Converts a cell's text with Convert.ToDecimal under the current culture. Any failure, such
    /// as "abc", gives 0, so a bad number cannot be told apart from a real zero.
    /// </summary>
    private decimal GetDataDecimal(string s, string filedName)
    {
        try
        {
            return Convert.ToDecimal(s);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, and anything else is trimmed. The import relies
    /// on this null to detect and skip empty rows.
    /// </summary>
    private string GetDataString(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }
        return s.Trim();
    }

    /// <summary>
    /// Parses with DateTime.TryParse under the current culture and returns null when the text
    /// cannot be read as a date.
    /// </summary>
    private DateTime? GetDataDate(string s, string filedName, string formart)
    {
        try
        {
            if (DateTime.TryParse(s, out DateTime date))
                return date;
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public virtual async Task<BillingPeriodPatchModel> ProcessTransaction
    (
        Guid applicationId,
        Guid actorId,
        Guid billingPeriodId,
        string filePath,
        DateTime invoiceDate
    )
    {
        // The status is set to Processed and the time to now before any row is read, so both hold
        // even when rows fail.
        BillingPeriodPatchModel billingPeriodPatch = new BillingPeriodPatchModel
        {
            ProcessedDate = DateTime.UtcNow,
            Status = BillingPeriodStatusEnum.Processed,
        };
        billingPeriodPatch.ExceptionList = new List<string>();
        // ExcelEngine is disposed by the using block, and the file stream is disposed
        // asynchronously inside it.
        using (ExcelEngine excelEngine = new ExcelEngine())
        {
            IApplication application = excelEngine.Excel;
            application.DefaultVersion = ExcelVersion.Xlsx;

            Console.WriteLine("filePath InmC: " + filePath);
            await using (var fileStream = new BufferedStream(new FileStream(filePath, FileMode.Open, FileAccess.Read)))
            {
                IWorkbook workbook = application.Workbooks.Open(fileStream);
                IWorksheet worksheet = workbook.Worksheets[0];
                IRange range = worksheet.UsedRange;

                // The row count comes from the used range's length, and the loop compares it
                // against absolute row numbers starting at 2. Row 1 is never read.
                var rowCount = range.Rows.Length;
                // The buffers start at no more than 500 slots, matching the flush threshold used
                // below.
                List<TransactionInmCModel> listDataInsert = new List<TransactionInmCModel>(Math.Min(500, rowCount));
                List<TransactionStagingEntity> listDataTransactionInsert = new List<TransactionStagingEntity>(Math.Min(500, rowCount));
                var inMemCount = 0;

                var row = 2;
                while (row <= rowCount)
                {
                    // The flush runs at the top of the loop, so 500 buffered rows are written
                    // before the 501st is read. Both repositories are saved, then both lists and
                    // the counter are reset together.
                    if (inMemCount >= 500)
                    {
                        await _repository.SaveAsync(applicationId, listDataInsert, actorId);
                        await _repositStaging.SaveAsync(applicationId, listDataTransactionInsert, actorId);
                        listDataInsert.Clear();
                        listDataTransactionInsert.Clear();
                        inMemCount = 0;
                    }

                    // A row whose first cell is blank is skipped outright. It adds no message and
                    // does not count toward the batch.
                    if (string.IsNullOrWhiteSpace(GetDataString(worksheet[row, 1].Value)))
                    {
                        row++;
                        continue;
                    }

                    try
                    {
                        // One Guid serves as both Id and TransactionId for the InmC model and its
                        // staging row, which ties the two records together.
                        var id = Guid.NewGuid();
                        var Name = $"Dòng:{row}";
                        var Service = GetDataString(worksheet[row, 1].Value);
                        var Direction = GetDataString(worksheet[row, 2].Value);
                        var MsgRef = GetDataString(worksheet[row, 3].Value);
                        // Rows whose MsgRef is "0", or whose service (compared in upper case) is a
                        // status request, SAFETYNET or starts with DISTRESS, are dropped without
                        // any message. Service cannot be null at this point because blank first
                        // cells were skipped above.
                        if (MsgRef == "0" ||
                            Service.ToUpper() == "MSG. STATUS REQ." ||
                            Service.ToUpper() == "SAFETYNET" ||
                            Service.ToUpper().StartsWith("DISTRESS"))
                        {
                            row++;
                            continue;
                        }
                        TransactionInmCModel entity = new TransactionInmCModel
                        {
                            FilePath = filePath,
                            Row = row,
                            BillingPeriodId = billingPeriodId,
                            Id = id,
                            TransactionId = id,
                            Name = Name,
                            Service = Service,
                            Direction = Direction,
                            MsgRef = MsgRef,
                            IMoStart = GetDataDate(worksheet[row, 4].Value, "IMoStart", ""),
                            IFixStart = GetDataDate(worksheet[row, 5].Value, "IFixStart", ""),
                            OMoStart = GetDataDate(worksheet[row, 6].Value, "OMoStart", ""),
                            OMES = GetDataString(worksheet[row, 7].Value),
                            OFixCallNo = GetDataString(worksheet[row, 8].Value),
                            DestZone = GetDataString(worksheet[row, 9].Value),
                            DestCountry = GetDataString(worksheet[row, 10].Value),
                            Std = GetDataString(worksheet[row, 11].Value),
                            SChgMsg = GetDataDecimal(worksheet[row, 12].Value, "SChgMsg"),
                            SChgUnits = GetDataDecimal(worksheet[row, 13].Value, "SChgUnits"),
                            SChgUnit = GetDataDecimal(worksheet[row, 14].Value, "SChgUnit"),
                            Network = GetDataString(worksheet[row, 15].Value),
                            Origin = GetDataString(worksheet[row, 16].Value),
                            BillCateg = GetDataString(worksheet[row, 17].Value),
                            BillEntity = GetDataString(worksheet[row, 18].Value),
                            Destinaion = GetDataString(worksheet[row, 19].Value),
                        };

                        listDataInsert.Add(entity);

                        inMemCount++;

                        var billCateg = entity.BillCateg ?? "";
                        var billEntity = entity.BillEntity ?? "";
                        var origin = entity.Origin ?? "";
                        var schgUnit = entity.SChgUnit;
                        var schgMsg = entity.SChgMsg;
                        // Picks the transaction time from the direction. Shore-to-ship uses
                        // IFixStart and ship-to-shore uses IMoStart. Any other value, including a
                        // null direction (which ?. turns into null), falls to OMoStart.
                        DateTime? time = Direction?.ToUpper() switch
                        {
                            "4 - SHORE-SHIP" => entity.IFixStart,
                            "5 - SHIP-SHORE" => entity.IMoStart,
                            _ => entity.OMoStart
                        };

                        // A row counts as isMMSC only when the bill category is AA/ISP and the
                        // bill entity is one of four listed codes. In that case FROM_IMN takes the
                        // origin instead of the bill entity.
                        var isMMSC = billCateg.ToUpper() == "AA/ISP" && (billEntity.ToUpper() == "8279" || billEntity.ToUpper() == "ZZA1" || billEntity.ToUpper() == "VT01" || billEntity.ToUpper() == "VT02");
                        var SDT = isMMSC ? origin : billEntity;

                        // When the unit is 256, the charge is divided by 256, nudged by 0.00000005
                        // and rounded to a whole number away from zero. For example, 640 gives
                        // 2.5, which rounds to 3, while 512 gives exactly 2. Any other unit keeps
                        // the charge unchanged.
                        var money = schgUnit == 256 ? Math.Round(schgMsg / 256 + 0.00000005m, 0, MidpointRounding.AwayFromZero) : schgMsg;
                        // Most staging fields are fixed defaults. NAM holds the invoice year as
                        // text and THANG holds the invoice date with its time removed.
                        var modelTransactionStaging = new TransactionStagingEntity
                        {
                            Id = id,
                            TransactionId = id,
                            IsSkipped = false,
                            BillingPeriodId = billingPeriodId,
                            Name = Name,
                            Description = "",
                            LES = "230",
                            DONGIAVATBOSUNG = 0,
                            CONLAI = 0,
                            VAT = 0,
                            THUEVAT = 0,
                            SOLUONG = 1,
                            BITNUM = money,
                            GIAMTRU = 0,
                            HESO = 1,
                            HASVAT = false,
                            UNIT = "NONE",
                            DONVI = "NONE",
                            DVTINH = "NONE",
                            DVCP = "",
                            MUA = "0",
                            TO_IMN = "",
                            SOURCE = "",
                            DES = entity.Destinaion,
                            FROM_IMN = SDT,
                            XD_KH = origin,
                            TransactionType = ProductConfigTypeEnum.ISM,
                            NGAYGD = time,
                            NAM = "" + invoiceDate.Year,
                            THANG = invoiceDate.Date,
                            MSGREF = MsgRef
                        };

                        // A unit other than 1 or 256 does not stop the row. The staging record is
                        // still saved, but it is flagged with exception fields and a message is
                        // added to the period's list.
                        if (schgUnit != 1 && schgUnit != 256)
                        {
                            billingPeriodPatch.ExceptionList.Add($"Dòng #{row}: Thông tin CHGUNIT không hợp lệ");
                            modelTransactionStaging.Exception = "Lỗi định dạng";
                            modelTransactionStaging.ExceptionDetails = "Thông tin CHGUNIT không hợp lệ. \n Chi tiết: ";
                        }

                        listDataTransactionInsert.Add(modelTransactionStaging);
                    }
                    catch (Exception ex)
                    {
                        billingPeriodPatch.ExceptionList.Add($"Dòng #{row}: {ex.Message}");
                    }
                    row++;
                }

                // The final partial batch is written only if at least one model is still buffered.
                // Both repositories are saved in the same order as the in-loop flush.
                if (listDataInsert.Count > 0)
                {
                    await _repository.SaveAsync(applicationId, listDataInsert, actorId);
                    await _repositStaging.SaveAsync(applicationId, listDataTransactionInsert, actorId);
                }

                // The collected messages are also stored as a JSON array string on the patch
                // model. An import with no problems yields an empty array.
                billingPeriodPatch.Exception = JsonConvert.SerializeObject(billingPeriodPatch.ExceptionList);
                workbook.Close();
                return billingPeriodPatch;
            }
        }
    }
    /// <summary>
    /// The repository links the imported rows of one billing period, using the invoice date.
    /// </summary>
    public virtual async Task MapTransactionAsync
    (
        Guid applicationId,
        Guid billingPeriodId,
        DateTime invoiceDate
    )
    {
        await _repository.MapTransactionAsync(applicationId, billingPeriodId, invoiceDate);
    }

    public virtual async Task DeleteOldTransactionAsync
    (
        Guid applicationId,
        Guid billingPeriodId
    )
    {
        await _repository.DeleteOldTransactionAsync(applicationId, billingPeriodId);
    }

    /// <summary>
    /// Performs the same cleanup as the single-id overload, applied to several billing periods in
    /// one repository call.
    /// </summary>
    public virtual async Task DeleteOldTransactionAsync
    (
        Guid applicationId,
        IEnumerable<Guid> billingPeriodIds
    )
    {
        await _repository.DeleteOldTransactionAsync(applicationId, billingPeriodIds);
    }
}
