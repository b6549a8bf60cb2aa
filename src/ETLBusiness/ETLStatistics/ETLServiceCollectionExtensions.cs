using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.ETLBusiness.ETLStatistics
{
    /// <summary>
    /// Registers the ETL module's services; the composition root calls it.
    /// </summary>
    public static class ETLServiceCollectionExtensions
    {
        public static IServiceCollection RegisterZalroLioETLServiceComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<IETLStatisticsService, ETLStatisticsService>();
            return services;
        }
    }
}
