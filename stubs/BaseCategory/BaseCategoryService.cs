// Stand-in for the maker's category module (GALREVAN.BaseCategory, GALREVAN.BaseService.Entities):
// the categories of an application, by type, kept in the stand-in's own store.
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.BaseService.Entities
{
    public class BaseCategoryEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string Type { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public List<MetadataValue> MetadataContentObjs { get; set; }
    }
}

namespace GALREVAN.BaseCategory.Business
{
    public interface IBaseCategoryService
    {
        Task<List<BaseCategoryEntity>> ListAllAsync(Guid applicationId, string type);
    }

    public class BaseCategoryService : IBaseCategoryService
    {
        public List<BaseCategoryEntity> Categories { get; } = new();

        public Task<List<BaseCategoryEntity>> ListAllAsync(Guid applicationId, string type)
        {
            lock (Categories)
                return Task.FromResult(Categories.Where(x => x.ApplicationId == applicationId && x.Type == type).ToList());
        }
    }
}
