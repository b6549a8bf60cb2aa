// Stand-in for the order module's database context (GALREVAN.OrderService.DB.OrderServiceDbContext):
// the module's own store of orders.
using GALREVAN.OrderService.Business;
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

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<OrderGroup>();
        }
    }
}
