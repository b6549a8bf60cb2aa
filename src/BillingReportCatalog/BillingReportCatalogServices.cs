/*
 * Sends every call as a SOAP envelope posted to the catalogue endpoint under ServerUrl, through
 * one HttpClient whose credentials are set in the constructor. Each public method builds its
 * argument elements, hands them to SendSoapRequestAsync, and picks items out of the response XML
 * by element name in the report-service namespace.
 */
using System.Net;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using GALREVAN.ZalroLio.Business.BillingReport;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingReportCatalog
{
    /// <summary>
    /// Reads the report server's catalogue (ReportService2010.asmx) through SOAP, with the same
    /// settings and credentials as BillingReportExecutionServices. Failures are thrown as
    /// ApplicationException wrapping the cause.
    /// </summary>
    public class BillingReportCatalogServices : IBillingReportCatalogServices
    {
        /// <summary>
        /// Request and response elements are matched against these namespaces. A response in any
        /// other namespace matches nothing and yields empty lists.
        /// </summary>
        private static readonly XNamespace SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace ReportServiceNamespace = "http://schemas.microsoft.com/sqlserver/reporting/2010/03/01/ReportServer";
        private readonly HttpClient _httpClient;
        private readonly ILogger<BillingReportCatalogServices> _logger;
        private readonly string _reportServiceUrl;

        public BillingReportCatalogServices(ILogger<BillingReportCatalogServices> logger, SSRSConfig ssrsConfig)
        {
            _logger = logger;
            // The endpoint is formed by appending the service file name to ServerUrl as it is
            // configured.
            _reportServiceUrl = ssrsConfig.ServerUrl + "/ReportService2010.asmx";
            // Configure HttpClient with authentication
            var handler = new HttpClientHandler();
            var username = ssrsConfig.Username;
            if (!string.IsNullOrEmpty(ssrsConfig.Domain))
            {
                username = ssrsConfig.Domain + @"\" + ssrsConfig.Username;
            }
            handler.Credentials = new NetworkCredential(username, ssrsConfig.Password);
            // With PreAuthenticate set, once the server has accepted the credentials, later
            // requests send them without waiting for a challenge.
            handler.PreAuthenticate = true;
            // This instance creates and owns the client with its handler, so each service instance
            // opens its own connections.
            _httpClient = new HttpClient(handler);
        }

        /// <summary>
        /// Lists the reports anywhere under the folder, the root when folderPath is null; folders
        /// and other catalogue items are left out.
        /// </summary>
        public async Task<IEnumerable<ReportItem>> ListReportsAsync(string? folderPath)
        {
            try
            {
                _logger.LogInformation($"Listing reports under {folderPath ?? "/"}");

                // Recursive asks for the whole subtree under the path, and a null path means the
                // root "/".
                string response = await SendSoapRequestAsync("ListChildren",
                    new XElement(ReportServiceNamespace + "ItemPath", folderPath ?? "/"),
                    new XElement(ReportServiceNamespace + "Recursive", true));

                // Descendants finds CatalogItem elements at any depth. Casting a missing child
                // element to string gives null rather than throwing.
                return XDocument.Parse(response).Descendants(ReportServiceNamespace + "CatalogItem")
                    .Where(x => (string)x.Element(ReportServiceNamespace + "TypeName") == "Report")
                    .Select(x => new ReportItem
                    {
                        Name = (string)x.Element(ReportServiceNamespace + "Name"),
                        Path = (string)x.Element(ReportServiceNamespace + "Path")
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error listing reports under {folderPath}");
                // The original exception stays as InnerException, and its message is repeated in
                // the new one.
                throw new ApplicationException($"Failed to list reports: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// The parameters a report asks for, in the report's order.
        /// </summary>
        public async Task<IEnumerable<ReportParameter>> GetReportParametersAsync(string reportPath)
        {
            try
            {
                _logger.LogInformation($"Reading parameters of report {reportPath}");

                // ForRendering false asks for the parameter definitions without computing values
                // for a rendering.
                string response = await SendSoapRequestAsync("GetItemParameters",
                    new XElement(ReportServiceNamespace + "ItemPath", reportPath),
                    new XElement(ReportServiceNamespace + "ForRendering", false));

                // The list keeps the order in which the elements appear in the response.
                return XDocument.Parse(response).Descendants(ReportServiceNamespace + "ItemParameter")
                    .Select(x => new ReportParameter
                    {
                        Name = (string)x.Element(ReportServiceNamespace + "Name"),
                        Type = (string)x.Element(ReportServiceNamespace + "ParameterTypeName"),
                        Prompt = (string)x.Element(ReportServiceNamespace + "Prompt")
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error reading parameters of report {reportPath}");
                throw new ApplicationException($"Failed to get report parameters: {ex.Message}", ex);
            }
        }

        private async Task<string> SendSoapRequestAsync(string action, params XElement[] arguments)
        {
            // The operation element is named after the action, for example ListChildren, and wraps
            // the arguments. The soapenv prefix declaration only sets how the envelope's namespace
            // is written.
            XElement soapEnvelope = new XElement(SoapNamespace + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", SoapNamespace),
                new XElement(SoapNamespace + "Body",
                    new XElement(ReportServiceNamespace + action, arguments)
                )
            );

            var content = new StringContent(soapEnvelope.ToString(), Encoding.UTF8, "text/xml");
            // The action suffix must match the SOAP operation name in the body.
            content.Headers.Add("SOAPAction", ReportServiceNamespace.NamespaceName + "/" + action);

            var response = await _httpClient.PostAsync(_reportServiceUrl, content);

            // A SOAP fault comes with status 500 and surfaces here without the fault text.
            response.EnsureSuccessStatusCode();

            // The caller parses the raw XML body returned here.
            return await response.Content.ReadAsStringAsync();
        }
    }
}
