// Stand-in for the file-management module
// (GALREVAN.FileManagementService.Business.ModelFactories.Metadata): the metadata model factory
// that the node repository is built with. Nothing here calls its members.
namespace GALREVAN.FileManagementService.Business.ModelFactories.Metadata
{
    public interface IMetadataFactory
    {
    }

    public class MetadataFactory : IMetadataFactory
    {
    }
}
