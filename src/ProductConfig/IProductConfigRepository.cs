/*
 * Declares the storage contract for ProductConfigEntity records, and every member is scoped by an
 * applicationId. Save, patch and delete each have a single and a batch overload, and there is also
 * a full listing, a paged query and a lookup. Saves and patches also take an actorId, and patches
 * take a ProductConfigPatchModel rather than an entity.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.ProductConfig
{
    public interface IProductConfigRepository
    {
        Task<ProductConfigEntity> SaveAsync(Guid applicationId, ProductConfigEntity record, Guid actorId);

        Task<IEnumerable<ProductConfigEntity>> SaveAsync(Guid applicationId, IEnumerable<ProductConfigEntity> records, Guid actorId);

        Task<ProductConfigEntity> PatchUpdateAsync(Guid applicationId, ProductConfigPatchModel record, Guid actorId);

        Task<IEnumerable<ProductConfigEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<ProductConfigPatchModel> records, Guid actorId);

        Task<IEnumerable<ProductConfigEntity>> ListAllAsync(Guid applicationId, ProductConfigQueryModel queryModel);

        Task<Pagination<ProductConfigEntity>> GetPageAsync(Guid applicationId, ProductConfigQueryModel queryModel);

        /// <summary>
        /// The lookup needs both the applicationId and the record id.
        /// </summary>
        Task<ProductConfigEntity> FindAsync(Guid applicationId, Guid id);

        Task<ProductConfigEntity> DeleteAsync(Guid applicationId, Guid id);

        /// <summary>
        /// The batch delete takes ids rather than entities and returns entities.
        /// </summary>
        Task<IEnumerable<ProductConfigEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
