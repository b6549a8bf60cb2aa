// The file module's namespace that BillingReportExecutionServices.cs imports; nothing in the build
// uses a type of it. An empty namespace does not reach other assemblies, so it is declared here,
// beside its importer, and not in stubs/.
namespace GALREVAN.FileManagementService.Business.StorageProviders
{
}
