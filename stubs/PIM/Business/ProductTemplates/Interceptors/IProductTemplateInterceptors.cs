// Stand-in for the product module (GALREVAN.PIM.Business.ProductTemplates.Interceptors): the hooks
// it runs before and after it saves product templates and after it deletes them.
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.PIM.Entities;

namespace GALREVAN.PIM.Business.ProductTemplates.Interceptors
{
    public interface IProductTemplateBeforeSavedInterceptor : IBeforeSavedInterceptor<ProductTemplate>
    {
    }

    public interface IProductTemplateAfterSavedInterceptor : IAfterSavedInterceptor<ProductTemplate>
    {
    }

    public interface IProductTemplateAfterDeletedInterceptor : IAfterDeletedInterceptor<List<ProductTemplate>>
    {
    }
}
