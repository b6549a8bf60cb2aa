using Dapper;
using GALREVAN.BaseService.DB;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.DB;
using GALREVAN.BaseCategory.Business;
using GALREVAN.EmailService.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.SMSService.Business;
using GALREVAN.OrderService.DB;
using GALREVAN.PIM.DB;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.Logging;
using GALREVAN.ReportServer;
using GALREVAN.OrderService.Business;
using GALREVAN.ZalroLio.DB;
using Hangfire;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests
{
    /// <summary>
    /// The host's part: the stand-ins a host hands in, the library's registrations, the context on
    /// an SQLite file with its schema, and Hangfire in memory with a server whose jobs are built by
    /// the container.
    /// </summary>
    public sealed class Fixture : IDisposable
    {
        private readonly List<string> _dbPaths = new();
        private readonly List<Type> _contexts = new();
        private readonly string _storagePath = Path.Combine(Path.GetTempPath(), $"zalrolio-files-{Guid.NewGuid():N}");
        private readonly BackgroundJobServer _jobServer;
        private readonly WebApplication _reportServer;

        public ServiceProvider Provider { get; }
        /// <summary>
        /// The service types that RegisterZalroLioServiceComponents registers.
        /// </summary>
        public List<Type> LibraryServiceTypes { get; }
        public LoggingService Logging { get; } = new LoggingService();
        public BaseCategoryService Categories { get; } = new BaseCategoryService();
        public SMSService.Business.SMSService Sms { get; } = new SMSService.Business.SMSService();
        public EmailService.Business.EmailService Email { get; } = new EmailService.Business.EmailService();
        /// <summary>
        /// What the report server and gateway stand-in holds: executions, and the files sent to the gateway.
        /// </summary>
        public ReportServerState ReportServer => _reportServer.Services.GetRequiredService<ReportServerState>();

        public Fixture()
        {
            // The report server and gateway stand-in, on 127.0.0.1 at a free port, with the
            // credentials of its appsettings.json.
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
                ["GateInfoConfig:AuthenKey"] = "gate-key",
                ["FileSettings:StoragePath"] = _storagePath,
            }).Build();

            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(configuration);
            services.AddLogging();
            services.AddMemoryCache();
            services.AddSingleton<ICacheService, CacheService>();
            services.AddSingleton<ILoggingService>(Logging);

            // The stand-ins a host hands in for the framework and the other modules.
            services.AddSingleton<IDbConnectionStringResolver>(new DbConnectionStringResolver(AddSqlite<FileMngDataContext>(services)));
            services.AddSingleton<INodeCacheKeyBuilder, NodeCacheKeyBuilder>();
            services.AddScoped<IMetadataFactory, MetadataFactory>();
            services.AddScoped<IACLItemRepository, ACLItemRepository>();
            services.AddScoped<IMetadataRepository, MetadataRepository>();
            services.AddSingleton(configuration.GetSection("FileSettings").Get<FileSettings>());
            services.AddScoped<IFileService, FileService>();
            services.AddScoped<IOrderService, GALREVAN.OrderService.Business.OrderService>();
            services.AddSingleton<ISMSService>(Sms);
            services.AddSingleton<IEmailService>(Email);
            services.AddSingleton<IBaseCategoryService>(Categories);
            services.AddScoped<INodeBaseService, NodeBaseService>();

            // The library's composition root; SQLite stands in for its SQL Server, one file a context.
            services.RegisterZalroLioServiceComponents(configuration);
            LibraryServiceTypes = new ServiceCollection().RegisterZalroLioServiceComponents(configuration).Select(x => x.ServiceType).Distinct().ToList();
            services.RemoveAll<DbContextOptions<ZalroLioDbContext>>();
            services.RemoveAll<IDbContextOptionsConfiguration<ZalroLioDbContext>>();
            AddSqlite<ZalroLioDbContext>(services);
            AddSqlite<BaseServiceDbContext>(services);
            AddSqlite<PIMServiceDbContext>(services);
            AddSqlite<OrderServiceDbContext>(services);
            SqlMapper.AddTypeHandler(new SqliteGuidHandler());

            Provider = services.BuildServiceProvider();
            using (var scope = Provider.CreateScope())
                foreach (var context in _contexts)
                    ((DbContext)scope.ServiceProvider.GetRequiredService(context)).Database.EnsureCreated();

            GlobalConfiguration.Configuration
                .UseInMemoryStorage()
                .UseActivator(new Hangfire.AspNetCore.AspNetCoreJobActivator(Provider.GetRequiredService<IServiceScopeFactory>()));
            _jobServer = new BackgroundJobServer(new BackgroundJobServerOptions { SchedulePollingInterval = TimeSpan.FromMilliseconds(200) });
        }

        public IServiceScope Scope() => Provider.CreateScope();

        private string AddSqlite<TContext>(IServiceCollection services) where TContext : DbContext
        {
            var path = Path.Combine(Path.GetTempPath(), $"zalrolio-{typeof(TContext).Name}-{Guid.NewGuid():N}.db");
            _dbPaths.Add(path);
            _contexts.Add(typeof(TContext));
            services.AddDbContext<TContext>(options => options.UseSqlite($"Data Source={path}"));
            return $"Data Source={path}";
        }

        public void Dispose()
        {
            _jobServer.Dispose();
            Provider.Dispose();
            _reportServer.StopAsync().GetAwaiter().GetResult();
            _reportServer.DisposeAsync().AsTask().GetAwaiter().GetResult();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            _dbPaths.ForEach(File.Delete);
            if (Directory.Exists(_storagePath))
                Directory.Delete(_storagePath, true);
        }

        /// <summary>
        /// SQLite keeps Guids as text; Dapper reads them back through this.
        /// </summary>
        private sealed class SqliteGuidHandler : SqlMapper.TypeHandler<Guid>
        {
            public override void SetValue(System.Data.IDbDataParameter parameter, Guid value) => parameter.Value = value;

            public override Guid Parse(object value) => value is string text ? Guid.Parse(text) : (Guid)value;
        }
    }

    [CollectionDefinition(nameof(Fixture))]
    public class FixtureCollection : ICollectionFixture<Fixture>
    {
    }
}
