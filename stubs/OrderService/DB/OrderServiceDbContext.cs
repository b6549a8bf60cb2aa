// Stand-in for the order module's database context (GALREVAN.OrderService.DB.OrderServiceDbContext):
// the orders whose workflow states a ledger month counts.
using GALREVAN.OrderService.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.OrderService.DB
{
    public class OrderServiceDbContext : DbContext
    {
        public OrderServiceDbContext(DbContextOptions<OrderServiceDbContext> options) : base(options)
        {
        }

        public DbSet<BaseOrderEntity> BaseOrders { get; set; }
    }
}
