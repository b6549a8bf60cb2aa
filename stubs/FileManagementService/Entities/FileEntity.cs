// Stand-in for the file-management module (GALREVAN.FileManagementService.Entities.FileEntity): a
// stored file; the file service keeps its record as a node of type File. FilePath is the file's
// place under FileSettings.StoragePath.
using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.Entities
{
    public class FileEntity : BaseIdEntity
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public Guid? ObjectId { get; set; }
        public FileMetadata FileMetadataObject { get; set; }
    }

    public class FileMetadata
    {
        public string FilePath { get; set; }
    }
}
