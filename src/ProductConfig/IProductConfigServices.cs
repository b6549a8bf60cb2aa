/*
 * Declares the product config operations over ProductConfigModel. They match
 * IProductConfigRepository member for member except that there is no unpaged listing. Saves take
 * and return ProductConfigModel, while patches reuse ProductConfigPatchModel.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.ProductConfig
{
    public interface IProductConfigServices
    {
        /// <summary>
        /// Paging is the only read over many records, because this interface has no ListAllAsync.
        /// </summary>
        Task<Pagination<ProductConfigModel>> GetPageAsync(Guid applicationId, ProductConfigQueryModel model);

        Task<ProductConfigModel> FindAsync(Guid applicationId, Guid id);

        Task<ProductConfigModel> SaveAsync(Guid applicationId, ProductConfigModel model, Guid actorId);

        Task<IEnumerable<ProductConfigModel>> SaveAsync(Guid applicationId, IEnumerable<ProductConfigModel> models, Guid actorId);

        Task<ProductConfigModel> PatchUpdateAsync(Guid applicationId, ProductConfigPatchModel model, Guid actorId);

        Task<IEnumerable<ProductConfigModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<ProductConfigPatchModel> models, Guid actorId);

        Task<ProductConfigModel> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<ProductConfigModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
