// TEMPORARY until the reports branch merges
namespace GALREVAN.FileManagementService.Business { public interface IFileService { } }
namespace GALREVAN.FileManagementService.Entities { public class FileSettings { } }
namespace GALREVAN.ZalroLio.Business.BillingReport { public interface IBillingReportExecutionServices { } }
namespace GALREVAN.Framework.Cache.DB { class _P { } }
