// Stand-in for the file-management module (GALREVAN.FileManagementService.Models.FileQueryModel):
// which files a listing takes.
namespace GALREVAN.FileManagementService.Models
{
    public class FileQueryModel
    {
        public List<Guid> ListId { get; set; }
        public Guid? RelatedObjectId { get; set; }
    }
}
