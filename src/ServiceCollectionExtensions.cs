/*
 * Wires the billing module into a Microsoft dependency injection container. The main extension
 * method first calls the database method, so ZalroLioDbContext is registered before anything else.
 * It then registers the module's repositories, services and save/delete interceptors, and the
 * hooks that other modules resolve. Next it adds a time zone and two configuration objects as
 * singletons. Finally it hands off to the order-service client and ETL registrations.
 * Configuration is read once, while registration runs; every type added here through AddScoped
 * gets one instance per scope.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.FileManagementService.Business;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Client;
using GALREVAN.PIM.Business.ProductTemplates.Interceptors;
using GALREVAN.ZalroLio.Business.BillingPeriod;
using GALREVAN.ZalroLio.Business.BillingPromotionAccount;
using GALREVAN.ZalroLio.Business.BillingPromotionApplyItem;
using GALREVAN.ZalroLio.Business.BillingReport;
using GALREVAN.ZalroLio.Business.BillingReportCatalog;
using GALREVAN.ZalroLio.Business.CustomerExtended;
using GALREVAN.ZalroLio.Business.CustomerProfile;
using GALREVAN.ZalroLio.Business.FeeDetail;
using GALREVAN.ZalroLio.Business.IMN;
using GALREVAN.ZalroLio.Business.Interceptors.ListFee;
using GALREVAN.ZalroLio.Business.Interceptors.ProductTemplate;
using GALREVAN.ZalroLio.Business.Interceptors.Promotion;
using GALREVAN.ZalroLio.Business.Interceptors.UnlockLedger;
using GALREVAN.ZalroLio.Business.Interceptors.Subscription;
using GALREVAN.ZalroLio.Business.Interceptors.SubscriptionFee;
using GALREVAN.ZalroLio.Business.ListFee;
using GALREVAN.ZalroLio.Business.MMSI;
using GALREVAN.ZalroLio.Business.OrderReconciliation;
using GALREVAN.ZalroLio.Business.BillingPromotion;
using GALREVAN.ZalroLio.Business.Promotion;
using GALREVAN.ZalroLio.Business.Subscription;
using GALREVAN.ZalroLio.Business.SubscriptionFee;
using GALREVAN.ZalroLio.Business.SubscriptionFeeExtensions;
using GALREVAN.ZalroLio.Business.SubscriptionFeeLog;
using GALREVAN.ZalroLio.Business.SubscriptionLog;
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Business.TransactionFee;
using GALREVAN.ZalroLio.Business.TransactionDNT;
using GALREVAN.ZalroLio.Business.TransactionGroupSubscription;
using GALREVAN.ZalroLio.Business.TransactionInmC;
using GALREVAN.ZalroLio.Business.TransactionInmQLT;
using GALREVAN.ZalroLio.Business.TransactionKDDI;
using GALREVAN.ZalroLio.Business.TransactionSingtel;
using GALREVAN.ZalroLio.Business.TransactionVizada;
using GALREVAN.ZalroLio.Business.TransactionVT02;
using GALREVAN.ZalroLio.Business.TransactionVTDTB;
using GALREVAN.ZalroLio.Business.TransactionSummaries;
using GALREVAN.ZalroLio.Business.BillingPromotionRuleConditionConfig;
using GALREVAN.ZalroLio.Business.UnlockLedger;
using GALREVAN.ZalroLio.Business.ProductConfig;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.DB.Configs;
using GALREVAN.ZalroLio.ETLBusiness.ETLStatistics;
using GALREVAN.ZalroLio.Entities.Model.ListFee;
using Syncfusion.Licensing;
using System;

namespace GALREVAN.ZalroLio.Business
{
    /// <summary>
    /// Holds only extension methods and keeps no state. Calling RegisterZalroLioServiceComponents
    /// twice appends the AddScoped descriptors again rather than replacing them.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registration order matters only where one interface is registered more than once. A
        /// single-service lookup gets the last descriptor, while IEnumerable&lt;T&gt; gets all of
        /// them in the order they were added.
        /// </summary>
        public static IServiceCollection RegisterZalroLioServiceComponents(this IServiceCollection services, IConfiguration configuration)
        {
            // Static, process-wide license registration, done as a side effect each time this
            // method runs and before any service is added.
            SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");

            // AddDbContext gives the context a scoped lifetime by default. That matches the
            // AddScoped registrations below, so any of them that takes ZalroLioDbContext sees the
            // same instance within one scope.
            RegisterZalroLioSqlDbComponents(services, configuration);
            // Each scoped instance is created once per scope per registration and disposed with
            // that scope. A singleton therefore must not take any of these directly.
            services.AddScoped<ISubscriptionRepository, SubscriptionRepository>();
            services.AddScoped<ISubscriptionService, SubscriptionService>();
            services.AddScoped<ISubscriptionFeeRepository, SubscriptionFeeRepository>();
            services.AddScoped<ISubscriptionFeeService, SubscriptionFeeService>();

            services.AddScoped<ISubscriptionFeeExtensionsRepository, SubscriptionFeeExtensionsRepository>();
            services.AddScoped<ISubscriptionFeeExtensionsService, SubscriptionFeeExtensionsService>();

            services.AddScoped<IFeeDetailRepository, FeeDetailRepository>();
            services.AddScoped<IFeeDetailServices, FeeDetailServices>();

            services.AddScoped<IListFeeRepository, ListFeeRepository>();
            services.AddScoped<IListFeeServices, ListFeeServices>();

            services.AddScoped<ICustomerProfileRepository, CustomerProfileRepository>();
            services.AddScoped<ICustomerProfileService, CustomerProfileService>();

            // Before-save, after-save and after-delete hooks use three separate interfaces, so
            // each kind is resolved independently of the others.
            services.AddScoped<ISubscriptionBeforeSavedInterceptor, SubscriptionLoggingBeforeSavedInterceptor>();
            services.AddScoped<ISubscriptionAfterSavedInterceptor, SubscriptionLoggingAfterSavedInterceptor>();
            services.AddScoped<ISubscriptionAfterDeletedInterceptor, SubscriptionLoggingAfterDeletedInterceptor>();

            services.AddScoped<IListFeeBeforeSavedInterceptor, ListFeeBeforeSavedInterceptor>();
            services.AddScoped<IListFeeAfterDeletedInterceptor, ListFeeAfterDeletedInterceptor>();
            services.AddScoped<IListFeeAfterSavedInterceptor, ListFeeAfterSavedInterceptor>();

            services.AddScoped<IUnlockLedgerRepository, UnlockLedgerRepository>();
            services.AddScoped<IUnlockLedgerService, UnlockLedgerService>();
            // RunStaticJobAfterUnlockLedfer is reachable only through the interface exactly as
            // spelled here, IUnlockLedgerAftersaveIntercepter.
            services.AddScoped<IUnlockLedgerAftersaveIntercepter, RunStaticJobAfterUnlockLedfer>();

            services.AddScoped<IBillingPromotionRepository, BillingPromotionRepository>();
            services.AddScoped<IBillingPromotionServices, BillingPromotionServices>();
            services.AddScoped<IBillingPromotionBeforeSavedInterceptor, BillingPromotionLoggingBeforeSavedInterceptor>();
            services.AddScoped<IBillingPromotionAfterSavedInterceptor, BillingPromotionLoggingAfterSavedInterceptor>();
            services.AddScoped<IBillingPromotionAfterDeletedInterceptor, BillingPromotionLoggingAfterDeletedInterceptor>();

            services.AddScoped<IBillingPromotionAccountRepository, BillingPromotionAccountRepository>();
            services.AddScoped<IBillingPromotionAccountServices, BillingPromotionAccountServices>();

            services.AddScoped<IBillingPromotionRuleConditionConfigRepository, BillingPromotionRuleConditionConfigRepository>();
            services.AddScoped<IBillingPromotionRuleConditionConfigServices, BillingPromotionRuleConditionConfigServices>();

            services.AddScoped<IBillingPromotionApplyItemRepository, BillingPromotionApplyItemRepository>();
            services.AddScoped<IBillingPromotionApplyItemServices, BillingPromotionApplyItemServices>();

            services.AddScoped<IBillingPeriodRepository, BillingPeriodRepository>();
            services.AddScoped<IBillingPeriodServices, BillingPeriodServices>();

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

            services.AddScoped<IBillingReportRepository, BillingReportRepository>();
            services.AddScoped<IBillingReportServices, BillingReportServices>();
            services.AddScoped<IBillingReportCatalogServices, BillingReportCatalogServices>();
            services.AddScoped<IBillingReportExecutionServices, BillingReportExecutionServices>();

            services.AddScoped<ITransactionRepository, TransactionRepository>();
            services.AddScoped<ITransactionServices, TransactionServices>();

            services.AddScoped<ITransactionStagingRepository, TransactionStagingRepository>();
            services.AddScoped<ITransactionStagingServices, TransactionStagingServices>();

            services.AddScoped<IProductConfigRepository, ProductConfigRepository>();
            services.AddScoped<IProductConfigServices, ProductConfigServices>();

            services.AddScoped<ICustomerExtendedRepository, CustomerExtendedRepository>();
            services.AddScoped<ICustomerExtendedService, CustomerExtendedService>();

            // Adding a service before its repository is harmless, because the container resolves
            // constructor dependencies when a service is requested, not in registration order.
            services.AddScoped<ITransactionSummariesServices, TransactionSummariesServices>();
            services.AddScoped<ITransactionSummariesRepository, TransactionSummariesRepository>();

            services.AddScoped<IOrderReconciliationRepository, OrderReconciliationRepository>();
            services.AddScoped<IOrderReconciliationService, OrderReconciliationService>();

            services.AddScoped<ITransactionGroupService, TransactionGroupService>();
            services.AddScoped<ITransactionGroupRepostiory, TransactionGroupRepostiory>();
            services.AddScoped<IBillingPeriodModelFactory, BillingPeriodModelFactory>();

            services.AddScoped<ITransactionInmQLTRepository, TransactionInmQLTRepository>();
            services.AddScoped<ITransactionInmQLTServices, TransactionInmQLTServices>();

            // This is the second descriptor for ISubscriptionAfterSavedInterceptor. Resolving
            // IEnumerable<ISubscriptionAfterSavedInterceptor> yields
            // SubscriptionLoggingAfterSavedInterceptor, then
            // SubscriptionChangeLogAfterSavedInterceptor. Resolving the single interface yields
            // only SubscriptionChangeLogAfterSavedInterceptor, because the last descriptor wins.
            services.AddScoped<ISubscriptionAfterSavedInterceptor, SubscriptionChangeLogAfterSavedInterceptor>();
            services.AddScoped<ISubscriptionFeeAfterSavedInterceptor, SubscriptionFeeChangeLogAfterSavedInterceptor>();
            services.AddScoped<ISubscriptionLogsService, SubscriptionLogsService>();
            services.AddScoped<ISubscriptionLogsRepository, SubscriptionLogsRepository>();
            services.AddScoped<ISubscriptionFeeLogsService, SubscriptionFeeLogsService>();
            services.AddScoped<ISubscriptionFeeLogsRepository, SubscriptionFeeLogsRepository>();

            services.AddScoped<IMmsiRepository, MmsiRepository>();
            services.AddScoped<IMmsiService, MmsiService>();

            services.AddScoped<IIMNRepository, IMNRepository>();
            services.AddScoped<IIMNService, IMNService>();

            // Hooks into the other modules: the modules resolve these by their own interfaces.
            services.AddScoped<IProductTemplateBeforeSavedInterceptor, ZalroLioProductTemplateBeforeSavedInterceptor>();
            services.AddScoped<IProductTemplateAfterSavedInterceptor, ZalroLioProductTemplateAfterSavedInterceptor>();
            services.AddScoped<IProductTemplateAfterDeletedInterceptor, DrarorixBillingProductTemplateAfterDeletedInterceptor>();
            services.AddScoped<IOrderGroupAfterSavedInterceptor, CustomLogOrderGroupAfterSavedInterceptor>();
            services.AddScoped<IOrderGroupAfterDeletedInterceptor, CustomLogOrderGroupAfterDeletedInterceptor>();
            // The node and folder interfaces map to the same class, but through two separate
            // descriptors. Within one scope, INodeRepository and IFolderRepository therefore
            // resolve to two distinct MisarenDirectQueryNodeRepository instances, not one shared
            // object.
            services.AddScoped<INodeRepository, MisarenDirectQueryNodeRepository>();
            services.AddScoped<IFolderRepository, MisarenDirectQueryNodeRepository>();
            // For single-service resolution the last IResPartnerRepository descriptor in the
            // collection wins. This mapping holds only if nothing registered later adds another
            // one.
            services.AddScoped<IResPartnerRepository, MisarenResPartnerDapperRepository>();

            // TimeZone setting
            var tzId = configuration["TimeZoneId"];
            // The zone is resolved once here and stored as a singleton, so every consumer gets the
            // same TimeZoneInfo, and a changed TimeZoneId is seen only when registration runs
            // again.
            TimeZoneInfo timeZone;
            try
            {
                // A missing or blank key means UTC with no lookup. For example, TimeZoneId set to
                // "   " gives TimeZoneInfo.Utc. A non-blank id goes to the host's system time zone
                // lookup, so the accepted ids depend on the time zone data available on that host.
                timeZone = string.IsNullOrWhiteSpace(tzId)
                    ? TimeZoneInfo.Utc
                    : TimeZoneInfo.FindSystemTimeZoneById(tzId);
            }
            catch (TimeZoneNotFoundException)
            {
                // An id the host does not know falls back to UTC with no log, so a misspelled id
                // starts the service in UTC instead of failing registration.
                timeZone = TimeZoneInfo.Utc;
            }
            catch (InvalidTimeZoneException)
            {
                // Unreadable zone data on the host also falls back to UTC. Other exceptions from
                // the lookup are not caught and leave this method.
                timeZone = TimeZoneInfo.Utc;
            }
            // Registered under its concrete type, so consumers receive it by taking a TimeZoneInfo
            // constructor parameter.
            services.AddSingleton(timeZone);

            // SSRS and GateInfo configuration
            var ssrsConfig = configuration.GetSection("SSRSConfig").Get<SSRSConfig?>() ?? new SSRSConfig();
            // Get returns null when the SSRSConfig section is absent. The ?? then supplies a
            // default-constructed instance, so the registered singleton is never null, though all
            // its values may be defaults.
            services.AddSingleton(ssrsConfig);

            // Same pattern as SSRSConfig: bound once now, a default instance when the section is
            // missing, and later configuration reloads are not seen by this singleton.
            var gateInfoConfig = configuration.GetSection("GateInfoConfig").Get<GateInfoConfig?>() ?? new GateInfoConfig();
            services.AddSingleton(gateInfoConfig);

            // Order Service
            services.RegisterOrderServiceClientComponents(configuration);

            //ETL
            services.RegisterZalroLioETLServiceComponents(configuration);

            // Returning the collection it received lets startup code chain further registrations.
            return services;
        }

        /// <summary>
        /// Binds the connection settings and registers ZalroLioDbContext for SQL Server. The
        /// settings are read once, when this method runs, so later configuration reloads do not
        /// change the connection string.
        /// </summary>
        public static void RegisterZalroLioSqlDbComponents(this IServiceCollection services, IConfiguration configuration)
        {
            // Precedence: "ZalroLioDBSettings" is used when it exists and has a non-blank
            // ConnectionString. Otherwise the whole object is rebound from "DbSettings". Nothing
            // is merged between the two sections.
            var dbSettings = configuration.GetSection("ZalroLioDBSettings").Get<ZalroLioDBSettings>();
            // fallback if no section [ZalroLioDBSettings] is found, use [DbSettings] instead
            if (dbSettings == null || string.IsNullOrWhiteSpace(dbSettings.ConnectionString))
            {
                dbSettings = configuration.GetSection("DbSettings").Get<ZalroLioDBSettings>();
            }

            // The options lambda runs when DbContextOptions are built for a scope, not here. It
            // reads ConnectionString from the dbSettings object captured above. By default
            // AddDbContext gives both the context and its options a scoped lifetime.
            services.AddDbContext<ZalroLioDbContext>(options => options.UseSqlServer(dbSettings.ConnectionString));
        }
    }
}
