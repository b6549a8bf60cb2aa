/*
 * Drives a report server's SOAP execution service and a separate SOAP upload service over one
 * authenticated HttpClient. Rendering needs a fixed call order: LoadReport returns an execution
 * ID, SetExecutionParameters attaches values to that ID through a SOAP header, and Render returns
 * Base64 content under a Result element that is decoded to bytes. The single-step public methods
 * report failure through Success and Message, while RenderReportAsync chains all three steps and
 * rethrows. GenerateAndSendReportAsync renders a PDF, posts it through SendReportAsync, which
 * first calls DeleteReportAsync for the same ID, then stores it with the file service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using GALREVAN.ZalroLio.Business.BillingReport;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Business.StorageProviders;
using GALREVAN.Framework.Business;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Each call builds a fresh envelope and no execution state is kept between calls, so a caller
/// using the single-step methods must pass the ID from LoadReportAsync into the later steps itself.
/// </summary>
public class BillingReportExecutionServices : IBillingReportExecutionServices
{
    /// <summary>
    /// Created once in the constructor and used for both endpoints, so the report-server
    /// credentials and pre-authentication also go with requests to the upload service.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<BillingReportExecutionServices> _logger;
    /// <summary>
    /// Both URLs are the configured server URL with a service path appended, so a configured value
    /// ending in a slash yields a double slash before the .asmx name.
    /// </summary>
    private readonly string _reportServerUrl;
    private readonly string _importPostageUrl;
    /// <summary>
    /// Written as plain text into the authen_key element of both upload-service envelopes.
    /// </summary>
    private readonly string _authenKey;
    private readonly IFileService _fileService;
    /// <summary>
    /// Supplies StoragePath, the root that SendReportAsync joins with a stored file's relative path
    /// to read its bytes.
    /// </summary>
    private readonly FileSettings _fileSettings;
    public BillingReportExecutionServices(
        ILogger<BillingReportExecutionServices> logger,
        SSRSConfig ssrsConfig,
        GateInfoConfig gateInfoConfig,
        IFileService fileService,
        FileSettings fileSettings)
    {
        _logger = logger;
        _fileService = fileService;
        _fileSettings = fileSettings;
        _reportServerUrl = ssrsConfig.ServerUrl + "/ReportExecution2005.asmx";
        _importPostageUrl = gateInfoConfig.ServerUrl + "/ImportPostage.asmx";
        _authenKey = gateInfoConfig.AuthenKey;
        // Configure HttpClient with authentication
        var handler = new HttpClientHandler();
        var username = ssrsConfig.Username;
        if (!string.IsNullOrEmpty(ssrsConfig.Domain))
        {
            username = ssrsConfig.Domain + @"\" + ssrsConfig.Username;
        }
        handler.Credentials = new NetworkCredential(username, ssrsConfig.Password);
        // Once authentication has succeeded, the handler sends credentials on later requests to
        // the same URI without waiting for another 401 challenge.
        handler.PreAuthenticate = true;
        _httpClient = new HttpClient(handler);
    }

    /// <summary>
    /// Makes a single LoadReport call; any failure, including an HTTP error status or a reply
    /// without an ExecutionID, is caught and returned as Success false with the exception message
    /// and no ExecutionId.
    /// </summary>
    public async Task<LoadReportResponse> LoadReportAsync(string reportPath)
    {
        try
        {
            _logger.LogInformation($"Loading report {reportPath}");
            
            string soapXml = CreateLoadReportXml(reportPath);
            string response = await SendSoapRequestAsync(soapXml, "LoadReport");
            
            // Parse response to get execution ID
            string executionId = ExtractExecutionId(response);
            
            return new LoadReportResponse
            {
                Success = true,
                ExecutionId = executionId,
                Message = "Report loaded successfully"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error loading report {reportPath}");
            return new LoadReportResponse
            {
                Success = false,
                Message = $"Failed to load report: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Success depends only on the call not throwing; the server's reply body is not inspected.
    /// </summary>
    public async Task<SetParametersResponse> SetReportParametersAsync(string executionId, Dictionary<string, string> parameters)
    {
        try
        {
            _logger.LogInformation($"Setting parameters for execution ID {executionId}");
            
            string soapXml = CreateSetParametersXml(executionId, parameters);
            string response = await SendSoapRequestAsync(soapXml, "SetExecutionParameters");
            
            return new SetParametersResponse
            {
                Success = true,
                ExecutionId = executionId,
                Message = "Parameters set successfully",
                Parameters = parameters.ToList()
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error setting parameters for execution ID {executionId}");
            return new SetParametersResponse
            {
                Success = false,
                ExecutionId = executionId,
                Message = $"Failed to set parameters: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Renders an execution that was already loaded and returns the decoded bytes re-encoded as
    /// Base64, together with a MIME type chosen from the format name.
    /// </summary>
    public async Task<RenderReportResponse> RenderReportToJsonAsync(string executionId, string format)
    {
        try
        {
            _logger.LogInformation($"Rendering report with execution ID {executionId} to {format}");
            
            string soapXml = CreateRenderReportXml(executionId, format);
            string response = await SendSoapRequestAsync(soapXml, "Render");
            
            var reportContent = ExtractReportContent(response);
            string contentType;
            
            // The match ignores case, so PDF and pdf both map to application/pdf; any other name
            // falls back to application/octet-stream while still being passed unchanged to the
            // server.
            switch (format.ToLower())
            {
                case "pdf":
                    contentType = "application/pdf";
                    break;
                case "excel":
                    contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    break;
                case "word":
                    contentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                    break;
                case "html4.0":
                case "html5":
                    contentType = "text/html";
                    break;
                default:
                    contentType = "application/octet-stream";
                    break;
            }
            
            // ContentLength is the decoded byte count, e.g. 3 bytes give ContentLength 3 and a
            // 4-character Content.
            return new RenderReportResponse
            {
                Success = true,
                ExecutionId = executionId,
                Format = format,
                ContentType = contentType,
                ContentLength = reportContent.Length,
                Content = Convert.ToBase64String(reportContent)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error rendering report with execution ID {executionId}");
            return new RenderReportResponse
            {
                Success = false,
                ExecutionId = executionId,
                Message = $"Failed to render report: {ex.Message}"
            };
        }
    }
    /// <summary>
    /// Runs load, set-parameters and render against one execution ID and returns raw bytes; unlike
    /// the single-step methods it throws, logging any failure and rethrowing it as
    /// ApplicationException with the original as InnerException.
    /// </summary>
    public async Task<byte[]> RenderReportAsync(
        string reportPath, 
        string reportFormat, 
        Dictionary<string, string> parameters)
    {
        try
        {
            _logger.LogInformation($"Rendering report {reportPath} in format {reportFormat}");
            
            // 1. Load the report and get execution ID
            string executionId;
            string loadReportXml = CreateLoadReportXml(reportPath);
            string loadResponse = await SendSoapRequestAsync(loadReportXml, "LoadReport");
            
            // Parse response to get execution ID
            executionId = ExtractExecutionId(loadResponse);
            _logger.LogDebug($"Got execution ID: {executionId}");
            
            // 2. Set parameters if any
            if (parameters.Count > 0)
            {
                // Reached only when the dictionary has at least one entry; an empty one sends no
                // parameter call, and a null one throws at the Count check and is rethrown
                // wrapped.
                string setParamsXml = CreateSetParametersXml(executionId, parameters);
                await SendSoapRequestAsync(setParamsXml, "SetExecutionParameters");
                _logger.LogDebug("Parameters set successfully");
            }
            
            // 3. Render the report
            string renderXml = CreateRenderReportXml(executionId, reportFormat);
            // The render uses the same execution ID the load produced, because the parameters were
            // attached to that execution.
            string renderResponse = await SendSoapRequestAsync(renderXml, "Render");
            
            // 4. Extract and decode the report content
            var reportContent = ExtractReportContent(renderResponse);
            
            _logger.LogInformation($"Report rendered successfully, size: {reportContent.Length} bytes");
            return reportContent;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error rendering report {reportPath}");
            // Whatever step failed, callers see a message beginning "Failed to render report:"
            // followed by the inner message.
            throw new ApplicationException($"Failed to render report: {ex.Message}", ex);
        }
    }
    
    /// <summary>
    /// This envelope uses the SOAP 1.1 namespace like the other two requests, all
    /// sent with the same text/xml content type.
    /// </summary>
    private string CreateLoadReportXml(string reportPath)
    {
        // Namespaces are given per element through XName.Get, so the serializer generates the
        // prefixes; reportPath is element text, so characters such as & or < in it are escaped and
        // the envelope stays well-formed.
        XDocument xml = new XDocument(
            new XElement(XName.Get("Envelope", "http://schemas.xmlsoap.org/soap/envelope/"),                
                new XElement(XName.Get("Header", "http://schemas.xmlsoap.org/soap/envelope/")),
                new XElement(XName.Get("Body", "http://schemas.xmlsoap.org/soap/envelope/"),
                    new XElement(XName.Get("LoadReport", "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices"),
                        new XElement(XName.Get("Report", "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices"), reportPath)
                    )
                )
            )
        );
        
        // OmitDuplicateNamespaces drops repeated declarations on descendants, and
        // XDocument.ToString writes no XML declaration.
        return xml.ToString(SaveOptions.OmitDuplicateNamespaces);
    }
    
    /// <summary>
    /// The execution ID goes in the ExecutionHeader of the SOAP header, and each dictionary entry
    /// becomes one ParameterValue with Name and Value children.
    /// </summary>
    private string CreateSetParametersXml(string executionId, Dictionary<string, string> parameters)
    {
        // Define namespaces
        XNamespace soapEnv = "http://schemas.xmlsoap.org/soap/envelope/";
        XNamespace rep = "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices";
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";

        // Create parameter elements, handling nulls properly
        var parameterElements = parameters.Select(p =>
        {
            var paramElement = new XElement(rep + "ParameterValue",
                new XElement(rep + "Name", p.Key));
            
            // A null value is written as an empty Value element carrying xsi:nil="true", so the
            // server receives an explicit null, e.g. the entry From = null gives <rep:Value
            // xsi:nil="true" />.
            if (p.Value == null)
            {
                // For null values, add xsi:nil="true" attribute
                paramElement.Add(new XElement(rep + "Value", 
                    new XAttribute(xsi + "nil", "true")));
            }
            else
            {
                paramElement.Add(new XElement(rep + "Value", p.Value));
            }
            
            return paramElement;
        }).ToArray();
        
        // Explicit xmlns attributes on the root fix the soapenv, rep and xsi prefixes so
        // descendants reuse them; ParameterLanguage is the same fixed value on every request and
        // is not taken from the caller.
        XElement soapEnvelope = new XElement(soapEnv + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soapenv", soapEnv),
            new XAttribute(XNamespace.Xmlns + "rep", rep),
            new XAttribute(XNamespace.Xmlns + "xsi", xsi),            
            new XElement(soapEnv + "Header",
                new XElement(rep + "ExecutionHeader",
                    new XElement(rep + "ExecutionID", executionId)
                )
            ),
            new XElement(soapEnv + "Body",
                new XElement(rep + "SetExecutionParameters",
                    new XElement(rep + "Parameters", parameterElements),
                    new XElement(rep + "ParameterLanguage", "vi-VN")
                )
            )
        );
        
        return soapEnvelope.ToString(SaveOptions.OmitDuplicateNamespaces);
    }
    
    /// <summary>
    /// The execution ID again travels in ExecutionHeader, and format is sent verbatim, so its case
    /// and spelling must be ones the server accepts.
    /// </summary>
    private string CreateRenderReportXml(string executionId, string format)
    {
        XElement soapEnvelope = new XElement(
            XName.Get("Envelope", "http://schemas.xmlsoap.org/soap/envelope/"),
            new XAttribute(XNamespace.Xmlns + "soapenv", "http://schemas.xmlsoap.org/soap/envelope/"),
            new XAttribute(XNamespace.Xmlns + "rep", "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices"),
            new XElement(XName.Get("Header", "http://schemas.xmlsoap.org/soap/envelope/"),
                new XElement(XName.Get("ExecutionHeader", "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices"),
                    new XElement(XName.Get("ExecutionID", "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices"), executionId)
                )
            ),
            new XElement(XName.Get("Body", "http://schemas.xmlsoap.org/soap/envelope/"),
                new XElement(XName.Get("Render", "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices"),
                    new XElement(XName.Get("Format", "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices"), format)
                )
            )
        );
        
        // Create a document with XML declaration
        var document = new XDocument(
            new XDeclaration("1.0", "UTF-8", "no"),
            soapEnvelope
        );
        
        // ToString on an XDocument leaves out the declaration, so the returned text begins at the
        // Envelope element as in the other two builders.
        return document.ToString();
    }
    
    /// <summary>
    /// Posts one envelope to the execution endpoint and returns the raw response body as a string.
    /// </summary>
    private async Task<string> SendSoapRequestAsync(string soapXml, string action)
    {
        // With UTF-8 and text/xml the Content-Type header becomes text/xml; charset=utf-8.
        var content = new StringContent(soapXml, Encoding.UTF8, "text/xml");
        
        // Log CURL Equivalent
        _logger.LogDebug("CURL Request: POST {Url}, Headers: {Headers}, Body: {Body}", 
            _reportServerUrl, content.Headers, soapXml);
        
        // Console.WriteLine - for quick inspection (if logging is not configured)
        Console.WriteLine($"[SOAP Request] Action: {action}");
        // Standard output receives the action, URL and full envelope on every call, whatever level
        // the logger is set to.
        Console.WriteLine($"[SOAP Request] URL: {_reportServerUrl}");
        Console.WriteLine("[SOAP Request] Body:");
        Console.WriteLine(soapXml);
        Console.WriteLine("--------------------------------------------------");
        
        // The header is the service namespace plus the operation name, e.g. action "Render" gives
        // .../reportingservices/Render, and the server selects the operation from it.
        content.Headers.Add("SOAPAction", "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices/" + action);
        
        var response = await _httpClient.PostAsync(_reportServerUrl, content);
        
        // A non-success status, such as a SOAP fault returned with 500, throws
        // HttpRequestException here, so fault bodies are never parsed; callers turn it into
        // Success false or ApplicationException.
        response.EnsureSuccessStatusCode();
        
        return await response.Content.ReadAsStringAsync();
    }
    
    /// <summary>
    /// Matches ExecutionID by namespace-qualified name anywhere in the document, and the first
    /// match wins.
    /// </summary>
    private string ExtractExecutionId(string responseXml)
    {
        var xDoc = XDocument.Parse(responseXml);
        // Namespace for Report Execution 2005
        string currentNamespace = "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices";      

        var executionId = xDoc.Descendants(XName.Get("ExecutionID", currentNamespace))
                            .FirstOrDefault()?.Value;      
                
        if (string.IsNullOrEmpty(executionId))
        {
            // Try with another attempt - maybe it is a header or child element of executionInfo
            var executionInfoElements = xDoc.Descendants(XName.Get("ExecutionID", currentNamespace))
                                        .Where(e => e.Parent?.Name.LocalName == "executionInfo");
            executionId = executionInfoElements.FirstOrDefault()?.Value;
        }
        
        // An absent or empty ExecutionID ends in ApplicationException, so callers never receive a
        // null or empty ID from this method.
        if (string.IsNullOrEmpty(executionId))
        {
            throw new ApplicationException("Failed to get execution ID from SSRS response");
        }
        
        return executionId;
    }
    
    /// <summary>
    /// Takes the first Result element in the report namespace and decodes its text; a missing or
    /// empty Result throws ApplicationException, and text that is not valid Base64 throws
    /// FormatException.
    /// </summary>
    private byte[] ExtractReportContent(string responseXml)
    {
        var xDoc = XDocument.Parse(responseXml);
        // Namespace for Report Execution 2005
        string currentNamespace = "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices";

        var resultElement = xDoc.Descendants(XName.Get("Result", currentNamespace))
                            .FirstOrDefault();
        
        if (resultElement == null || string.IsNullOrEmpty(resultElement.Value))
        {
            throw new ApplicationException("Failed to get report content from SSRS response");
        }
        
        string base64Content = resultElement.Value;
        return Convert.FromBase64String(base64Content);
    }

    
    /// <summary>
    /// Renders through RenderReportAsync, so failures arrive as ApplicationException rather than a
    /// response object, then pairs the bytes with a MIME type and an extension derived from format.
    /// </summary>
    public async Task<(byte[] Data, string FileName, string ContentType)> GetReportForDownloadAsync(
        string reportPath,
        Dictionary<string, string> parameters,
        string format)
    {           
        var reportContent = await RenderReportAsync(reportPath, format, parameters);
        
        // Determine content type and extension based on format
        string contentType, extension;
        // Same MIME mapping as RenderReportToJsonAsync; for an unlisted format the lower-cased
        // name becomes the extension, e.g. "XML" gives extension xml with
        // application/octet-stream.
        switch (format.ToLower())
        {
            case "pdf":
                contentType = "application/pdf";
                extension = "pdf";
                break;
            case "excel":
                contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                extension = "xlsx";
                break;
            case "word":
                contentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                extension = "docx";
                break;
            case "html4.0":
            case "html5":
                contentType = "text/html";
                extension = "html";
                break;
            default:
                contentType = "application/octet-stream";
                extension = format.ToLower();
                break;
        }
        
        // Create filename
        string fileName = $"Report_{DateTime.Now:yyyyMMdd_HHmmss}.{extension}";
        
        // The file name is Report_ plus local date and time to the second and the extension, e.g.
        // Report_yyyyMMdd_140509.pdf at 14:05:09; two calls within the same second get the same
        // name.
        return (reportContent, fileName, contentType);
    }

    /// <summary>
    /// Asks the upload service to delete the entry keyed by fileId; it never throws, returning
    /// false after logging on a non-success status or any exception, and treats a success status as
    /// success without reading the SOAP result.
    /// </summary>
    public async Task<bool> DeleteReportAsync(Guid fileId)
    {
        
        try
        {
            // The envelope is built by interpolation: a Guid prints in its 36-character hyphenated
            // form and needs no escaping, while the key is inserted as is.
            var content = new StringContent($@"
                <soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" 
                               xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" 
                               xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
                    <soap:Body>
                        <DelFile xmlns=""http://tempuri.org/"">
                            <authen_key>{_authenKey}</authen_key> 
                            <fileid>{fileId}</fileid>
                        </DelFile>
                    </soap:Body>
                </soap:Envelope>", Encoding.UTF8, "text/xml");

            // The SOAPAction value names DelFile in the same namespace as the DelFile element in
            // the body.
            content.Headers.Add("SOAPAction", "http://tempuri.org/DelFile");

            var response = await _httpClient.PostAsync(_importPostageUrl, content);
            
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Lỗi khi gửi báo cáo. Status code: {StatusCode}, Response: {Response}", 
                    response.StatusCode, await response.Content.ReadAsStringAsync());
                return false;
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            _logger.LogInformation("Gửi báo cáo thành công. Response: {Response}", responseContent);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lỗi khi gửi báo cáo: {Message}", ex.Message);
            return false;
        }
    }
    /// <summary>
    /// Removes any earlier upload for request.Id, then posts the file in an AddFilesHDDT envelope;
    /// the delete's result does not affect what follows, and false is returned on a non-success
    /// status or any exception, including a missing stored file.
    /// </summary>
    public async Task<bool> SendReportAsync(BillingReportModel request, Guid applicationId, Guid? actorId)
    {
        try
        {
            await DeleteReportAsync(request.Id);

            // When IsUploadFile is set, the Files value already on the request is replaced by the
            // stored file's bytes, read from StoragePath joined with the metadata's relative path.
            if(request.IsUploadFile)
            {
                // A missing file record throws FileNotFoundException, which the catch turns into a
                // false return.
                var file = await _fileService.FindAsync(applicationId, request.Id) ?? throw new FileNotFoundException("File not found");
                // Path.Combine returns FilePath alone when it is rooted, so the stored path is
                // expected to be relative to StoragePath.
                var fileContent = await File.ReadAllBytesAsync(Path.Combine(_fileSettings.StoragePath, file.FileMetadataObject.FilePath));
                request.Files = Convert.ToBase64String(fileContent);
            }
            
            _logger.LogInformation("Bắt đầu gửi báo cáo cho khách hàng {MaKH}", request.MaKH);           
            // The caller's request object is changed in place: NgayCN and NgayPH take the current
            // local time and MaKH is set to a fixed value, whatever was passed in.
            request.NgayCN = DateTime.Now;
            request.NgayPH = DateTime.Now;
            request.MaKH = "0000115";

            // Text fields go through SecurityElement.Escape so &, <, >, quotes and apostrophes
            // become entities; dates use the yyyy-MM-ddTHH:mm:ss pattern with no offset, LoaiCuoc
            // is sent as an integer, and NguoiCN falls back to Admin when null.
            var content = new StringContent($@"
                <soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" 
                               xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" 
                               xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
                    <soap:Body>
                        <AddFilesHDDT xmlns=""http://tempuri.org/"">
                            <authen_key>{_authenKey}</authen_key>
                            <makh>{SecurityElement.Escape(request.MaKH)}</makh>
                            <thang>{request.Thang:yyyy-MM-ddTHH:mm:ss}</thang>
                            <loaicuoc>{(int)request.LoaiCuoc}</loaicuoc>
                            <files>{SecurityElement.Escape(request.Files)}</files>
                            <ngayph>{request.NgayPH:yyyy-MM-ddTHH:mm:ss}</ngayph>
                            <tudong>{SecurityElement.Escape(Convert.ToString(request.TuDong))}</tudong>
                            <nguoicn>{SecurityElement.Escape(request.NguoiCN ?? "Admin")}</nguoicn>
                            <ngaycn>{request.NgayCN:yyyy-MM-ddTHH:mm:ss}</ngaycn>
                            <fileid>{request.Id}</fileid>
                        </AddFilesHDDT>
                    </soap:Body>
                </soap:Envelope>", Encoding.UTF8, "text/xml");

            content.Headers.Add("SOAPAction", "http://tempuri.org/AddFilesHDDT");

            var response = await _httpClient.PostAsync(_importPostageUrl, content);
            
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Lỗi khi gửi báo cáo. Status code: {StatusCode}, Response: {Response}", 
                    response.StatusCode, await response.Content.ReadAsStringAsync());
                return false;
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            _logger.LogInformation("Gửi báo cáo thành công. Response: {Response}", responseContent);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lỗi khi gửi báo cáo: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Renders the report as PDF, uploads it, then stores the same bytes through the file service
    /// and returns the created entity; the upload's result does not stop the store step, and any
    /// exception, including a render failure, is logged and yields null.
    /// </summary>
    public async Task<FileEntity> GenerateAndSendReportAsync(
        Guid applicationId,
        Guid actorId,
        string fileName,
        string reportPath,
        Dictionary<string, string> parameters,
        BillingReportModel request
        
        )
    {
        try
        {
            
            var content = await RenderReportAsync(reportPath, "pdf", parameters);
            var base64Content = Convert.ToBase64String(content);
            // Files is set before SendReportAsync, which keeps it unless IsUploadFile makes it
            // reload the bytes from storage.
            request.Files = base64Content;
            await SendReportAsync(request, applicationId, actorId);

            // The FormFile wraps a new stream over the rendered bytes from offset 0 for their full
            // length; Headers is assigned first because setting ContentType writes into that
            // dictionary.
            IFormFile formFile = new FormFile(new MemoryStream(content), 0, content.Length, "file", fileName)
            {
                Headers = new HeaderDictionary(),
                ContentType = "application/pdf"
            };
            // Code and ObjectId both come from request.Id, the same ID sent as fileid to the
            // upload service, so the stored file and the uploaded entry share one key.
            var node = new FileEntity
            {
                ApplicationId = applicationId,
                Code = request.Id.ToString(),
                ObjectId = new Guid(request.Id.ToString()),
                Name = fileName,

            };
            // The acting user is passed as a RequestUser built from actorId alone.
            return await _fileService.CreateAsync(applicationId, node, formFile, new RequestUser { UserId = actorId });

        }
        catch (Exception ex)
        {
            // Failures here are logged at Information level through the static Serilog logger
            // rather than the injected one.
            Serilog.Log.Information("Generate báo cáo lỗi:" + ex.Message);
            return null;
        }
    }
}
