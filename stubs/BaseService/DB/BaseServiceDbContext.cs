// Stand-in for the base service module (GALREVAN.BaseService.DB.BaseServiceDbContext): its EF Core
// context with the partner table.
using GALREVAN.BaseService.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.BaseService.DB
{
    public class BaseServiceDbContext : DbContext
    {
        public BaseServiceDbContext(DbContextOptions<BaseServiceDbContext> options) : base(options)
        {
        }

        public DbSet<ResPartnerEntity> ResPartners { get; set; }
    }
}
