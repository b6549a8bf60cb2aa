using Dapper;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseService.DB;
using GALREVAN.EmailService.Business;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.DB;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.Logging;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.DB;
using GALREVAN.PIM.DB;
using GALREVAN.SMSService.Business;
using GALREVAN.ZalroLio.Business;
using GALREVAN.ZalroLio.DB;
using Hangfire;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.Data.Common;

namespace GALREVAN.ZalroLio.Example
{
    /// <summary>
    /// The host's part, shared by the example and the test fixture: the stand-ins a host hands in,
    /// the library's composition root, every context on an SQLite file of one folder (in place of
    /// SQL Server, comparing text case-blind as its default collation does) with its schema, and
    /// Hangfire in memory with a server whose jobs the container builds.
    /// </summary>
    public static class Host
    {
        private static readonly CaseBlindText CaseBlind = new();
        private static readonly Type[] Contexts = { typeof(ZalroLioDbContext), typeof(FileMngDataContext), typeof(BaseServiceDbContext), typeof(PIMServiceDbContext), typeof(OrderServiceDbContext) };

        public static IServiceCollection AddHost(this IServiceCollection services, IConfiguration configuration, string databaseFolder)
        {
            services.AddSingleton(configuration);
            services.AddLogging();
            services.AddMemoryCache();
            services.AddSingleton<ICacheService, CacheService>();
            services.AddSingleton<ILoggingService, LoggingService>();
            services.AddSingleton<IBaseCategoryService, BaseCategoryService>();
            services.AddSingleton<ISMSService, SMSService.Business.SMSService>();
            services.AddSingleton<IEmailService, EmailService.Business.EmailService>();
            services.AddScoped<IOrderService, OrderService.Business.OrderService>();
            services.AddScoped<INodeBaseService, NodeBaseService>();
            services.AddSingleton(configuration.GetSection("FileSettings").Get<FileSettings>());
            services.AddScoped<IFileService, FileService>();
            services.AddSingleton<IDbConnectionStringResolver>(new DbConnectionStringResolver(ConnectionString(databaseFolder, typeof(FileMngDataContext))));
            services.AddSingleton<INodeCacheKeyBuilder, NodeCacheKeyBuilder>();
            services.AddScoped<IMetadataFactory, MetadataFactory>();
            services.AddScoped<IACLItemRepository, ACLItemRepository>();
            services.AddScoped<IMetadataRepository, MetadataRepository>();

            services.RegisterZalroLioServiceComponents(configuration);
            services.RemoveAll<DbContextOptions<ZalroLioDbContext>>();
            services.RemoveAll<IDbContextOptionsConfiguration<ZalroLioDbContext>>();
            AddSqlite<ZalroLioDbContext>(services, databaseFolder);
            AddSqlite<FileMngDataContext>(services, databaseFolder);
            AddSqlite<BaseServiceDbContext>(services, databaseFolder);
            AddSqlite<PIMServiceDbContext>(services, databaseFolder);
            AddSqlite<OrderServiceDbContext>(services, databaseFolder);
            SqlMapper.AddTypeHandler(new SqliteGuidHandler());
            return services;
        }

        /// <summary>
        /// Creates the schemas and starts the job server.
        /// </summary>
        public static BackgroundJobServer StartHost(this IServiceProvider provider)
        {
            using (var scope = provider.CreateScope())
                foreach (var context in Contexts)
                    ((DbContext)scope.ServiceProvider.GetRequiredService(context)).Database.EnsureCreated();
            GlobalConfiguration.Configuration
                .UseInMemoryStorage()
                .UseActivator(new Hangfire.AspNetCore.AspNetCoreJobActivator(provider.GetRequiredService<IServiceScopeFactory>()));
            return new BackgroundJobServer(new BackgroundJobServerOptions { SchedulePollingInterval = TimeSpan.FromMilliseconds(200) });
        }

        private static string ConnectionString(string databaseFolder, Type context) => $"Data Source={Path.Combine(databaseFolder, context.Name + ".db")}";

        private static void AddSqlite<TContext>(IServiceCollection services, string databaseFolder) where TContext : DbContext
        {
            services.AddDbContext<TContext>(options => options.UseSqlite(ConnectionString(databaseFolder, typeof(TContext))).AddInterceptors(CaseBlind));
        }

        /// <summary>
        /// SQLite's instr() (what Contains becomes) ignores the columns' NOCASE, and its lower() and
        /// upper() fold ASCII letters only; each connection gets the three folding every letter,
        /// once when it is created; the connection registers them each time it opens.
        /// </summary>
        private sealed class CaseBlindText : DbConnectionInterceptor
        {
            public override DbConnection ConnectionCreated(ConnectionCreatedEventData eventData, DbConnection result)
            {
                var connection = (SqliteConnection)result;
                connection.CreateFunction("instr", (string text, string part) => text == null || part == null ? (int?)null : text.IndexOf(part, StringComparison.OrdinalIgnoreCase) + 1, isDeterministic: true);
                connection.CreateFunction("lower", (string text) => text?.ToLowerInvariant(), isDeterministic: true);
                connection.CreateFunction("upper", (string text) => text?.ToUpperInvariant(), isDeterministic: true);
                return result;
            }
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
}
