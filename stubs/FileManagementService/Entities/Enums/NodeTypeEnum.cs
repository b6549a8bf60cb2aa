// Stand-in for the file-management module (GALREVAN.FileManagementService.Entities.Enums): the kind
// of a node, stored by name in its NodeType column.
namespace GALREVAN.FileManagementService.Entities.Enums
{
    public enum NodeTypeEnum
    {
        Folder,
        File
    }
}
