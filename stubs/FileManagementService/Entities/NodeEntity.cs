// Stand-in for the file-management module (GALREVAN.FileManagementService.Entities): a node (folder
// or file) with its path, relations, ACL, labels and metadata. Each *Obj/*Object/*Objs property
// reads and writes its JSON column.
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.FileManagementService.Entities
{
    [Table("Node")]
    public class NodeEntity : BaseIdEntity
    {
        public Guid? ParentId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string NodeType { get; set; }
        public string CompletePath { get; set; }
        public string CompleteName { get; set; }
        public string CompleteCode { get; set; }
        public string Description { get; set; }
        public string Content { get; set; }
        public string Keywords { get; set; }
        public int? Status { get; set; }
        public string WorkflowStatus { get; set; }
        public string WorkflowState { get; set; }
        public Guid? OwnerId { get; set; }
        public Guid? MappedId { get; set; }
        public string MappedPath { get; set; }
        public string MetaContentType { get; set; }
        public string ImageUrl { get; set; }
        public bool? IsPublish { get; set; }
        public DateTime? PublishOnDate { get; set; }
        public DateTime? PublishStartDate { get; set; }
        public DateTime? PublishEndDate { get; set; }
        public bool? IsSearchable { get; set; }
        public Guid? RelatedBaseCategory { get; set; }
        public Guid? RelatedFondId { get; set; }
        public Guid? RelatedRecordId { get; set; }
        public Guid? RelatedRecordCollectionId { get; set; }
        public Guid? RelatedArchiveTypeId { get; set; }
        public Guid? RelatedProjectId { get; set; }
        public Guid? RelatedTaskId { get; set; }
        public Guid? RelatedRespartnerId { get; set; }
        public Guid? RelatedRescontactId { get; set; }
        public Guid? RelatedObject1 { get; set; }
        public string RelatedObject1Type { get; set; }
        public Guid? RelatedObject2 { get; set; }
        public string RelatedObject2Type { get; set; }
        public Guid? ObjectId { get; set; }
        public string ObjectType { get; set; }
        public string RelatedRoleCode { get; set; }
        public string RelatedObjsJson { get; set; }
        public string LabelsJson { get; set; }
        public string FileMetadata { get; set; }
        public string MetadataJson { get; set; }
        public string MetadataContentJson { get; set; }
        public string ACL { get; set; }
        public DateTime CreatedOnDate { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime LastModifiedOnDate { get; set; }
        public Guid? LastModifiedByUserId { get; set; }

        [NotMapped]
        public StatusEnum? StatusObj
        {
            get => (StatusEnum?)Status;
            set => Status = (int?)value;
        }

        [NotMapped]
        public List<string> RelatedRoleCodeObjects
        {
            get => FromJson<List<string>>(RelatedRoleCode);
            set => RelatedRoleCode = ToJson(value);
        }

        [NotMapped]
        public List<RelatedObj> RelatedObjs
        {
            get => FromJson<List<RelatedObj>>(RelatedObjsJson);
            set => RelatedObjsJson = ToJson(value);
        }

        [NotMapped]
        public List<LabelsObj> LabelsObjs
        {
            get => FromJson<List<LabelsObj>>(LabelsJson);
            set => LabelsJson = ToJson(value);
        }

        [NotMapped]
        public Dictionary<string, string> FileMetadataObject
        {
            get => FromJson<Dictionary<string, string>>(FileMetadata);
            set => FileMetadata = ToJson(value);
        }

        [NotMapped]
        public List<MetadataValue> MetadataObj
        {
            get => FromJson<List<MetadataValue>>(MetadataJson);
            set => MetadataJson = ToJson(value);
        }

        [NotMapped]
        public List<MetadataValue> MetadataContentObj
        {
            get => FromJson<List<MetadataValue>>(MetadataContentJson);
            set => MetadataContentJson = ToJson(value);
        }

        [NotMapped]
        public ACLObject ACLObject
        {
            get => FromJson<ACLObject>(ACL);
            set => ACL = ToJson(value);
        }

        private static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json);

        private static string ToJson<T>(T value) => value == null ? null : JsonSerializer.Serialize(value);
    }

    /// <summary>
    /// Who may do what on a node.
    /// </summary>
    public class ACLObject
    {
        public string ObjectId { get; set; }
        public List<ACLItem> ACLItems { get; set; }
    }

    public class ACLItem
    {
        public string ObjectId { get; set; }
        public string ObjectCode { get; set; }
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }
        public string AccessType { get; set; }
    }

    public class LabelsObj
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public class RelatedObj
    {
        public Guid ObjectId { get; set; }
        public string ObjectType { get; set; }
    }
}
