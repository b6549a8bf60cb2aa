// The start: a short console host. It does the host's part (Host.cs), then runs a few of the
// library's jobs end to end on input it makes and prints what came back. The report needs the
// report-server stand-in: dotnet run --project stubs/ReportServer
using GALREVAN.Framework.Business;
using GALREVAN.ZalroLio.Business.BillingReport;
using GALREVAN.ZalroLio.Business.ListFee;
using GALREVAN.ZalroLio.Business.Subscription;
using GALREVAN.ZalroLio.Business.UnlockLedger;
using GALREVAN.ZalroLio.Entities.Fee;
using GALREVAN.ZalroLio.Entities.UnlockLedger;
using GALREVAN.ZalroLio.Example;
using GALREVAN.ZalroLio.Models.ListFee;
using GALREVAN.ZalroLio.Models.Subscription;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// The output folder, where the build copies the library's wwwroot, is the current directory, as a
// web host's content root holds its wwwroot.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);
// The configuration comes only from appsettings.json in the output folder, and the file is not
// optional, so building it throws when the file is missing.
var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
// DatabaseFolder may be relative. GetFullPath resolves it against the current directory, which was
// set to the output folder just above, so those two steps must stay in this order.
var databaseFolder = Path.GetFullPath(configuration["DatabaseFolder"]);
// Each run starts from an empty folder, which is removed with its contents and then recreated, so
// StartHost's EnsureCreated always builds fresh schemas.
if (Directory.Exists(databaseFolder))
    Directory.Delete(databaseFolder, true);
Directory.CreateDirectory(databaseFolder);

// The three using declarations are disposed in reverse order at the end of the program: the scope
// first, then the job server, then the provider.
using var provider = new ServiceCollection().AddHost(configuration, databaseFolder).BuildServiceProvider();
using var jobServer = provider.StartHost();
// Scoped services, the contexts among them, must come from a scope. One scope serves the whole
// run, so every call below shares the same context instances.
using var scope = provider.CreateScope();
var services = scope.ServiceProvider;
// Every record saved and read below is tied to this new application id, so the page query sees
// only this run's subscription.
var applicationId = Guid.NewGuid();
var actor = new RequestUser { UserId = Guid.NewGuid() };

var listFeeId = Guid.NewGuid();
// Both detail lines carry listFeeId, the header's own Id, which links them to the list.
var fees = await services.GetRequiredService<IListFeeServices>().SaveAsync(applicationId, new FeeModel
{
    FeeEntity = new ListFeeEntity { Id = listFeeId, Code = "GC-4G", Name = "Bảng giá 4G", Type = "DATA", PackageFeeId = Guid.NewGuid(), StartDate = DateTime.Today, IsActive = true },
    ListFeeDetail = new List<ListFeeDetail>
    {
        new() { ListFeeId = listFeeId, Type = "DATA", ProductName = "Data 1GB", Fee = 50000, IsActive = true },
        new() { ListFeeId = listFeeId, Type = "DATA", ProductName = "Data 5GB", Fee = 200000, IsActive = true }
    }
}, actor);
Console.WriteLine($"Fee list saved: {fees.FeeEntity.Code} with {fees.ListFeeDetail.Count} lines");

var subscriptions = services.GetRequiredService<ISubscriptionService>();
await subscriptions.SaveAsync(applicationId, new SubscriptionBaseModel { Code = "TB-0001", Name = "Tàu Hải Âu", Number = "870773100001" }, actor);
var page = await subscriptions.GetPageAsync(applicationId, new SubscriptionQueryModel());
Console.WriteLine($"Subscriptions: {page.TotalRecords} ({string.Join(", ", page.Content.Select(x => x.Code))})");

var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
var ledger = await services.GetRequiredService<IUnlockLedgerService>().SaveAsync(applicationId, new UnlockLedgerEntitty { Month = month, Year = month.Year, Lock = false, ExchangeRate = 25000 }, actor);
Console.WriteLine($"Ledger month opened: {ledger.Month:MM/yyyy}, locked: {ledger.Lock}");

var reports = services.GetRequiredService<IBillingReportExecutionServices>();
// LoadReportAsync returns the execution id that the next two calls reuse. The calls must run in
// this order: load, set parameters, render.
var load = await reports.LoadReportAsync("/Billing/Invoice");
await reports.SetReportParametersAsync(load.ExecutionId, new Dictionary<string, string> { ["CustomerCode"] = "KH01", ["Month"] = $"{month:yyyy-MM-dd}" });
var render = await reports.RenderReportToJsonAsync(load.ExecutionId, "PDF");
// The failure message is appended only when rendering did not succeed.
Console.WriteLine($"Report rendered: {render.Success}, {render.ContentType}, {render.ContentLength} bytes{(render.Success ? "" : ", " + render.Message)}");
