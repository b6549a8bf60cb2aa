// Stand-in for the product module's database context (GALREVAN.PIM.DB.PIMServiceDbContext): the
// product templates that transaction groups take their product names from.
using GALREVAN.PIM.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.PIM.DB
{
    public class PIMServiceDbContext : DbContext
    {
        public PIMServiceDbContext(DbContextOptions<PIMServiceDbContext> options) : base(options)
        {
        }

        public DbSet<ProductTemplate> ProductTemplates { get; set; }
    }
}
