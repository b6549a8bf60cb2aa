/*
 * Reconciles order invoices imported from a spreadsheet and notifies customers about them. Basic
 * reads and writes pass straight to the repository, with models mapped to entities on the way in
 * and entities mapped back to models on the way out. ProcessOrder first runs the repository's sync
 * step. It then turns each worksheet row into an entity through the small parsing helpers and
 * saves the entities in batches. SendSMSAsync and SendEmailAsync reload one saved record, fill a
 * message template from it, look up the customer's phone or email by customer code, and send; the
 * email also spells the amount in Vietnamese words through ConvertNumberToVietnameseWords and
 * ConvertGroupToWords.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.Entities;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using Syncfusion.XlsIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.ZalroLio.Business.OrderReconciliation;
using GALREVAN.Framework.Cache;
using GALREVAN.SMSService.Business;
using GALREVAN.EmailService.Business;
using GALREVAN.ZalroLio.Business.CustomerExtended;

namespace GALREVAN.ZalroLio.Business.OrderReconciliation
{
    /// <summary>
    /// IMPLEMENTING BUSINESS: business for OrderReconciliation
    /// </summary>
    public class OrderReconciliationService : IOrderReconciliationService
    {              
        private readonly IOrderReconciliationRepository _repository;
        private readonly IFileService _fileService;
        /// <summary>
        /// Supplies the storage root that stored file paths are joined to when ProcessOrder is
        /// called with a file id.
        /// </summary>
        private readonly FileSettings _fileSettings;
        private readonly ISMSService _smsService;
        private readonly IEmailService _emailService;
        private readonly ICustomerExtendedService _customerExtendedService;

        public OrderReconciliationService(IOrderReconciliationRepository repository, IFileService fileService, FileSettings fileSettings, ISMSService smsService, IEmailService emailService, ICustomerExtendedService customerExtendedService)
        {
            _smsService = smsService;
            _emailService = emailService;
            _customerExtendedService = customerExtendedService;
            _repository = repository;
            _fileService = fileService;
            _fileSettings = fileSettings;
        }

        #region OrderReconciliation

        /// <summary>
        /// IMPLEMENTING OF: GetsPage (BASE METHOD FOR ALL ENTITIES)
        /// </summary>
        public virtual async Task<Pagination<OrderReconciliationModel>> GetPageAsync(Guid applicationId, OrderReconciliationQueryModel model)
        {
            // Paging and filtering are left to the repository; the page of entities is only mapped
            // to models here.
            var res = await _repository.GetPageAsync(applicationId, model);          
            return res.AutoMap<OrderReconciliationEntity, OrderReconciliationModel>();
        }

        /// <summary>
        /// IMPLEMENTING OF: Find (BASE METHOD FOR ALL ENTITIES)
        /// </summary>
        public virtual async Task<OrderReconciliationModel> FindAsync(Guid applicationId, Guid id)
        {
            var res = await _repository.FindAsync(applicationId, id);
            return res.AutoMap<OrderReconciliationEntity, OrderReconciliationModel>();
        }

        /// <summary>
        /// IMPLEMENTING OF: Save (BASE METHOD FOR ALL ENTITIES)
        /// </summary>
        public virtual async Task<OrderReconciliationModel> SaveAsync(Guid applicationId, OrderReconciliationModel model, Guid actorId)
        {
            // The model is mapped to an entity for saving, and the saved entity is mapped back, so
            // the caller sees whatever the repository wrote.
            var entity = model.AutoMap<OrderReconciliationModel, OrderReconciliationEntity>();
            var res = await _repository.SaveAsync(applicationId, entity, actorId);             
            return res.AutoMap<OrderReconciliationEntity, OrderReconciliationModel>();
        }

        /// <summary>
        /// IMPLEMENTING OF: Save (BASE METHOD FOR ALL ENTITIES)
        /// </summary>
        public virtual async Task<IEnumerable<OrderReconciliationModel>> SaveAsync(Guid applicationId, IEnumerable<OrderReconciliationModel> models, Guid actorId)
        {
            // ToList materialises the input once before mapping, and the whole batch goes to the
            // repository in a single call.
            var entities = models.ToList().AutoMap<OrderReconciliationModel, OrderReconciliationEntity>();
            var res = await _repository.SaveAsync(applicationId, entities, actorId);             
            return res.ToList().AutoMap<OrderReconciliationEntity, OrderReconciliationModel>();
        }

        /// <summary>
        /// IMPLEMENTING OF: PatchUpdate (BASE METHOD FOR ALL ENTITIES)
        /// </summary>
        public virtual async Task<OrderReconciliationModel> PatchUpdateAsync(Guid applicationId, OrderReconciliationPatchModel model, Guid actorId)
        {
            // The patch model goes to the repository as it is; only the updated entity is mapped.
            var res = await _repository.PatchUpdateAsync(applicationId, model, actorId);             
            return res.AutoMap<OrderReconciliationEntity, OrderReconciliationModel>();
        }

        /// <summary>
        /// IMPLEMENTING OF: PatchUpdate (BASE METHOD FOR ALL ENTITIES)
        /// </summary>
        public virtual async Task<IEnumerable<OrderReconciliationModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<OrderReconciliationPatchModel> models, Guid actorId)
        {
            var res = await _repository.PatchUpdateAsync(applicationId, models, actorId);             
            return res.ToList().AutoMap<OrderReconciliationEntity, OrderReconciliationModel>();
        }

        /// <summary>
        /// IMPLEMENTING OF: Delete (BASE METHOD FOR ALL ENTITIES)
        /// </summary>
        public virtual async Task<OrderReconciliationModel> DeleteAsync(Guid applicationId, Guid id)
        {
            // Returns the deleted record mapped to a model, as the repository reports it.
            var res = await _repository.DeleteAsync(applicationId, id);
            return res.AutoMap<OrderReconciliationEntity, OrderReconciliationModel>();
        }

        /// <summary>
        /// IMPLEMENTING OF: Delete (BASE METHOD FOR ALL ENTITIES)
        /// </summary>
        public virtual async Task<IEnumerable<OrderReconciliationModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var res = await _repository.DeleteAsync(applicationId, ids);
            return res.ToList().AutoMap<OrderReconciliationEntity, OrderReconciliationModel>();
        }
        /// <summary>
        /// Wraps Convert.ToInt32 so a bad value fails with a message naming the field and the raw
        /// text; a null string converts to 0 rather than failing.
        /// </summary>
        private int GetDataInt(string s, string filedName)
        {
            try
            {
                return Convert.ToInt32(s);
            }
            catch (Exception ex)
            {
                throw new Exception($"Lỗi chuyển đổi định dạng {filedName} với giá trị {s}  :" + ex.Message);
            }
        }

        /// <summary>
        /// Blank or whitespace-only cells become null rather than empty strings; other values are
        /// trimmed, so "  A1 " becomes "A1".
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
        /// A null string gives 0, while empty or non-numeric text throws with the field name and
        /// value, which ProcessOrder then records against the row.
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
        /// Parses with the current culture's date rules; empty or unparseable text gives null
        /// instead of an error, so a bad date never rejects a row.
        /// </summary>
        private DateTime? GetDataDate(string s)
        {
            if (DateTime.TryParse(s, out var d))
            {
                return d;
            }

            return null;
        }

        /// <summary>
        /// Đồng bộ dữ liệu đơn hàng
        /// </summary>
        public virtual async Task<bool> ProcessOrder(Guid applicationId, Guid actorId, string filePath)
        {
            // The sync runs before the file is read, and its result is not checked.
            await SyncOrder();

            // The capacity matches the batch size of 500 used below.
            var listDataUpdate = new List<OrderReconciliationEntity>(500);
            var exception = new List<string>();

            using var excelEngine = new ExcelEngine();
#pragma warning disable CS0618 // Type or member is obsolete
            var excelApplication = excelEngine.Excel;
#pragma warning restore CS0618 // Type or member is obsolete
            excelApplication.DefaultVersion = ExcelVersion.Xlsx;
            Console.WriteLine($"Đối soát CNS: {filePath}");
            // The file is opened read-only, and the stream stays open until the method returns.
            await using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            var workbook = excelApplication.Workbooks.Open(fileStream);

#pragma warning disable CS0618 // Type or member is obsolete
            // Only the first worksheet is read.
            var worksheet = workbook.Worksheets[0];
#pragma warning restore CS0618 // Type or member is obsolete
            var rowCount = worksheet.UsedRange.LastRow;
            var count = 0;
            // Row 1 is treated as a header, and rows are read up to the last used row.
            for (var row = 2; row <= rowCount; row++)
            {
                // Column 1 only decides whether a row is processed; rows that are blank there are
                // skipped without an error, and its value is not stored.
                if (!string.IsNullOrWhiteSpace(worksheet[row, 1].Value))
                {
                    try
                    {
                        var item = new OrderReconciliationEntity();



                        // Columns 2 to 12 map in order to the entity fields; dates and blank text
                        // become null, but a bad InvoiceTotal throws and sends the row to the
                        // error list instead of the batch.
                        item.OrderDate = GetDataDate(worksheet[row, 2].Value);
                        item.CustomerId = GetDataString(worksheet[row, 3].Value);
                        item.InvoiceCustomerName = GetDataString(worksheet[row, 4].Value);
                        item.InvoiceAddress = GetDataString(worksheet[row, 5].Value);
                        item.InvoiceDate = GetDataDate(worksheet[row, 6].Value);
                        item.InvoiceCode = GetDataString(worksheet[row, 7].Value);
                        item.InvoiceSubCode = GetDataString(worksheet[row, 8].Value);
                        item.InvoiceNumber = GetDataString(worksheet[row, 9].Value);
                        item.InvoiceId = GetDataString(worksheet[row, 10].Value);
                        item.InvoiceTotal = (double)GetDataDecimal(worksheet[row, 11].Value, "InvoiceTotal");
                        item.InvoiceDescription = GetDataString(worksheet[row, 12].Value);

                        // Joins the order date as yyyyMMdd with the customer id; a null order date
                        // formats as empty, leaving "-" followed by the id.
                        item.Code = $"{item.OrderDate:yyyyMMdd}-{item.CustomerId}";

                        listDataUpdate.Add(item);

                        Console.WriteLine($"Dòng #{row}: {item.Code} - {item.InvoiceCustomerName} - {item.InvoiceTotal}");

                        // count tracks rows added since the last save; at 500 the batch goes to
                        // FindAndSaveAsync and both the list and the counter reset. A failing save
                        // lands in the catch below and is reported against the row that triggered
                        // it.
                        if (++count >= 500)
                        {
                            Console.WriteLine($"Lưu dữ liệu {count} dòng");
                            await _repository.FindAndSaveAsync(applicationId, listDataUpdate, actorId);
                            listDataUpdate.Clear();
                            count = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are collected, not rethrown, so one bad row does not stop the
                        // rest of the file.
                        exception.Add($"Dòng #{row}: {ex.Message}");
                    }
                }
            }

            // Flushes the last partial batch; for example, 1,234 good rows give saves of 500, then
            // 500, then 234 here.
            if (listDataUpdate.Count > 0)
            {
                Console.WriteLine($"Lưu dữ liệu {listDataUpdate.Count} dòng");
                await _repository.FindAndSaveAsync(applicationId, listDataUpdate, actorId);
            }

            foreach (var error in exception)
            {
                Console.WriteLine(error);
            }

            workbook.Close();
            // Returns true only when no row failed; rows already saved stay saved either way.
            return exception.Count == 0;
        }

        public virtual async Task<bool> ProcessOrder(Guid applicationId, Guid actorId, Guid fileId)
        {
            // An empty id is rejected before any lookup.
            if (fileId == Guid.Empty)
            {
                throw new ArgumentException("File is required");
            }

            var file = await _fileService.FindAsync(applicationId, fileId) ?? throw new FileNotFoundException("File not found");
            // The stored relative path is joined to the configured storage root and handed to the
            // path-based overload, which does the actual import.
            string originFilePath = Path.Combine(_fileSettings.StoragePath, file.FileMetadataObject.FilePath);

            return await ProcessOrder(applicationId, actorId, originFilePath);
        }

        public virtual async Task<bool> SyncOrder()
        {
            // The sync itself happens in the repository; this is the step ProcessOrder calls
            // before reading a file.
            return await _repository.SyncOrder();
        }

        public virtual async Task<OrderReconciliationModel> SendSMSAsync(Guid applicationId, Guid id)
        {
            var res = await _repository.FindAsync(applicationId, id);


            // The month shown is taken from OrderDate as MM/yyyy, with a fixed fallback month when
            // OrderDate is missing.
            var thangphathanh = res.OrderDate.HasValue ? res.OrderDate.Value.ToString("MM/yyyy") : "01/2025";
            // The upper-case tokens are placeholders, replaced one by one below; the text is
            // unaccented Vietnamese.
            var mess = "KH TEN_KHACH_HANG. HOA DON DVVT THANG THANG_PHAT_HANH CUA QUY KHACH LA TONG_TIEN. VUI LONG THANH TOAN TRUOC THANH_TOAN_TRUOC_NGAY. MA KH MA_KH";
            // Accents are stripped from the customer name so the whole message stays free of
            // Vietnamese diacritics.
            mess = mess.Replace("TEN_KHACH_HANG", RemoveVietnameseAccents(res.CustomerName));
            mess = mess.Replace("THANG_PHAT_HANH", thangphathanh);
            mess = mess.Replace("MA_KH", res.CustomerId);
            // The total is formatted with the current culture's group separators and no decimals.
            mess = mess.Replace("TONG_TIEN", string.Format("{0:#,##0}", res.InvoiceTotal));

            string paymentDeadline = "25/01/2025";

            if (res.OrderDate.HasValue)
            {
                var date = res.OrderDate.Value;
                // The deadline is day 25 of the order's month, so every order date in the same
                // month gives the same deadline.
                var paymentDate = new DateTime(date.Year, date.Month, 25);
                paymentDeadline = paymentDate.ToString("dd/MM/yyyy");
            }

            mess = mess.Replace("THANH_TOAN_TRUOC_NGAY", paymentDeadline);
            // The SMS goes to the phone of the customer's extended record, found by its code.
            var customer = await _customerExtendedService.GetCustomerByCode(applicationId, res.CustomerId);
            // If no extended record matches the code, a null number is passed to the SMS service.
            await _smsService.SendAsync(customer?.DienThoai, mess);

            // Returns the record as it was read before sending; nothing about the send is saved.
            return res.AutoMap<OrderReconciliationEntity, OrderReconciliationModel>();
        }


        public virtual async Task<OrderReconciliationModel> SendEmailAsync(Guid applicationId, Guid id)
        {
            var res = await _repository.FindAsync(applicationId, id);
            // The template is read from wwwroot/TemplateFile under the process's current
            // directory.
            var templatepath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "TemplateFile", "MauGuiMail.html");
            var template = string.Empty;

            var thangPhatHanh = res.OrderDate.HasValue ? res.OrderDate.Value.ToString("MM/yyyy") : "01/2025";

            // When the template file is absent, the body stays an empty string and the email is
            // still sent.
            if (File.Exists(templatepath))
            {
                template = await File.ReadAllTextAsync(templatepath);
                template = template.Replace("TEN_KHACH_HANG", res.CustomerName);
                template = template.Replace("MA_KH", res.CustomerId);
                template = template.Replace("THANG_PHAT_HANH", thangPhatHanh);
                // MAU_SO_HOA_DON must be replaced before SO_HOA_DON, because the shorter token
                // sits inside it and would otherwise break the longer one.
                template = template.Replace("MAU_SO_HOA_DON", res.InvoiceCode);
                template = template.Replace("KY_HIEU_HOA_DON", res.InvoiceSubCode);
                // A missing invoice date falls back to a fixed date.
                template = template.Replace("NGAY_LAP_HOA_DON", res.InvoiceDate.HasValue ? res.InvoiceDate.Value.ToString("dd/MM/yyyy") : "07/01/2025");
                template = template.Replace("SO_HOA_DON", res.InvoiceNumber);
                template = template.Replace("MA_TRA_CUU", res.InvoiceId);
                template = template.Replace("SO_TIEN", string.Format("{0:#,##0}", res.InvoiceTotal));
                template = template.Replace("TONG_TIEN", string.Format("{0:#,##0}", res.InvoiceTotal));
                // Nothing is recorded as prepaid, so the remaining amount equals the total.
                template = template.Replace("TRA_TRUOC", "0");
                template = template.Replace("CON_LAI", string.Format("{0:#,##0}", res.InvoiceTotal));
                // The words come from the whole part of the total only, because the conversion
                // truncates fractions.
                template = template.Replace("BANG_CHU", ConvertNumberToVietnameseWords(res.InvoiceTotal));

                string paymentDeadline = "25/01/2025";

                if (res.OrderDate.HasValue)
                {
                    var date = res.OrderDate.Value;
                    var paymentDate = new DateTime(date.Year, date.Month, 25);
                    paymentDeadline = paymentDate.ToString("dd/MM/yyyy");
                }

                template = template.Replace("THANH_TOAN_TRUOC_NGAY", paymentDeadline);
            }
            // The email goes to the address of the customer's extended record, found by its code.
            var customer = await _customerExtendedService.GetCustomerByCode(applicationId, res.CustomerId);
            await _emailService.SendEmail(applicationId, customer?.Email, $"Hóa đơn dịch vụ viễn thông tháng {thangPhatHanh} - TTDVKH Fensatro", template);
            return res.AutoMap<OrderReconciliationEntity, OrderReconciliationModel>();
        }

        /// <summary>
        /// Each row of accents after the first is replaced by the character at the previous index
        /// of the first row: row 1 maps to 'a', row 2 to 'A', and so on down to 'Y'. For example,
        /// "Việt" becomes "Viet". Null or empty input is returned unchanged.
        /// </summary>
        private string RemoveVietnameseAccents(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            string[] accents = {
            "aAeEoOuUiIdDyY",
            "áàạảãâấầậẩẫăắằặẳẵ",
            "ÁÀẠẢÃÂẤẦẬẨẪĂẮẰẶẲẴ",
            "éèẹẻẽêếềệểễ",
            "ÉÈẸẺẼÊẾỀỆỂỄ",
            "óòọỏõôốồộổỗơớờợởỡ",
            "ÓÒỌỎÕÔỐỒỘỔỖƠỚỜỢỞỠ",
            "úùụủũưứừựửữ",
            "ÚÙỤỦŨƯỨỪỰỬỮ",
            "íìịỉĩ",
            "ÍÌỊỈĨ",
            "đ",
            "Đ",
            "ýỳỵỷỹ",
            "ÝỲỴỶỸ"};

            for (int i = 1; i < accents.Length; i++)
            {
                for (int j = 0; j < accents[i].Length; j++)
                {
                    // accents[i][j] is one accented letter, and accents[0][i - 1] is its plain
                    // form.
                    text = text.Replace(accents[i][j], accents[0][i - 1]);
                }
            }

            return text;
        }
        /// <summary>
        /// Reads the whole part in groups of three digits from the right, adding a scale word for
        /// each non-zero group. For 1,234,005 the groups are 5, 234 and 1, which gives "một triệu
        /// hai trăm ba mươi bốn nghìn năm đồng".
        /// </summary>
        private string ConvertNumberToVietnameseWords(double number)
        {
            // Mảng đơn vị hàng: nghìn, triệu, tỷ, v.v.
            string[] units = { "", "nghìn", "triệu", "tỷ", "nghìn tỷ", "triệu tỷ", "tỷ tỷ" };

            // Mảng số: không, một, hai, ba, v.v.
            string[] digits = { "không", "một", "hai", "ba", "bốn", "năm", "sáu", "bảy", "tám", "chín" };

            // Zero is handled up front because the loop below would produce no words for it.
            if (number == 0)
            {
                return "không đồng";
            }

            // Tách số theo nhóm 3 chữ số
            string result = "";
            int unitIndex = 0;

            // Xử lý phần nguyên
            long longNumber = (long)number; // Phần nguyên của số
            while (longNumber > 0)
            {
                int group = (int)(longNumber % 1000);
                // Zero groups are skipped, so 1,000,000 reads "một triệu" with nothing in between,
                // while unitIndex still advances past them.
                if (group > 0)
                {
                    string groupWords = ConvertGroupToWords(group, digits);
                    result = groupWords + " " + units[unitIndex] + " " + result;
                }
                longNumber /= 1000;
                unitIndex++;
            }           

            return result.Trim() + " đồng";
        }

        /// <summary>
        /// Spells one group of 0 to 999 as hundreds, tens and ones, following the Vietnamese rules
        /// for "mười", "mốt", "lăm" and "linh".
        /// </summary>
        private string ConvertGroupToWords(int group, string[] digits)
        {
            string words = "";

            // Hàng trăm
            int hundreds = group / 100;
            // Hàng chục
            int tens = (group % 100) / 10;
            // Hàng đơn vị
            int ones = group % 10;

            if (hundreds > 0)
            {
                words += digits[hundreds] + " trăm";
            }

            if (tens > 0)
            {
                if (hundreds > 0)
                {
                    words += " ";
                }
                // A tens digit of 1 reads "mười" alone rather than "một mươi".
                if (tens == 1)
                {
                    words += "mười";
                }
                else
                {
                    words += digits[tens] + " mươi";
                }
            }

            if (ones > 0)
            {
                if (tens > 0 || hundreds > 0)
                {
                    words += " ";
                }
                // With hundreds but no tens digit, "linh" links the ones (105 is "một trăm linh năm").
                if (tens == 0 && hundreds > 0)
                {
                    words += "linh ";
                }
                // A ones digit of 1 reads "mốt" after a tens digit of 2 or more (21 is "hai mươi
                // mốt") and "một" when there is no tens digit; after "mười" it falls to the
                // default, so 11 is "mười một".
                if (tens > 1 && ones == 1)
                {
                    words += "mốt";
                }
                else if (tens == 0 && ones == 1)
                {
                    words += "một";
                }
                else if (tens > 0 && ones == 5)
                {
                    // A five after any tens digit reads "lăm", as in 15 "mười lăm" or 25 "hai mươi
                    // lăm"; with no tens digit it stays "năm".
                    words += "lăm";
                }
                else
                {
                    words += digits[ones];
                }
            }

            return words;
        }
        #endregion        
    }    
}
