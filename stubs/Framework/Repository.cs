// Stand-in for the maker's framework (GALREVAN.Framework.DB.SeedWork.IRepository<T>): the
// repository of one kind of record, read by application and id.
namespace GALREVAN.Framework.DB.SeedWork
{
    public interface IRepository<T>
    {
        Task<T> FindAsync(Guid applicationId, Guid id);
    }
}
