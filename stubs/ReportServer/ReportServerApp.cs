// Stand-in for the report server (SSRS ReportExecution2005.asmx and ReportService2010.asmx, under
// /ReportServer, Basic credentials) and the ImportPostage gateway (/ImportPostage.asmx): a Kestrel
// host on 127.0.0.1 answering the SOAP calls that BillingReportExecutionServices and
// BillingReportCatalogServices send, from the port, credentials, gateway key and small catalogue of
// appsettings.json (section ReportServer). Render gives a plain text document made from the report
// path and the parameters set; no renderer is rebuilt. Any other call gets a SOAP fault (500).
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace GALREVAN.ReportServer
{
    public class ReportServerSettings
    {
        public int Port { get; set; }
        /// <summary>
        /// The user name as the caller sends it (DOMAIN\user when it sets a domain).
        /// </summary>
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// The key the gateway takes in each call's authen_key.
        /// </summary>
        public string AuthenKey { get; set; }
        public List<CatalogReport> Catalog { get; set; } = new();
    }

    public class CatalogReport
    {
        public string Path { get; set; }
        public List<CatalogParameter> Parameters { get; set; } = new();
    }

    public class CatalogParameter
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Prompt { get; set; }
    }

    public class Execution
    {
        public string ReportPath { get; set; }
        public Dictionary<string, string> Parameters { get; } = new();
    }

    /// <summary>
    /// What the server holds while it runs: the executions by ExecutionID, and the files the gateway
    /// received by fileid, each as the call's fields (makh, thang, files, ...).
    /// </summary>
    public class ReportServerState
    {
        public ConcurrentDictionary<string, Execution> Executions { get; } = new();
        public ConcurrentDictionary<string, Dictionary<string, string>> GatewayFiles { get; } = new();
    }

    public static class ReportServerApp
    {
        private static readonly XNamespace ExecutionNs = "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices";
        private static readonly XNamespace CatalogNs = "http://schemas.microsoft.com/sqlserver/reporting/2010/03/01/ReportServer";
        private static readonly XNamespace GatewayNs = "http://tempuri.org/";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// args override appsettings.json, e.g. --ReportServer:Port=0 for a free port.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var settings = builder.Configuration.GetSection("ReportServer").Get<ReportServerSettings>();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, settings.Port));
            builder.Services.AddSingleton<ReportServerState>();
            var app = builder.Build();
            var state = app.Services.GetRequiredService<ReportServerState>();

            var credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{settings.Username}:{settings.Password}"));
            app.UseWhen(context => context.Request.Path.StartsWithSegments("/ReportServer"), branch => branch.Use(async (context, next) =>
            {
                if (context.Request.Headers.Authorization != credentials)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    context.Response.Headers.WWWAuthenticate = "Basic realm=\"ReportServer\"";
                    return;
                }
                await next();
            }));

            app.MapPost("/ReportServer/ReportExecution2005.asmx", context => Soap(context, ExecutionNs, (header, call) => Execute(state, settings, header, call)));
            app.MapPost("/ReportServer/ReportService2010.asmx", context => Soap(context, CatalogNs, (header, call) => ReadCatalog(settings, call)));
            app.MapPost("/ImportPostage.asmx", context => Soap(context, GatewayNs, (header, call) => ReceiveFile(state, settings, call)));
            return app;
        }

        /// <summary>
        /// Takes a SOAP 1.1 envelope (text/xml) whose SOAPAction names the call in the body; another
        /// envelope version is answered by a fault.
        /// </summary>
        private static async Task Soap(HttpContext context, XNamespace ns, Func<XElement, XElement, (XElement Header, XElement Body)> answer)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            int status = StatusCodes.Status200OK;
            XElement header = null, body;
            try
            {
                var envelope = (await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted)).Root;
                if (envelope.Name != soap + "Envelope")
                    throw new InvalidOperationException($"The envelope namespace {envelope.Name.NamespaceName} is not SOAP 1.1.");
                var call = envelope.Element(soap + "Body")?.Elements().FirstOrDefault();
                var action = context.Request.Headers["SOAPAction"].ToString().Trim('"');
                if (call == null || call.Name.Namespace != ns || action != ns.NamespaceName.TrimEnd('/') + "/" + call.Name.LocalName)
                    throw new InvalidOperationException("The request is not a call of this service.");
                (header, body) = answer(envelope.Element(soap + "Header"), call);
            }
            catch (Exception ex)
            {
                status = StatusCodes.Status500InternalServerError;
                // The fault always says soap:Client and carries no detail element in this stub. A
                // real report server instead puts an error code in the fault's detail.
                body = new XElement(soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", ex.Message));
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            await context.Response.WriteAsync(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap),
                header == null ? null : new XElement(soap + "Header", header), new XElement(soap + "Body", body)).ToString());
        }

        private static (XElement, XElement) Execute(ReportServerState state, ReportServerSettings settings, XElement header, XElement call)
        {
            if (call.Name.LocalName == "LoadReport")
            {
                var path = (string)call.Element(ExecutionNs + "Report");
                if (!settings.Catalog.Any(r => r.Path == path))
                    throw new InvalidOperationException($"The item '{path}' cannot be found.");
                var id = Guid.NewGuid().ToString("N");
                // Executions stay in memory until the process stops in this stub. A real report
                // server drops an execution session once its timeout passes.
                state.Executions[id] = new Execution { ReportPath = path };
                return (ExecutionHeader(id), new XElement(ExecutionNs + "LoadReportResponse", ExecutionInfo(id, path)));
            }

            var executionId = (string)header?.Element(ExecutionNs + "ExecutionHeader")?.Element(ExecutionNs + "ExecutionID");
            if (executionId == null || !state.Executions.TryGetValue(executionId, out var execution))
                throw new InvalidOperationException("The report execution cannot be found.");
            switch (call.Name.LocalName)
            {
                case "SetExecutionParameters":
                    var reportParameters = settings.Catalog.First(r => r.Path == execution.ReportPath).Parameters;
                    foreach (var parameter in call.Descendants(ExecutionNs + "ParameterValue"))
                    {
                        var name = (string)parameter.Element(ExecutionNs + "Name");
                        if (!reportParameters.Any(p => p.Name == name))
                            throw new InvalidOperationException($"The report parameter '{name}' does not exist on this report.");
                        var value = parameter.Element(ExecutionNs + "Value");
                        // Each value is stored as a string without checking it against the
                        // parameter's declared Type in this stub. A real report server refuses a
                        // value it cannot convert to that type.
                        execution.Parameters[name] = (bool?)value?.Attribute(Xsi + "nil") == true ? null : (string)value;
                    }
                    return (ExecutionHeader(executionId), new XElement(ExecutionNs + "SetExecutionParametersResponse", ExecutionInfo(executionId, execution.ReportPath)));
                case "Render":
                    // The call's Format and DeviceInfo are ignored in this stub, and a report
                    // renders even when its parameters are unset. A real report server renders in
                    // the requested format and fails when a required parameter has no value.
                    var document = $"Report: {execution.ReportPath}\n" + string.Concat(execution.Parameters.Select(p => $"{p.Key}: {p.Value ?? "(null)"}\n"));
                    // The response carries only Result in this stub. A real report server also
                    // returns Extension, MimeType, Encoding, Warnings and StreamIds.
                    return (ExecutionHeader(executionId), new XElement(ExecutionNs + "RenderResponse",
                        new XElement(ExecutionNs + "Result", Convert.ToBase64String(Encoding.UTF8.GetBytes(document)))));
                default:
                    throw new InvalidOperationException($"The operation '{call.Name.LocalName}' is not supported.");
            }
        }

        private static XElement ExecutionHeader(string executionId) =>
            new XElement(ExecutionNs + "ExecutionHeader", new XElement(ExecutionNs + "ExecutionID", executionId));

        private static XElement ExecutionInfo(string executionId, string reportPath) =>
            new XElement(ExecutionNs + "executionInfo", new XElement(ExecutionNs + "ExecutionID", executionId), new XElement(ExecutionNs + "ReportPath", reportPath));

        /// <summary>
        /// The folders are those of the reports' paths.
        /// </summary>
        private static (XElement, XElement) ReadCatalog(ReportServerSettings settings, XElement call)
        {
            var reports = settings.Catalog.Select(r => r.Path).ToList();
            var folders = reports.SelectMany(p => Enumerable.Range(1, p.Length - 1).Where(i => p[i] == '/').Select(i => p[..i])).Distinct().ToList();
            switch (call.Name.LocalName)
            {
                case "ListChildren":
                    var folder = (string)call.Element(CatalogNs + "ItemPath");
                    if (folder != "/" && !folders.Contains(folder))
                        throw new InvalidOperationException($"The item '{folder}' cannot be found.");
                    var prefix = folder.TrimEnd('/') + "/";
                    var recursive = (bool)call.Element(CatalogNs + "Recursive");
                    var items = folders.Select(p => (Path: p, Type: "Folder")).Concat(reports.Select(p => (Path: p, Type: "Report")))
                        .Where(x => x.Path.StartsWith(prefix) && (recursive || !x.Path[prefix.Length..].Contains('/')));
                    // Each CatalogItem has only Path, Name and TypeName in this stub. A real
                    // report server also returns the item's ID, its dates and other properties.
                    return (null, new XElement(CatalogNs + "ListChildrenResponse", new XElement(CatalogNs + "CatalogItems",
                        items.Select(x => new XElement(CatalogNs + "CatalogItem",
                            new XElement(CatalogNs + "Path", x.Path),
                            new XElement(CatalogNs + "Name", x.Path[(x.Path.LastIndexOf('/') + 1)..]),
                            new XElement(CatalogNs + "TypeName", x.Type))))));
                case "GetItemParameters":
                    var path = (string)call.Element(CatalogNs + "ItemPath");
                    var report = settings.Catalog.FirstOrDefault(r => r.Path == path) ?? throw new InvalidOperationException($"The item '{path}' cannot be found.");
                    // Each ItemParameter has only Name, ParameterTypeName and Prompt, and the
                    // call's HistoryID, ForRendering and Values are ignored in this stub. A real
                    // report server also returns defaults, valid values and other fields, and
                    // evaluates them when ForRendering is true.
                    return (null, new XElement(CatalogNs + "GetItemParametersResponse", new XElement(CatalogNs + "Parameters",
                        report.Parameters.Select(p => new XElement(CatalogNs + "ItemParameter",
                            new XElement(CatalogNs + "Name", p.Name),
                            new XElement(CatalogNs + "ParameterTypeName", p.Type),
                            new XElement(CatalogNs + "Prompt", p.Prompt))))));
                default:
                    throw new InvalidOperationException($"The operation '{call.Name.LocalName}' is not supported.");
            }
        }

        private static (XElement, XElement) ReceiveFile(ReportServerState state, ReportServerSettings settings, XElement call)
        {
            if ((string)call.Element(GatewayNs + "authen_key") != settings.AuthenKey)
                throw new InvalidOperationException("The authentication key is not valid.");
            switch (call.Name.LocalName)
            {
                case "AddFilesHDDT":
                    var fields = call.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
                    Convert.FromBase64String(fields["files"]); // a file that is not Base64 is refused
                    state.GatewayFiles[fields["fileid"]] = fields;
                    return (null, new XElement(GatewayNs + "AddFilesHDDTResponse"));
                case "DelFile":
                    state.GatewayFiles.TryRemove((string)call.Element(GatewayNs + "fileid"), out _);
                    return (null, new XElement(GatewayNs + "DelFileResponse"));
                default:
                    throw new InvalidOperationException($"The operation '{call.Name.LocalName}' is not supported.");
            }
        }
    }
}
