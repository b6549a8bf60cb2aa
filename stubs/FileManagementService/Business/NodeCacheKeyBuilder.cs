// Stand-in for the file-management module (GALREVAN.FileManagementService.Business): the cache keys
// of nodes. A node's key carries its application's current stamp, so dropping the stamp drops the
// keys of all the application's nodes.
namespace GALREVAN.FileManagementService.Business
{
    public interface INodeCacheKeyBuilder
    {
        string BuildApplicationKey(Guid applicationId);
        string BuildNodeKey(Guid applicationId, string applicationStamp, Guid nodeId);
    }

    public class NodeCacheKeyBuilder : INodeCacheKeyBuilder
    {
        public string BuildApplicationKey(Guid applicationId) => $"node:{applicationId}";

        public string BuildNodeKey(Guid applicationId, string applicationStamp, Guid nodeId) => $"node:{applicationId}:{applicationStamp}:{nodeId}";
    }
}
