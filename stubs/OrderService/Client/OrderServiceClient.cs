// Stand-in for the order module's client (GALREVAN.OrderService.Client): the calls the billing side
// makes to the order service, here on the module's own store.
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.DB;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.OrderService.Client
{
    public interface IOrderServiceClient
    {
        Task CreateOrdersAsync(Guid applicationId, List<OrderGroup> orders);
        Task DeleteOrdersAsync(Guid applicationId, DateTime invoiceDate);
    }

    public class OrderServiceClient : IOrderServiceClient
    {
        private readonly OrderServiceDbContext _dbContext;

        public OrderServiceClient(OrderServiceDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Orders the store does not hold yet are created; the others stay as they are.
        /// </summary>
        public async Task CreateOrdersAsync(Guid applicationId, List<OrderGroup> orders)
        {
            var ids = orders.Select(x => x.Id).ToList();
            var stored = await _dbContext.BaseOrders.Where(x => ids.Contains(x.Id)).Select(x => x.Id).ToListAsync();
            foreach (var order in orders.Where(x => !stored.Contains(x.Id)))
            {
                order.ApplicationId = applicationId;
                _dbContext.Add<GALREVAN.OrderService.Entities.BaseOrderEntity>(order);
            }
            await _dbContext.SaveChangesAsync();
            _dbContext.ChangeTracker.Clear();
        }

        public async Task DeleteOrdersAsync(Guid applicationId, DateTime invoiceDate)
        {
            await _dbContext.BaseOrders.Where(x => x.ApplicationId == applicationId && x.OrderDate == invoiceDate).ExecuteDeleteAsync();
        }
    }

    public static class OrderServiceClientExtensions
    {
        public static IServiceCollection RegisterOrderServiceClientComponents(this IServiceCollection services, IConfiguration configuration)
        {
            return services.AddScoped<IOrderServiceClient, OrderServiceClient>();
        }
    }
}
