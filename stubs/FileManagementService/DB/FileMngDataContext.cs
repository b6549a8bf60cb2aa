// Stand-in for the file-management module (GALREVAN.FileManagementService.DB.FileMngDataContext):
// its EF Core context with the node table.
using GALREVAN.FileManagementService.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.DB
{
    public class FileMngDataContext : DbContext
    {
        public FileMngDataContext(DbContextOptions<FileMngDataContext> options) : base(options)
        {
        }

        public DbSet<NodeEntity> NodeEntities { get; set; }
    }
}
