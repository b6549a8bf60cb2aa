using GALREVAN.BaseCategory.Business;
using GALREVAN.EmailService.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.ReportServer;
using GALREVAN.SMSService.Business;
using GALREVAN.ZalroLio.Example;
using Hangfire;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests
{
    /// <summary>
    /// The host's part of the example (example/Host.cs) on a folder of its own, configured at the
    /// report-server stand-in, which runs in-process.
    /// </summary>
    public sealed class Fixture : IDisposable
    {
        private readonly string _databaseFolder = Directory.CreateTempSubdirectory("zalrolio-").FullName;
        private readonly BackgroundJobServer _jobServer;
        private readonly WebApplication _reportServer;

        public ServiceProvider Provider { get; }
        /// <summary>
        /// The service types that RegisterZalroLioServiceComponents registers.
        /// </summary>
        public List<Type> LibraryServiceTypes { get; }
        public LoggingService Logging => (LoggingService)Provider.GetRequiredService<ILoggingService>();
        public BaseCategoryService Categories => (BaseCategoryService)Provider.GetRequiredService<IBaseCategoryService>();
        public SMSService.Business.SMSService Sms => (SMSService.Business.SMSService)Provider.GetRequiredService<ISMSService>();
        public EmailService.Business.EmailService Email => (EmailService.Business.EmailService)Provider.GetRequiredService<IEmailService>();
        /// <summary>
        /// What the report server and gateway stand-in holds: executions, and the files sent to the gateway.
        /// </summary>
        public ReportServerState ReportServer => _reportServer.Services.GetRequiredService<ReportServerState>();

        public Fixture()
        {
            // The report server and gateway stand-in, on 127.0.0.1 at a free port, with the
            // credentials and gateway key of its appsettings.json.
            _reportServer = ReportServerApp.Build(new[] { "--ReportServer:Port=0" });
            _reportServer.StartAsync().GetAwaiter().GetResult();
            var reportServerUrl = _reportServer.Urls.First();

            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["TimeZoneId"] = "Asia/Ho_Chi_Minh",
                ["SSRSConfig:ServerUrl"] = reportServerUrl + "/ReportServer",
                ["SSRSConfig:Username"] = "reports",
                ["SSRSConfig:Password"] = "reports",
                ["GateInfoConfig:ServerUrl"] = reportServerUrl,
                ["GateInfoConfig:AuthenKey"] = "gateway-key",
                ["FileSettings:StoragePath"] = Path.Combine(_databaseFolder, "files"),
            }).Build();

            var services = new ServiceCollection().AddHost(configuration, _databaseFolder);
            LibraryServiceTypes = new ServiceCollection().RegisterZalroLioServiceComponents(configuration).Select(x => x.ServiceType).Distinct().ToList();
            Provider = services.BuildServiceProvider();
            _jobServer = Provider.StartHost();
        }

        public IServiceScope Scope() => Provider.CreateScope();

        public void Dispose()
        {
            _jobServer.Dispose();
            Provider.Dispose();
            _reportServer.StopAsync().GetAwaiter().GetResult();
            _reportServer.DisposeAsync().AsTask().GetAwaiter().GetResult();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(_databaseFolder, true);
        }
    }

    [CollectionDefinition(nameof(Fixture))]
    public class FixtureCollection : ICollectionFixture<Fixture>
    {
    }
}
