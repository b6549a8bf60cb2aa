/*
 * Wraps the VT02 repository for paging, lookup, save, patch and delete, and converts between
 * entity and model types with AutoMap. It also imports VT02 charge rows from an Excel workbook.
 * ProcessTransaction reads the first worksheet row by row and builds a VT02 record plus a generic
 * transaction record for each row, with both sharing one new Guid. It writes them through their
 * two repositories in batches of 500 and converts amounts with the exchange rate from the unlock
 * ledger for the invoice month. Row failures are collected into the returned billing-period patch
 * instead of stopping the import, while MapTransactionAsync and DeleteOldTransactionAsync hand
 * straight off to the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using LinqKit;
using System.Linq.Expressions;
using Dapper;
using System.IO;
using Syncfusion.XlsIO;
using Newtonsoft.Json;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using GALREVAN.ZalroLio.Entities.Model;
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Business.UnlockLedger;

namespace GALREVAN.ZalroLio.Business.TransactionVT02
{
    public class TransactionVT02Services : ITransactionVT02Services
    {
        /// <summary>
        /// Receives every CRUD call and the type-specific VT02 rows written during import.
        /// </summary>
        private readonly ITransactionVT02Repository _repository;
        /// <summary>
        /// Receives the generic transaction rows built alongside each VT02 row during import.
        /// </summary>
        private readonly ITransactionRepository _repositoryTransaction;
        /// <summary>
        /// Only read, to look up the exchange rate for the invoice month.
        /// </summary>
        private readonly IUnlockLedgerRepository _unlockLedgerRepository;

        public TransactionVT02Services(ITransactionVT02Repository repository, ITransactionRepository repositoryTransaction, IUnlockLedgerRepository unlockLedgerRepository)
        {
            _repository = repository;
            _repositoryTransaction = repositoryTransaction;
            _unlockLedgerRepository = unlockLedgerRepository;
        }

        /// <summary>
        /// Returns the repository's paged models as they come, with no AutoMap step, unlike
        /// GetPageAsync, which maps entities.
        /// </summary>
        public virtual async Task<Pagination<TransactionVT02Model>> GetPageDetailsAsync(Guid applicationId, TransactionVT02QueryModel model)
        {
            return await _repository.GetPageDetailsAsync(applicationId, model);
        }
        public virtual async Task<Pagination<TransactionVT02Model>> GetPageAsync(Guid applicationId, TransactionVT02QueryModel model)
        {
            return (await _repository.GetPageAsync(applicationId, model)).AutoMap<TransactionVT02Entity, TransactionVT02Model>();
        }

        public virtual async Task<TransactionVT02Model> FindAsync(Guid applicationId, Guid id)
        {
            return (await _repository.FindAsync(applicationId, id)).AutoMap<TransactionVT02Entity, TransactionVT02Model>();
        }

        /// <summary>
        /// Maps the model to an entity, saves it, and maps the returned entity back, so any values
        /// the repository sets reach the caller.
        /// </summary>
        public virtual async Task<TransactionVT02Model> SaveAsync(Guid applicationId, TransactionVT02Model model, Guid actorId)
        {
            var entity = model.AutoMap<TransactionVT02Model, TransactionVT02Entity>();
            return (await _repository.SaveAsync(applicationId, entity, actorId)).AutoMap<TransactionVT02Entity, TransactionVT02Model>();
        }

        public virtual async Task<IEnumerable<TransactionVT02Model>> SaveAsync(Guid applicationId, IEnumerable<TransactionVT02Model> models, Guid actorId)
        {
            var entities = models.ToList().AutoMap<TransactionVT02Model, TransactionVT02Entity>();
            return (await _repository.SaveAsync(applicationId, entities, actorId)).ToList().AutoMap<TransactionVT02Entity, TransactionVT02Model>();
        }

        /// <summary>
        /// Patch models go to the repository unmapped, and only the updated entities are mapped
        /// back.
        /// </summary>
        public virtual async Task<TransactionVT02Model> PatchUpdateAsync(Guid applicationId, TransactionVT02PatchModel model, Guid actorId)
        {
            return (await _repository.PatchUpdateAsync(applicationId, model, actorId)).AutoMap<TransactionVT02Entity, TransactionVT02Model>();
        }

        public virtual async Task<IEnumerable<TransactionVT02Model>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionVT02PatchModel> models, Guid actorId)
        {
            return (await _repository.PatchUpdateAsync(applicationId, models, actorId)).ToList().AutoMap<TransactionVT02Entity, TransactionVT02Model>();
        }

        /// <summary>
        /// Returns the removed record mapped to a model.
        /// </summary>
        public virtual async Task<TransactionVT02Model> DeleteAsync(Guid applicationId, Guid id)
        {
            return (await _repository.DeleteAsync(applicationId, id)).AutoMap<TransactionVT02Entity, TransactionVT02Model>();
        }

        public virtual async Task<IEnumerable<TransactionVT02Model>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            return (await _repository.DeleteAsync(applicationId, ids)).ToList().AutoMap<TransactionVT02Entity, TransactionVT02Model>();
        }

        /// <summary>
        /// Converts with Convert.ToDecimal under the current culture, so a null string yields 0.
        /// Text that is not a number throws an exception whose message names the field and raw
        /// value, and ProcessTransaction records that message against the row.
        /// </summary>
        private decimal GetDataDecimal(string s, string filedName)
        {
            try
            {
                return Convert.ToDecimal(s);
            }
            catch (Exception ex)
            {
                throw new Exception($"Lỗi chuyển đổi định dạng {filedName} với giá trị {s}  :" + ex.Message);
            }
        }

        /// <summary>
        /// Blank or whitespace-only cells become null rather than empty strings, and other text is
        /// trimmed, e.g. " abc " becomes "abc".
        /// </summary>
        private string GetDataString(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }
            else
            {
                return s.Trim();
            }
        }

        /// <summary>
        /// Empty or unparseable cells give null instead of failing the row, so date columns never
        /// add an entry to the exception list.
        /// </summary>
        private DateTime? GetDataDate(string s)
        {
            if (DateTime.TryParse(s, out var dt))
            {
                return dt;
            }
            return null;
        }

        /// <summary>
        /// Returns a patch describing the outcome of the import, with status Uploaded and the UTC
        /// processing time. It does not apply that patch to the billing period itself.
        /// </summary>
        public virtual async Task<BillingPeriodPatchModel> ProcessTransaction(Guid applicationId, Guid actorId, Guid billingPeriodId, string filePath, DateTime invoiceDate)
        {
            // Requests a single ledger entry, filtered by the invoice date with its time part
            // removed.
            var ledger = await _unlockLedgerRepository.ListAllAsync(applicationId, new UnlockLedgerQueryModel
            {
                Month = invoiceDate.Date,
                CurrentPage = 1,
                PageSize = 1
            });

            // When the ledger returns nothing the rate is 1, so amounts stay unconverted. For
            // example, a charge of 12.5 with rate 25000 gives THANHTIEN 312500.
            var exchangeRate = ledger.FirstOrDefault()?.ExchangeRate ?? 1;

            BillingPeriodPatchModel billingPeriodPatch = new BillingPeriodPatchModel
            {
                ProcessedDate = DateTime.UtcNow,
                Status = BillingPeriodStatusEnum.Uploaded
            };
            // Starting with an empty list means a clean import serializes to "[]".
            billingPeriodPatch.ExceptionList = [];

            // Both lists are filled in lockstep and flushed together, and their capacity matches
            // the batch size.
            var listDataInsert = new List<TransactionVT02Model>(500);
            var listDataTransactionInsert = new List<TransactionModel>(500);

            using (ExcelEngine excelEngine = new ExcelEngine())
            {
                IApplication application = excelEngine.Excel;
                application.DefaultVersion = ExcelVersion.Xlsx;
                Console.WriteLine("filePath VT02: " + filePath);
                // Mở file stream
                await using var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read);

                // Đọc workbook từ stream
                IWorkbook workbook = application.Workbooks.Open(fileStream);

                // Lấy sheet đầu tiên (hoặc theo tên nếu cần)
                IWorksheet worksheet = workbook.Worksheets[0];

                // Số dòng dữ liệu
                int rowCount = worksheet.UsedRange.LastRow;
                // Counts rows in the current unsaved batch, not the total number of rows imported.
                int count = 0;
                // Row 1 is treated as a header. Indexes are 1-based and rowCount is the last used
                // row, so the loop covers every data row.
                for (int row = 2; row <= rowCount; row++)
                {
                    // Rows whose first column is blank are skipped without adding anything to the
                    // exception list.
                    if (!string.IsNullOrWhiteSpace(worksheet[row, 1].Value))
                    {
                        try
                        {
                            // The same Guid becomes Id and TransactionId in both the VT02 record
                            // and the transaction record, which ties the two rows together.
                            var id = Guid.NewGuid();
                            // Column 1 fills Name, Code and Mobile alike, and columns 2 to 5 each
                            // fill both a descriptive field and an uppercase field. Column 5 is
                            // parsed three times, so a bad charge throws before the row is added
                            // to either list. THANGGD and THANG take invoiceDate rather than a
                            // sheet value.
                            TransactionVT02Model data = new TransactionVT02Model
                            {
                                FilePath = filePath,
                                Row = row,
                                BillingPeriodId = billingPeriodId,
                                Id = id,
                                TransactionId = id,
                                Name = GetDataString(worksheet[row, 1].Value),
                                Code = GetDataString(worksheet[row, 1].Value),
                                Mobile = GetDataString(worksheet[row, 1].Value),
                                Region = GetDataString(worksheet[row, 2].Value),
                                ServiceType = GetDataString(worksheet[row, 3].Value),
                                LESO = GetDataString(worksheet[row, 4].Value),
                                Charges = GetDataDecimal(worksheet[row, 5].Value, "Charges"),
                                Period = GetDataDate(worksheet[row, 6].Value),
                                Month = GetDataDate(worksheet[row, 7].Value),
                                StartDate = GetDataDate(worksheet[row, 8].Value),
                                EndDate = GetDataDate(worksheet[row, 9].Value),
                                OCEAN = GetDataString(worksheet[row, 2].Value),
                                SERVICE = GetDataString(worksheet[row, 3].Value),
                                LES = GetDataString(worksheet[row, 4].Value),
                                CUOC = GetDataDecimal(worksheet[row, 5].Value, "Charges"),
                                NGAYGD = GetDataDate(worksheet[row, 8].Value),
                                THANGGD = invoiceDate,
                                THANG = invoiceDate,
                                THANHTIEN = GetDataDecimal(worksheet[row, 5].Value, "Charges") * exchangeRate,
                            };
                            listDataInsert.Add(data);

                            // Every amount field takes the converted THANHTIEN, while CHIPHI keeps
                            // the unconverted charge. VAT and deduction fields are zero, and
                            // quantity and factor are 1. Charges.Value and THANHTIEN.Value cannot
                            // be null here, because GetDataDecimal always returns a number or
                            // throws.
                            TransactionModel transaction = new TransactionModel
                            {
                                Id = id,
                                TransactionId = id,
                                IsSkipped = false,
                                BillingPeriodId = data.BillingPeriodId,
                                Code = data.Code,
                                Name = data.Name,
                                Description = "",
                                LES = "VT02",
                                AREA = data.Region,
                                NGAYGD = data.StartDate,
                                CHIPHI = data.Charges.Value,
                                DONGIA = data.THANHTIEN.Value,
                                THANHTIEN = data.THANHTIEN.Value,
                                DONGIAVAT = data.THANHTIEN.Value,
                                TRUOCTHUE = data.THANHTIEN.Value,
                                DONGIAVATBOSUNG = 0,
                                CONLAI = 0,
                                VAT = 0,
                                THUEVAT = 0,
                                SOLUONG = 1,
                                BITNUM = 1,
                                GIAMTRU = 0,
                                HESO = 1,
                                HASVAT = false,
                                MSGREF = data.Mobile,
                                UNIT = "NONE",
                                DONVI = "NONE",
                                DVTINH = "NONE",
                                DVCP = "",
                                LOAITIEN = "USD",
                                MUA = "0",
                                FROM_IMN = data.Mobile,
                                TO_IMN = "",
                                SOURCE = "",
                                DES = "",
                                TransactionType = ProductConfigTypeEnum.DTSO_VT02,
                                NAM = invoiceDate.Year.ToString(),
                                THANG = invoiceDate.Date,
                            };
                            listDataTransactionInsert.Add(transaction);
                            count++;
                            // Once 500 rows are pending, the VT02 rows are saved before the
                            // transaction rows.
                            if (count >= 500)
                            {
                                // The finally block clears both lists even if a save throws, so a
                                // failed batch is discarded and not retried. That exception is
                                // caught by the row's catch and reported against the row that
                                // triggered the flush.
                                try
                                {
                                    await _repository.SaveAsync(applicationId, listDataInsert, actorId);
                                    await _repositoryTransaction.SaveAsync(applicationId, listDataTransactionInsert, actorId);
                                }
                                finally
                                {
                                    listDataInsert.Clear();
                                    listDataTransactionInsert.Clear();
                                    count = 0;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Messages carry the sheet row number, which matches the 1-based
                            // numbering seen in Excel.
                            billingPeriodPatch.ExceptionList.Add($"Dòng #{row}: {ex.Message}");
                        }
                    }
                }
                // Saves the final partial batch. This save is outside any catch, so a failure here
                // propagates to the caller instead of landing in the exception list.
                if (listDataInsert.Count > 0)
                {
                    await _repository.SaveAsync(applicationId, listDataInsert, actorId);
                    await _repositoryTransaction.SaveAsync(applicationId, listDataTransactionInsert, actorId);
                }
                // The workbook is closed before the file stream and the engine are disposed at the
                // end of the using block.
                workbook.Close();
            }

            // Exception holds the row messages as a JSON array of strings, alongside the in-memory
            // ExceptionList.
            billingPeriodPatch.Exception = JsonConvert.SerializeObject(billingPeriodPatch.ExceptionList);
            return billingPeriodPatch;
        }

        /// <summary>
        /// Passes the billing period and invoice date to the repository, which decides how imported
        /// rows are matched to transactions.
        /// </summary>
        public virtual async Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate)
        {
            await _repository.MapTransactionAsync(applicationId, billingPeriodId, invoiceDate);
        }

        /// <summary>
        /// Removes earlier imported VT02 data for one billing period through the repository.
        /// </summary>
        public virtual async Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId)
        {
            await _repository.DeleteOldTransactionAsync(applicationId, billingPeriodId);
        }

        /// <summary>
        /// Same as the single-period overload, applied to a set of billing periods in one
        /// repository call.
        /// </summary>
        public virtual async Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodIds)
        {
            await _repository.DeleteOldTransactionAsync(applicationId, billingPeriodIds);
        }
    }
}
