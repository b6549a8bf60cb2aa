/*
 * Exposes the billing tables as DbSets. The model is built from these properties by EF Core
 * convention, plus the ProductConfig table mapping applied in OnModelCreating. When the provider
 * is SQLite, conventions also change how decimals are stored and how text is compared. The options
 * come from the container's registration for this context type, which also sets the provider and
 * the connection.
 */
using GALREVAN.ZalroLio.DB.ProductConfig;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Entities.CustomerProfile;
using GALREVAN.ZalroLio.Entities.CustomerProfileExtended;
using GALREVAN.ZalroLio.Entities.ContractCategory;
using GALREVAN.ZalroLio.Entities.Fee;
using GALREVAN.ZalroLio.Entities.UnlockLedger;
using GALREVAN.ZalroLio.Entities.Logs;
using GALREVAN.ZalroLio.Entities.SubscriptionFee;
using GALREVAN.ZalroLio.Entities.SubscriptionFeeExtensions;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.ZalroLio.DB
{
    /// <summary>
    /// EF Core context of the ZalroLio billing database.
    /// </summary>
    public class ZalroLioDbContext : DbContext
    {
        public ZalroLioDbContext(DbContextOptions<ZalroLioDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// By EF Core convention each table is named after its DbSet property, so renaming a
        /// property here renames its table. ProductConfigs is the exception, since its mapping
        /// names the table ProductConfig.
        /// </summary>
        public DbSet<ListFeeEntity> ListFees { get; set; }
        public DbSet<ListFeeDetail> ListFeeDetails { get; set; }
        public DbSet<ProductConfigEntity> ProductConfigs { get; set; }
        public DbSet<SubscriptionEntity> Subscriptions { get; set; }
        public DbSet<SubscriptionFeeEntity> SubscriptionFees { get; set; }
        public DbSet<SubscriptionFeeExtensionsEntity> SubscriptionFeeExtensions { get; set; }
        public DbSet<SubscriptionLogsEntity> SubscriptionLogsEntity { get; set; }
        public DbSet<SubscriptionFeeLogsEntity> SubscriptionFeeLogsEntity { get; set; }
        public DbSet<CustomerProfileEntity> CustomerProfiles { get; set; }
        public DbSet<CustomerProfileExtendedEntity> CustomerProfileExtendedEntities { get; set; }
        public DbSet<TransactionEntity> TransactionEntity { get; set; }
        public DbSet<TransactionStagingEntity> TransactionStagingEntity { get; set; }
        public DbSet<TransactionFeeEntity> TransactionFeeEntity { get; set; }
        public DbSet<TransactionVT02Entity> TransactionVT02Entity { get; set; }
        public DbSet<TransactionSingtelEntity> TransactionSingtelEntity { get; set; }
        public DbSet<TransactionInmCEntity> TransactionInmCEntity { get; set; }
        public DbSet<TransactionVizadaEntity> TransactionVizadaEntity { get; set; }
        public DbSet<TransactionVizadaStagingEntity> TransactionVizadaStagingEntity { get; set; }
        public DbSet<TransactionKDDIEntity> TransactionKDDIEntity { get; set; }
        public DbSet<TransactionDNTEntity> TransactionDNTEntity { get; set; }
        public DbSet<TransactionVTDTBEntity> TransactionVTDTBEntity { get; set; }
        public DbSet<TransactionInmQLTEntity> TransactionInmQLTEntity { get; set; }
        public DbSet<BillingPeriodEntity> BillingPeriodEntity { get; set; }
        public DbSet<UnlockLedgerEntitty> UnlockLedgers { get; set; }
        public DbSet<TransactionSummariesEntity> TransactionSummariesEntity { get; set; }
        public DbSet<OrderReconciliationEntity> OrderReconciliationEntity { get; set; }

        /// <summary>
        /// These sets are named like their entity types, and the repositories query them by these
        /// names, such as _dbContext.BillingPromotionEntity.
        /// </summary>
        public DbSet<BillingPromotionEntity> BillingPromotionEntity { get; set; }
        public DbSet<BillingPromotionAccountEntity> BillingPromotionAccountEntity { get; set; }
        public DbSet<BillingPromotionApplyItemEntity> BillingPromotionApplyItemEntity { get; set; }
        public DbSet<BillingPromotionRuleConditionConfigEntity> BillingPromotionRuleConditionConfigEntity { get; set; }
        public DbSet<MmsiEntity> MmsiEntity { get; set; }
        public DbSet<IMNEntity> IMNEntity { get; set; }
        public DbSet<BillingReportEntity> BillingReportEntity { get; set; }

        /// <summary>
        /// SQLite, the stand-in database, keeps decimals as REAL so that queries can sum and sort them,
        /// and compares text without case, as SQL Server's default collation does.
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // On any other provider the conventions stay at EF Core's defaults, so decimals and
            // string comparison keep their usual mapping there.
            if (Database.ProviderName != "Microsoft.EntityFrameworkCore.Sqlite")
                return;
            // Decimal values go through double, so they keep about 15 significant digits; a fee of
            // 50000 is stored as 50000.0.
            configurationBuilder.Properties<decimal>().HaveConversion<double>();
            // SQLite's NOCASE folds ASCII letters only, so "gc-4g" equals "GC-4G" in comparisons
            // and ordering, while other letters still compare by case.
            configurationBuilder.Properties<string>().UseCollation("NOCASE");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            // The base call comes first, then the explicit mapping, which overrides the convention
            // table name for product configs.
            modelBuilder.ApplyConfiguration(new ProductConfigEntityConfiguration());
        }
    }
}
