using Dapper;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseService.DB;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.DB;
using GALREVAN.BaseCategory.Business;
using GALREVAN.EmailService.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.OrderService.Client;
using GALREVAN.SMSService.Business;
using GALREVAN.ZalroLio.Business.OrderReconciliation;
using GALREVAN.ZalroLio.Business.TransactionSummaries;
using GALREVAN.ZalroLio.ETLBusiness.ETLStatistics;
using GALREVAN.OrderService.DB;
using GALREVAN.PIM.DB;
using GALREVAN.ZalroLio.Business.BillingPeriod;
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Business.TransactionDNT;
using GALREVAN.ZalroLio.Business.TransactionFee;
using GALREVAN.ZalroLio.Business.TransactionGroupSubscription;
using GALREVAN.ZalroLio.Business.TransactionInmC;
using GALREVAN.ZalroLio.Business.TransactionInmQLT;
using GALREVAN.ZalroLio.Business.TransactionKDDI;
using GALREVAN.ZalroLio.Business.TransactionSingtel;
using GALREVAN.ZalroLio.Business.TransactionVizada;
using GALREVAN.ZalroLio.Business.TransactionVT02;
using GALREVAN.ZalroLio.Business.TransactionVTDTB;
using GALREVAN.ZalroLio.Business.UnlockLedger;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.Logging;
using GALREVAN.ZalroLio.Business.CustomerExtended;
using GALREVAN.ZalroLio.Business.CustomerProfile;
using GALREVAN.ZalroLio.Business.BillingPromotion;
using GALREVAN.ZalroLio.Business.BillingPromotionAccount;
using GALREVAN.ZalroLio.Business.BillingPromotionApplyItem;
using GALREVAN.ZalroLio.Business.BillingPromotionRuleConditionConfig;
using GALREVAN.ZalroLio.Business.BillingReport;
using GALREVAN.ZalroLio.Business.BillingReportCatalog;
using GALREVAN.ReportServer;
using GALREVAN.OrderService.Business;
using GALREVAN.PIM.Business.ProductTemplates.Interceptors;
using GALREVAN.ZalroLio.Business.FeeDetail;
using GALREVAN.ZalroLio.Business.IMN;
using GALREVAN.ZalroLio.Business.Interceptors.ListFee;
using GALREVAN.ZalroLio.Business.Interceptors.Subscription;
using GALREVAN.ZalroLio.Business.Interceptors.SubscriptionFee;
using GALREVAN.ZalroLio.Business.Interceptors.ProductTemplate;
using GALREVAN.ZalroLio.Business.ListFee;
using GALREVAN.ZalroLio.Business.MMSI;
using GALREVAN.ZalroLio.Business.ProductConfig;
using GALREVAN.ZalroLio.Business.Subscription;
using GALREVAN.ZalroLio.Business.SubscriptionFee;
using GALREVAN.ZalroLio.Business.SubscriptionFeeExtensions;
using GALREVAN.ZalroLio.Business.SubscriptionFeeLog;
using GALREVAN.ZalroLio.Business.SubscriptionLog;
using GALREVAN.ZalroLio.Business.Promotion;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities.Model.ListFee;
using Hangfire;
using Hangfire.InMemory;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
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

            // The library's registrations, as ServiceCollectionExtensions makes them.
            services.AddScoped<IFeeDetailRepository, FeeDetailRepository>();
            services.AddScoped<IFeeDetailServices, FeeDetailServices>();
            services.AddScoped<IListFeeRepository, ListFeeRepository>();
            services.AddScoped<IListFeeServices, ListFeeServices>();
            services.AddScoped<IListFeeAfterDeletedInterceptor, ListFeeAfterDeletedInterceptor>();
            services.AddScoped<IListFeeAfterSavedInterceptor, ListFeeAfterSavedInterceptor>();
            services.AddScoped<IListFeeAfterSavedInterceptor, ListFeeAfterSavedInterceptor>();
            services.AddScoped<IProductConfigRepository, ProductConfigRepository>();
            services.AddScoped<IProductConfigServices, ProductConfigServices>();
            services.AddScoped<ISubscriptionRepository, SubscriptionRepository>();
            services.AddScoped<ISubscriptionService, SubscriptionService>();
            services.AddScoped<ISubscriptionFeeRepository, SubscriptionFeeRepository>();
            services.AddScoped<ISubscriptionFeeService, SubscriptionFeeService>();
            services.AddScoped<ISubscriptionFeeExtensionsRepository, SubscriptionFeeExtensionsRepository>();
            services.AddScoped<ISubscriptionFeeExtensionsService, SubscriptionFeeExtensionsService>();
            services.AddScoped<ICustomerProfileRepository, CustomerProfileRepository>();
            services.AddScoped<ICustomerProfileService, CustomerProfileService>();
            services.AddScoped<ISubscriptionAfterSavedInterceptor, SubscriptionLoggingAfterSavedInterceptor>();
            services.AddScoped<ISubscriptionAfterDeletedInterceptor, SubscriptionLoggingAfterDeletedInterceptor>();
            services.AddScoped<ICustomerExtendedRepository, CustomerExtendedRepository>();
            services.AddScoped<ICustomerExtendedService, CustomerExtendedService>();
            services.AddScoped<ISubscriptionAfterSavedInterceptor, SubscriptionChangeLogAfterSavedInterceptor>();
            services.AddScoped<ISubscriptionFeeAfterSavedInterceptor, SubscriptionFeeChangeLogAfterSavedInterceptor>();
            services.AddScoped<ISubscriptionLogsService, SubscriptionLogsService>();
            services.AddScoped<ISubscriptionLogsRepository, SubscriptionLogsRepository>();
            services.AddScoped<ISubscriptionFeeLogsService, SubscriptionFeeLogsService>();
            services.AddScoped<ISubscriptionFeeLogsRepository, SubscriptionFeeLogsRepository>();
            services.AddScoped<IBillingPromotionRepository, BillingPromotionRepository>();
            services.AddScoped<IBillingPromotionServices, BillingPromotionServices>();
            services.AddScoped<IBillingPromotionAccountRepository, BillingPromotionAccountRepository>();
            services.AddScoped<IBillingPromotionAccountServices, BillingPromotionAccountServices>();
            services.AddScoped<IBillingPromotionRuleConditionConfigRepository, BillingPromotionRuleConditionConfigRepository>();
            services.AddScoped<IBillingPromotionRuleConditionConfigServices, BillingPromotionRuleConditionConfigServices>();
            services.AddScoped<IBillingPromotionApplyItemRepository, BillingPromotionApplyItemRepository>();
            services.AddScoped<IBillingPromotionApplyItemServices, BillingPromotionApplyItemServices>();
            services.AddScoped<IBillingReportRepository, BillingReportRepository>();
            services.AddScoped<IBillingReportServices, BillingReportServices>();
            services.AddScoped<IBillingReportCatalogServices, BillingReportCatalogServices>();
            services.AddScoped<IBillingReportExecutionServices, BillingReportExecutionServices>();
            services.AddScoped<IMmsiRepository, MmsiRepository>();
            services.AddScoped<IMmsiService, MmsiService>();
            services.AddScoped<IIMNRepository, IMNRepository>();
            services.AddScoped<IIMNService, IMNService>();
            // The time zone that ServiceCollectionExtensions registers from TimeZoneId.
            services.AddSingleton(TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]));
            // SSRS and GateInfo configuration, as ServiceCollectionExtensions binds them.
            var ssrsConfig = configuration.GetSection("SSRSConfig").Get<SSRSConfig>() ?? new SSRSConfig();
            services.AddSingleton(ssrsConfig);
            var gateInfoConfig = configuration.GetSection("GateInfoConfig").Get<GateInfoConfig>() ?? new GateInfoConfig();
            services.AddSingleton(gateInfoConfig);

            // The hooks into other modules, registered as the modules' interfaces (the composition
            // root does not register them yet), and the modules' own services they need.
            services.AddScoped<INodeRepository, MisarenDirectQueryNodeRepository>();
            services.AddScoped<IFolderRepository, MisarenDirectQueryNodeRepository>();
            services.AddScoped<IResPartnerRepository, MisarenResPartnerDapperRepository>();
            services.AddScoped<IOrderGroupAfterSavedInterceptor, CustomLogOrderGroupAfterSavedInterceptor>();
            services.AddScoped<IOrderGroupAfterDeletedInterceptor, CustomLogOrderGroupAfterDeletedInterceptor>();
            services.AddScoped<IProductTemplateBeforeSavedInterceptor, ZalroLioProductTemplateBeforeSavedInterceptor>();
            services.AddScoped<IProductTemplateAfterSavedInterceptor, ZalroLioProductTemplateAfterSavedInterceptor>();
            services.AddScoped<IProductTemplateAfterDeletedInterceptor, DrarorixBillingProductTemplateAfterDeletedInterceptor>();
            services.AddSingleton<IDbConnectionStringResolver>(new DbConnectionStringResolver(AddSqlite<FileMngDataContext>(services)));
            services.AddSingleton<INodeCacheKeyBuilder, NodeCacheKeyBuilder>();
            services.AddScoped<IMetadataFactory, MetadataFactory>();
            services.AddScoped<IACLItemRepository, ACLItemRepository>();
            services.AddScoped<IMetadataRepository, MetadataRepository>();
            services.AddSingleton(configuration.GetSection("FileSettings").Get<FileSettings>());
            services.AddScoped<IFileService, FileService>();

            // The transactions area.
            services.AddScoped<ITransactionVizadaRepository, TransactionVizadaRepository>();
            services.AddScoped<ITransactionVizadaServices, TransactionVizadaServices>();
            services.AddScoped<ITransactionVT02Repository, TransactionVT02Repository>();
            services.AddScoped<ITransactionVT02Services, TransactionVT02Services>();
            services.AddScoped<ITransactionKDDIRepository, TransactionKDDIRepository>();
            services.AddScoped<ITransactionKDDIServices, TransactionKDDIServices>();
            services.AddScoped<ITransactionFeeRepository, TransactionFeeRepository>();
            services.AddScoped<ITransactionFeeServices, TransactionFeeServices>();
            services.AddScoped<ITransactionDNTRepository, TransactionDNTRepository>();
            services.AddScoped<ITransactionDNTServices, TransactionDNTServices>();
            services.AddScoped<ITransactionVTDTBRepository, TransactionVTDTBRepository>();
            services.AddScoped<ITransactionVTDTBServices, TransactionVTDTBServices>();
            services.AddScoped<ITransactionInmCRepository, TransactionInmCRepository>();
            services.AddScoped<ITransactionInmCServices, TransactionInmCServices>();
            services.AddScoped<ITransactionSingtelRepository, TransactionSingtelRepository>();
            services.AddScoped<ITransactionSingtelServices, TransactionSingtelServices>();
            services.AddScoped<ITransactionRepository, TransactionRepository>();
            services.AddScoped<ITransactionServices, TransactionServices>();
            services.AddScoped<ITransactionStagingRepository, TransactionStagingRepository>();
            services.AddScoped<ITransactionStagingServices, TransactionStagingServices>();
            services.AddScoped<ITransactionGroupService, TransactionGroupService>();
            services.AddScoped<ITransactionGroupRepostiory, TransactionGroupRepostiory>();
            services.AddScoped<ITransactionInmQLTRepository, TransactionInmQLTRepository>();
            services.AddScoped<ITransactionInmQLTServices, TransactionInmQLTServices>();
            services.AddScoped<IBillingPeriodRepository, BillingPeriodRepository>();
            services.AddScoped<IBillingPeriodModelFactory, BillingPeriodModelFactory>();
            services.AddScoped<IUnlockLedgerRepository, UnlockLedgerRepository>();
            services.AddScoped<IUnlockLedgerService, UnlockLedgerService>();
            services.AddScoped<IBillingPeriodServices, BillingPeriodServices>();
            services.AddScoped<ITransactionSummariesServices, TransactionSummariesServices>();
            services.AddScoped<ITransactionSummariesRepository, TransactionSummariesRepository>();
            services.AddScoped<IOrderReconciliationRepository, OrderReconciliationRepository>();
            services.AddScoped<IOrderReconciliationService, OrderReconciliationService>();
            services.RegisterOrderServiceClientComponents(configuration);
            services.RegisterZalroLioETLServiceComponents(configuration);
            services.AddScoped<IOrderService, GALREVAN.OrderService.Business.OrderService>();
            services.AddSingleton<ISMSService>(Sms);
            services.AddSingleton<IEmailService>(Email);
            services.AddSingleton<IBaseCategoryService>(Categories);
            services.AddScoped<INodeBaseService, NodeBaseService>();

            // SQLite stands in for SQL Server, one file a context.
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
