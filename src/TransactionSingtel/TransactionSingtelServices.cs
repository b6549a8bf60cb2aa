/*
 * Imports a spreadsheet of call and usage records for a billing period and stores each row twice:
 * once as a detail record and once as a general transaction record with the same id.
 * ProcessTransaction reads the first worksheet from row 2 onward and parses each column through
 * the GetData helpers. It saves both record kinds in batches through the two repositories, and a
 * row that fails to parse is still stored as a placeholder that carries the error. The returned
 * billing-period patch moves the period to the transaction stage and lists the errors for each
 * row. The other methods map between models and entities and pass each call to the detail
 * repository.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using Syncfusion.XlsIO;

namespace GALREVAN.ZalroLio.Business.TransactionSingtel;

public class TransactionSingtelServices : ITransactionSingtelServices
{
    /// <summary>
    /// Repository for the detail rows; every method in this class except ProcessTransaction's
    /// second save goes through it.
    /// </summary>
    private readonly ITransactionSingtelRepository _repository;
    /// <summary>
    /// Receives the general transaction records that ProcessTransaction builds next to each detail
    /// row.
    /// </summary>
    private readonly ZalroLio.Business.Transaction.ITransactionRepository _repositoryTransaction;
    private readonly FileManagementService.Business.INodeBaseService _nodeBaseService;

    public TransactionSingtelServices(
        ITransactionSingtelRepository repository,
        ZalroLio.Business.Transaction.ITransactionRepository repositoryTransaction,
        ZalroLio.Business.ProductConfig.IProductConfigRepository productConfigRepository,
        FileManagementService.Business.INodeBaseService nodeBaseService)
    {
        // The product-config repository argument is accepted but not stored, so nothing in this
        // class reads it.
        _repository = repository;
        _repositoryTransaction = repositoryTransaction;
        _nodeBaseService = nodeBaseService;
    }

    #region TransactionSingtel

    public virtual async Task<Pagination<TransactionSingtelModel>> GetPageDetailsAsync(Guid applicationId, TransactionSingtelQueryModel model)
    {
        return await _repository.GetPageDetailsAsync(applicationId, model);
    }

    public virtual async Task<Pagination<TransactionSingtelModel>> GetPageAsync(Guid applicationId, TransactionSingtelQueryModel model)
    {
        // The repository returns entities, and AutoMap converts the page into the model type the
        // caller sees.
        var result = await _repository.GetPageAsync(applicationId, model);
        return result.AutoMap<TransactionSingtelEntity, TransactionSingtelModel>();
    }

    public virtual async Task<TransactionSingtelModel> FindAsync(Guid applicationId, Guid id)
    {
        var result = await _repository.FindAsync(applicationId, id);
        return result.AutoMap<TransactionSingtelEntity, TransactionSingtelModel>();
    }

    public virtual async Task<TransactionSingtelModel> SaveAsync(Guid applicationId, TransactionSingtelModel model, Guid actorId)
    {
        // The model is mapped to an entity before the save and the saved entity is mapped back, so
        // the result shows what the repository actually stored.
        var entity = model.AutoMap<TransactionSingtelModel, TransactionSingtelEntity>();
        var result = await _repository.SaveAsync(applicationId, entity, actorId);
        return result.AutoMap<TransactionSingtelEntity, TransactionSingtelModel>();
    }

    public virtual async Task<IEnumerable<TransactionSingtelModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionSingtelModel> models, Guid actorId)
    {
        // ToList materialises the sequence once before mapping, so a lazy input is not enumerated
        // more than once.
        var entities = models.ToList().AutoMap<TransactionSingtelModel, TransactionSingtelEntity>();
        var result = await _repository.SaveAsync(applicationId, entities, actorId);
        return result.ToList().AutoMap<TransactionSingtelEntity, TransactionSingtelModel>();
    }

    public virtual async Task<TransactionSingtelModel> PatchUpdateAsync(Guid applicationId, TransactionSingtelPatchModel model, Guid actorId)
    {
        // The patch model goes to the repository unmapped; only the updated entity that comes back
        // is converted.
        var result = await _repository.PatchUpdateAsync(applicationId, model, actorId);
        return result.AutoMap<TransactionSingtelEntity, TransactionSingtelModel>();
    }

    public virtual async Task<IEnumerable<TransactionSingtelModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionSingtelPatchModel> models, Guid actorId)
    {
        var result = await _repository.PatchUpdateAsync(applicationId, models, actorId);
        return result.ToList().AutoMap<TransactionSingtelEntity, TransactionSingtelModel>();
    }

    public virtual async Task<TransactionSingtelModel> DeleteAsync(Guid applicationId, Guid id)
    {
        // The deleted entity is mapped and returned, so the caller gets the record as it was when
        // it was removed.
        var result = await _repository.DeleteAsync(applicationId, id);
        return result.AutoMap<TransactionSingtelEntity, TransactionSingtelModel>();
    }

    public virtual async Task<IEnumerable<TransactionSingtelModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
    {
        var result = await _repository.DeleteAsync(applicationId, ids);
        return result.ToList().AutoMap<TransactionSingtelEntity, TransactionSingtelModel>();
    }

    private decimal GetDataDecimal(string s, string filedName)
    {
        try
        {
            // An empty or whitespace-only cell counts as 0 rather than an error, so a missing
            // charge column does not fail the row.
            if (string.IsNullOrWhiteSpace(s))
            {
                return 0;
            }

            // Convert.ToDecimal uses the current culture, so "1,5" and "1.5" can parse differently
            // depending on the server's settings.
            return Convert.ToDecimal(s);
        }
        catch (Exception ex)
        {
            // Wraps any conversion failure in a formatting-error message that names the field and
            // the raw value; ProcessTransaction's row handler catches it.
            throw new Exception($"Lỗi chuyển đổi định dạng {filedName} với giá trị {s}  :{ex.Message}");
        }
    }

    private int GetDataInt(string s, string filedName)
    {
        try
        {
            // Unlike the decimal helper there is no blank check: an empty string throws a
            // FormatException, and "12.5" also throws, so the whole row becomes a placeholder.
            return Convert.ToInt32(s);
        }
        catch (Exception ex)
        {
            throw new Exception($"Lỗi chuyển đổi định dạng {filedName} với giá trị {s}  :{ex.Message}");
        }
    }

    private string? GetDataString(string? s)
    {
        // Whitespace-only text becomes null instead of an empty string, and other text is trimmed,
        // so "  abc " is stored as "abc".
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        return s.Trim();
    }

    private DateTime GetDataDate(string s, string filedName, string formart)
    {
        try
        {
            // First tries the exact format with the invariant culture; with "yyyyMMdd" only an
            // eight-digit year-month-day string matches.
            return DateTime.ParseExact(s, formart, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            // If the exact parse fails, a general parse in the current culture is tried, so cells
            // already shown as ordinary dates are still accepted.
            if(DateTime.TryParse(s, out DateTime dataResult))
            {
                return dataResult;
            }

            // The message reports the exact-format failure, not the fallback's, because the
            // fallback gives no exception text.
            throw new Exception($"Lỗi chuyển đổi định dạng {filedName} với giá trị {s}  :{ex.Message}");
        }
    }

    public virtual async Task<BillingPeriodPatchModel> ProcessTransaction(
        Guid applicationId,
        Guid actorId,
        Guid billingPeriodId,
        string filePath,
        DateTime invoiceDate)
    {
        // The patch starts in the transaction status with an empty error list; the rows that fail
        // to parse fill that list below.
        var billingPeriodPatch = new BillingPeriodPatchModel()
        {
            ProcessedDate = DateTime.UtcNow,
            Status = BillingPeriodStatusEnum.Transaction,
            ExceptionList = new()
        };

        // Two lists that grow in step: each detail row is paired with one transaction record
        // sharing the same id, and they are flushed together.
        var listDataInsert = new List<TransactionSingtelModel>(500);
        var listDataTransactionInsert = new List<TransactionModel>(500);
        using (ExcelEngine excelEngine = new ExcelEngine())
        {
            IApplication application = excelEngine.Excel;
            // Sets the default version of the workbook engine to Xlsx.
            application.DefaultVersion = ExcelVersion.Xlsx;
            Console.WriteLine("filePath Singtel: "+ filePath);
            await using (var memoryStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // Open the file as a stream
                IWorkbook workbook = application.Workbooks.Open(memoryStream);
                IWorksheet worksheet = workbook.Worksheets[0];
                // UsedRange.LastRow bounds the loop to rows that hold data.
                var rowCount = worksheet.UsedRange.LastRow;
                int count = 0;
                // Row 1 is treated as a header, so reading starts at row 2.
                for (int row = 2; row <= rowCount; row++)
                {
                    // A row whose first column is blank is skipped entirely: it is not saved and
                    // does not count as an error.
                    if (!string.IsNullOrWhiteSpace(worksheet[row, 1].Value))
                    {
                        try
                        {
                            // One new Guid serves as Id and TransactionId on both records, which
                            // ties the detail row to its transaction record.
                            var rowId = Guid.NewGuid();
                            var dataInsert = new TransactionSingtelModel()
                            {
                                FilePath = filePath,
                                Row = row,
                                BillingPeriodId = billingPeriodId,
                                Id = rowId,
                                TransactionId = rowId,
                                CDKIND = GetDataString(worksheet[row, 1].Value),
                                CALLDIR = GetDataString(worksheet[row, 2].Value),
                                SVCMAIN = GetDataString(worksheet[row, 3].Value),
                                SVCSUB = GetDataString(worksheet[row, 4].Value),
                                ORIGTECH = GetDataString(worksheet[row, 5].Value),
                                DESTECH = GetDataString(worksheet[row, 6].Value),
                                Year = GetDataInt(worksheet[row, 7].Value, "Year"),
                                Month = GetDataInt(worksheet[row, 8].Value, "Month"),
                                MobileName = GetDataString(worksheet[row, 9].Value),
                                IMN = GetDataString(worksheet[row, 10].Value),
                                Service = GetDataString(worksheet[row, 11].Value),
                                UIC = GetDataString(worksheet[row, 12].Value),
                                CallDate = GetDataDate(worksheet[row, 13].Value, "CallDate", "yyyyMMdd"),
                                AccountNo = GetDataString(worksheet[row, 14].Value),
                                DestRegion = GetDataString(worksheet[row, 15].Value),
                                DestNo = GetDataString(worksheet[row, 16].Value),
                                Destination = GetDataString(worksheet[row, 17].Value),
                                Duration = GetDataInt(worksheet[row, 18].Value, "Duration"),
                                Unit = GetDataString(worksheet[row, 19].Value),
                                TimeOn = GetDataString(worksheet[row, 20].Value),
                                TrafficCharge = GetDataDecimal(worksheet[row, 21].Value, "TrafficCharge"),
                                Discount = GetDataDecimal(worksheet[row, 22].Value, "Discount"),
                                OtherCharge = GetDataDecimal(worksheet[row, 23].Value, "OtherCharge"),
                                Amount = GetDataDecimal(worksheet[row, 24].Value, "Amount"),
                                Tier = GetDataString(worksheet[row, 25].Value),
                                Region = GetDataString(worksheet[row, 26].Value),
                                Currency = GetDataString(worksheet[row, 27].Value),
                                RefNo = GetDataString(worksheet[row, 28].Value),
                                MessageFrom = GetDataString(worksheet[row, 29].Value),
                                MessageTo = GetDataString(worksheet[row, 30].Value),
                                MessageCc = GetDataString(worksheet[row, 31].Value),
                                MessageSubject = GetDataString(worksheet[row, 32].Value)
                            };
                            
                            // The row is added only after every column has parsed, so a failure in
                            // any column leaves no half-filled record in the list.
                            listDataInsert.Add(dataInsert);

                            // The transaction record takes cost, quantity, date, area and
                            // reference from the parsed row. The price and tax fields start at
                            // zero and the multiplier at 1, and the record is typed as INTER.
                            listDataTransactionInsert.Add(new TransactionModel()
                            {
                                Id = rowId,
                                TransactionId = rowId,
                                IsSkipped = false,
                                BillingPeriodId = dataInsert.BillingPeriodId,
                                Code = dataInsert.Code,
                                Name = dataInsert.Name,
                                Description = "",
                                LES = "Singtel",
                                AREA = dataInsert.Region,
                                NGAYGD = dataInsert.CallDate,
                                CHIPHI = dataInsert.Amount.GetValueOrDefault(),
                                DONGIA = 0,
                                THANHTIEN = 0,
                                DONGIAVAT = 0,
                                TRUOCTHUE = 0,
                                DONGIAVATBOSUNG = 0,
                                CONLAI = 0,
                                VAT = 0,
                                THUEVAT = 0,
                                SOLUONG = dataInsert.Duration.GetValueOrDefault(),
                                BITNUM = 1,
                                GIAMTRU = 0,
                                HESO = 1,
                                HASVAT = false,
                                MSGREF = dataInsert.RefNo,
                                UNIT = "NONE",
                                DONVI = dataInsert.Unit,
                                DVTINH = "NONE",
                                DVCP = "",
                                LOAITIEN = "VND",
                                MUA = "0",
                                FROM_IMN = dataInsert.IMN,
                                TO_IMN = "",
                                SOURCE = "",
                                DES = "",
                                TransactionType = ProductConfigTypeEnum.INTER,
                                NAM = invoiceDate.Year.ToString(),
                                GroupProductType = "",
                                THANG = invoiceDate.Date.Add(new TimeSpan(0, 0, 0))
                            });

                            // Only rows that parse successfully advance this counter, so a batch
                            // is flushed after 500 good rows and can hold more entries when failed
                            // rows are mixed in.
                            count++;
                        }
                        catch (Exception ex)
                        {
                            // A new id is drawn here because the partly built row from the try
                            // block is discarded, and the placeholder pair must still match each
                            // other.
                            var rowId = Guid.NewGuid();
                            // Placeholder detail row with only the identifying fields, so the
                            // failed spreadsheet row is still recorded against the file and
                            // billing period.
                            var dataInsert = new TransactionSingtelModel()
                            {
                                BillingPeriodId = billingPeriodId,
                                TransactionId = rowId,
                                Id = rowId,
                                FilePath = filePath,
                                Description = "",
                                Row = row,
                                IsSkipped = false,
                            };

                            listDataInsert.Add(dataInsert);
                            // The transaction record carries a short error label and the parser's
                            // message as details, and it is saved with the valid records.
                            var dataTransactionInsert = new TransactionModel()
                            {
                                Id = rowId,
                                TransactionId = rowId,
                                IsSkipped = false,
                                BillingPeriodId = dataInsert.BillingPeriodId,
                                LES = "SINGTEL",
                                TransactionType = ProductConfigTypeEnum.INTER,
                                NAM = invoiceDate.Year.ToString(),
                                THANG = invoiceDate.Date.Add(new TimeSpan(0, 0, 0)),
                                Exception = $"Lỗi định dạng",
                                ExceptionDetails= ex.Message,
                            };
                            // Each error is also added to the patch's list, prefixed with its row
                            // number, so the caller can report it without querying the
                            // transactions.
                            billingPeriodPatch.ExceptionList.Add($"Dòng #{row}: {dataTransactionInsert.Exception}");
                            listDataTransactionInsert.Add(dataTransactionInsert);
                            Serilog.Log.Error($"Dòng #{row}: {ex.Message}");
                        }

                        // Flushes a batch once 500 rows have parsed, which keeps memory bounded on
                        // large sheets.
                        if (count >= 500)
                        {
                            // Detail rows are saved before their transaction records. If either
                            // save throws, the exception leaves the method and earlier batches
                            // stay stored.
                            await _repository.SaveAsync(applicationId, listDataInsert, actorId);
                            await _repositoryTransaction.SaveAsync(applicationId, listDataTransactionInsert, actorId);
                            // The lists are cleared only after both saves finish, so the same
                            // records are not written again in the next batch.
                            listDataInsert.Clear();
                            listDataTransactionInsert.Clear();
                            count = 0;
                        }
                    }
                }

                // Saves whatever is left after the loop; both lists grow together, so checking one
                // count covers both.
                if (listDataInsert.Count > 0)
                {
                    await _repository.SaveAsync(applicationId, listDataInsert, actorId);
                    await _repositoryTransaction.SaveAsync(applicationId, listDataTransactionInsert, actorId);
                }

                // The workbook is closed before the file stream's await using block disposes the
                // stream.
                workbook.Close();
            }
        }

        // The collected errors are serialized to a JSON array in Exception; an import with no
        // failures gives an empty array.
        billingPeriodPatch.Exception = Newtonsoft.Json.JsonConvert.SerializeObject(billingPeriodPatch.ExceptionList);
        return billingPeriodPatch;
    }

    public virtual async Task MapTransactionAsync(
        Guid applicationId,
        Guid billingPeriodId,
        DateTime invoiceDate)
    {
        // Passes the billing period and invoice date straight to the repository, which handles all
        // of the mapping work.
        await _repository.MapTransactionAsync(applicationId, billingPeriodId, invoiceDate);
    }

    public virtual async Task DeleteOldTransactionAsync(
        Guid applicationId,
        Guid billingPeriodId)
    {
        // Overload for a single billing period; the one below takes several ids and also defers to
        // the repository.
        await _repository.DeleteOldTransactionAsync(applicationId, billingPeriodId);
    }

    public virtual async Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodIds)
    {
        await _repository.DeleteOldTransactionAsync(applicationId, billingPeriodIds);
    }
    #endregion
}
