// Stand-in for the file-management module (GALREVAN.FileManagementService.Models): the filter and
// paging of a node listing, and the answer of an "ids exist" check.
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.Framework.Entities.Enums;

namespace GALREVAN.FileManagementService.Models
{
    public class NodeQueryModel
    {
        public int? CurrentPage { get; set; }
        public int? PageSize { get; set; }
        public string Sort { get; set; }
        public Guid? ApplicationId { get; set; }
        public Guid? ParentId { get; set; }
        public bool? GetRecursive { get; set; }
        public bool CurrentParentIdOnly { get; set; }
        public bool IncludeFile { get; set; }
        public NodeTypeEnum? NodeTypeObj { get; set; }
        public string Type { get; set; }
        public IEnumerable<string> Types { get; set; }
        public string Name { get; set; }
        public string Content { get; set; }
        public StatusEnum? Status { get; set; }
        public IEnumerable<string> WorkflowStatus { get; set; }
        public int MinDescriptionLength { get; set; }
        public int MaxDescriptionLength { get; set; }
        public int MinContentLength { get; set; }
        public int MaxContentLength { get; set; }
        public IEnumerable<string> Metadata { get; set; }
        public bool ContainsEmptyKeywordsOnly { get; set; }
        public IEnumerable<Guid> RelatedObjectIds { get; set; }
        public IEnumerable<string> RelatedRoles { get; set; }
        public Guid? OwnerId { get; set; }
        public Guid? RootUserId { get; set; }
    }

    public class NodeIdsExistResponseModel
    {
        public Guid ApplicationId { get; set; }
        public Guid Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public DateTime CreatedOnDate { get; set; }
        public DateTime LastModifiedOnDate { get; set; }
        public bool IsExist { get; set; }
    }
}
