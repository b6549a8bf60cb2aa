// TEMPORARY placeholders while other branches are merged; to be removed.
using Microsoft.EntityFrameworkCore;
namespace GALREVAN.Framework.DB.Entities { class _P { } }
namespace GALREVAN.Framework.Business.Extension { class _P { } }
namespace GALREVAN.Framework.Models { class _P { } }
namespace GALREVAN.Framework.Models.Properties { class _P { } }
namespace GALREVAN.Framework.Models.Properties.PropertyEntity { class _P { } }
namespace GALREVAN.Framework.BackgroundProcesses.ImportExport { class _P { } }
namespace GALREVAN.Framework.Configurations { class _P { } }
namespace GALREVAN.FileManagementService.Business { public interface INodeBaseService { } }
namespace GALREVAN.PIM.DB { public class PIMServiceDbContext : DbContext { } }
namespace GALREVAN.OrderService.DB { public class OrderServiceDbContext : DbContext { public DbSet<GALREVAN.OrderService.Entities.BaseOrderEntity> BaseOrders { get; set; } } }
namespace GALREVAN.OrderService.Entities { public class BaseOrderEntity { public Guid Id { get; set; } public Guid ApplicationId { get; set; } public DateTime? OrderDate { get; set; } public string WorkflowState { get; set; } } }
namespace GALREVAN.Framework.Models.Managements { class _P { } }
