// Stand-in for the file-management module (GALREVAN.FileManagementService.Business): the node and
// folder repositories as the module calls them.
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.SeedWork;

namespace GALREVAN.FileManagementService.Business
{
    public interface INodeRepository : IRepository<NodeEntity>
    {
        Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel query);
        Task<NodeEntity> SaveAsync(Guid applicationId, NodeEntity node, Guid actorId);
        Task<NodeEntity> SaveKeywordsAsync(Guid applicationId, Guid nodeId, string keywords, Guid? actorId);
        Task<NodeEntity> SaveDescriptionAsync(Guid applicationId, Guid nodeId, string description, Guid? actorId);
        Task<NodeEntity> SaveContentAsync(Guid applicationId, Guid nodeId, string content, Guid? actorId);
        Task<NodeEntity> SaveLabelsAsync(Guid applicationId, Guid nodeId, List<LabelsObj> labelsObjs, Guid? actorId);
        Task<int> SaveIsSearchableAsync(Guid applicationId, List<Guid> nodeIds, bool isSearchable, Guid? actorId);
    }

    public interface IFolderRepository
    {
        Task<IEnumerable<NodeEntity>> ListByParentAsync(Guid applicationId, Guid? parentId, NodeTypeEnum? nodeTypeObj);
        Task<IEnumerable<Guid>> ListIdsByParentAsync(Guid applicationId, Guid? parentId, NodeTypeEnum? nodeTypeObj);
        Task<bool> ContainsChild(Guid applicationId, Guid parentNodeId);
    }
}
