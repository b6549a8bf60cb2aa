// Stand-in for the maker's framework (GALREVAN.Framework.Business.Interceptors): the hooks a
// service runs, in ascending Order, before and after it saves or deletes a record.
using GALREVAN.Framework.Business;

namespace GALREVAN.Framework.Business.Interceptors
{
    public interface IBeforeSavedInterceptor<T>
    {
        int Order { get; set; }
        Task Intercept(Guid applicationId, T oldEntity, T newEntity, RequestUser actor);
    }

    public interface IAfterSavedInterceptor<T>
    {
        int Order { get; set; }
        Task Intercept(Guid applicationId, T oldEntity, T newEntity, RequestUser actor);
    }

    public interface IAfterDeletedInterceptor<T>
    {
        int Order { get; set; }
        Task Intercept(Guid applicationId, T deletedEntity, RequestUser actor);
    }
}
