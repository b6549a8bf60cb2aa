/*
 * Declares the IMN operations at the model level. The paging, lookup, save, patch and delete
 * members have the same shape as IIMNRepository, but results come back as IMNModel and saves take
 * IMNRequestModel.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.ContractCategory;
using GALREVAN.ZalroLio.Entities.Model.ContractCategory;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.IMN
{
    public interface IIMNService
    {
        Task<Pagination<IMNModel>> GetPageAsync(Guid applicationId, IMNQueryModel model);

        Task<IMNModel> FindAsync(Guid id);

        /// <summary>
        /// Saves take an IMNRequestModel, which is a different input type from the IMNModel
        /// returned. Patches take the same IMNPatchModel that the repository uses.
        /// </summary>
        Task<IMNModel> SaveAsync(Guid applicationId, IMNRequestModel model, Guid actorId);

        Task<IEnumerable<IMNModel>> SaveAsync(Guid applicationId, IEnumerable<IMNRequestModel> models, Guid actorId);

        Task<IMNModel> PatchUpdateAsync(Guid applicationId, IMNPatchModel model, Guid actorId);

        Task<IEnumerable<IMNModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<IMNPatchModel> models, Guid actorId);

        Task<IMNModel> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<IMNModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
