// Stand-in for the file-management module (GALREVAN.FileManagementService.Business): IFileService,
// which writes an uploaded file under FileSettings.StoragePath and keeps its record as a node of
// type File in FileMngDataContext, where the node listings find it too; and FileSettings.
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.Business
{
    public class FileSettings
    {
        public string StoragePath { get; set; }
    }

    public interface IFileService
    {
        /// <summary>
        /// Null when the application has no file with this id.
        /// </summary>
        Task<FileEntity> FindAsync(Guid applicationId, Guid id);

        /// <summary>
        /// Stores the uploaded file; the record keeps its Id when it has one.
        /// </summary>
        Task<FileEntity> CreateAsync(Guid applicationId, FileEntity file, IFormFile formFile, RequestUser requestUser);

        /// <summary>
        /// One page holding every file of the query.
        /// </summary>
        Task<Pagination<FileEntity>> GetAllAsync(Guid applicationId, FileQueryModel queryModel);

        /// <summary>
        /// The files stored for a related object (FileEntity.ObjectId).
        /// </summary>
        Task<IEnumerable<FileEntity>> ListFilesByRelatedObjectAsync(Guid applicationId, Guid relatedObjectId, FileQueryModel queryModel);
    }

    public class FileService : IFileService
    {
        private readonly FileMngDataContext _dbContext;
        private readonly FileSettings _fileSettings;

        public FileService(FileMngDataContext dbContext, FileSettings fileSettings)
        {
            _dbContext = dbContext;
            _fileSettings = fileSettings;
        }

        public async Task<FileEntity> FindAsync(Guid applicationId, Guid id)
        {
            return (await ListAsync(applicationId, x => x.Id == id)).FirstOrDefault();
        }

        public async Task<Pagination<FileEntity>> GetAllAsync(Guid applicationId, FileQueryModel queryModel)
        {
            var ids = queryModel.ListId ?? new List<Guid>();
            var files = await ListAsync(applicationId, x => queryModel.ListId == null || ids.Contains(x.Id));
            return new Pagination<FileEntity>(files, files.Count, 1, Math.Max(files.Count, 1));
        }

        public async Task<IEnumerable<FileEntity>> ListFilesByRelatedObjectAsync(Guid applicationId, Guid relatedObjectId, FileQueryModel queryModel)
        {
            return await ListAsync(applicationId, x => x.ObjectId == relatedObjectId);
        }

        private async Task<List<FileEntity>> ListAsync(Guid applicationId, System.Linq.Expressions.Expression<Func<NodeEntity, bool>> filter)
        {
            var nodes = await _dbContext.NodeEntities.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && x.NodeType == nameof(NodeTypeEnum.File))
                .Where(filter)
                .ToListAsync();
            return nodes.Select(node => new FileEntity
            {
                Id = node.Id,
                ApplicationId = node.ApplicationId,
                Code = node.Code,
                Name = node.Name,
                ObjectId = node.ObjectId,
                FileMetadataObject = new FileMetadata { FilePath = node.FileMetadataObject?.GetValueOrDefault(nameof(FileMetadata.FilePath)) }
            }).ToList();
        }

        public async Task<FileEntity> CreateAsync(Guid applicationId, FileEntity file, IFormFile formFile, RequestUser requestUser)
        {
            if (file.Id == Guid.Empty)
                file.Id = Guid.NewGuid();
            file.ApplicationId = applicationId;
            file.FileMetadataObject = new FileMetadata { FilePath = Path.Combine(applicationId.ToString(), file.Id.ToString(), formFile.FileName) };

            var fullPath = Path.Combine(_fileSettings.StoragePath, file.FileMetadataObject.FilePath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            using (var stream = File.Create(fullPath))
                await formFile.CopyToAsync(stream);

            var now = DateTime.UtcNow;
            _dbContext.NodeEntities.Add(new NodeEntity
            {
                Id = file.Id,
                ApplicationId = applicationId,
                Code = file.Code,
                Name = file.Name,
                ObjectId = file.ObjectId,
                NodeType = nameof(NodeTypeEnum.File),
                CompletePath = file.Id.ToString(),
                CompleteName = file.Name,
                CompleteCode = file.Code,
                MetaContentType = formFile.ContentType,
                FileMetadataObject = new Dictionary<string, string> { [nameof(FileMetadata.FilePath)] = file.FileMetadataObject.FilePath },
                CreatedOnDate = now,
                CreatedByUserId = requestUser.UserId,
                LastModifiedOnDate = now,
                LastModifiedByUserId = requestUser.UserId
            });
            await _dbContext.SaveChangesAsync();
            return file;
        }
    }
}
