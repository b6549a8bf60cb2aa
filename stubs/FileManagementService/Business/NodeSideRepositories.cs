// Stand-in for the file-management module (GALREVAN.FileManagementService.Business): the ACL item
// and metadata repositories that the node repository is built with. Nothing here calls their
// members; the stand-in node repository keeps ACL and metadata on the node row.
namespace GALREVAN.FileManagementService.Business
{
    public interface IACLItemRepository
    {
    }

    public interface IMetadataRepository
    {
    }

    public class ACLItemRepository : IACLItemRepository
    {
    }

    public class MetadataRepository : IMetadataRepository
    {
    }
}
