// Stand-in for the file module's node service (GALREVAN.FileManagementService.Business.INodeBaseService).
// The Singtel service takes it and calls none of its members.
namespace GALREVAN.FileManagementService.Business
{
    public interface INodeBaseService
    {
    }

    public class NodeBaseService : INodeBaseService
    {
    }
}
